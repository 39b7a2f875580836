using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Error bars of a trace ("error_x"/"error_y").
/// </summary>
public class PlotlyErrorBar
{
   /// <summary>
   /// With "data", Array gives each point's upward length and ArrayMinus its downward one.
   /// </summary>
   [JsonPropertyName("type")]
   public string? Type { get; set; }

   [JsonPropertyName("array")]
   public object? Array { get; set; }

   [JsonPropertyName("arrayminus")]
   public object? ArrayMinus { get; set; }

   [JsonPropertyName("visible")]
   public bool? Visible { get; set; }

   [JsonPropertyName("thickness")]
   public double? Thickness { get; set; }
}
