using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Line style of a trace.
/// </summary>
public class PlotlyLine
{
   /// <summary>
   /// Object: one colour string, or one number per item mapped through ColorScale, as in parallel
   /// coordinates.
   /// </summary>
   [JsonPropertyName("color")]
   public object? Color { get; set; }

   [JsonPropertyName("width")]
   public double? Width { get; set; }

   [JsonPropertyName("dash")]
   public string? Dash { get; set; }

   [JsonPropertyName("colorscale")]
   public object? ColorScale { get; set; }

   [JsonPropertyName("showscale")]
   public bool? ShowScale { get; set; }
}
