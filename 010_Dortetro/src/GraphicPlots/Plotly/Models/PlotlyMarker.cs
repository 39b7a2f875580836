using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Marker style of a trace; Color and Size take one value or one per point.
/// </summary>
public class PlotlyMarker
{
   [JsonPropertyName("color")]
   public object? Color { get; set; }

   [JsonPropertyName("colors")]
   public object? Colors { get; set; }

   [JsonPropertyName("size")]
   public object? Size { get; set; }

   [JsonPropertyName("symbol")]
   public string? Symbol { get; set; }

   [JsonPropertyName("opacity")]
   public double? Opacity { get; set; }

   [JsonPropertyName("showscale")]
   public bool? ShowScale { get; set; }

   [JsonPropertyName("line")]
   public PlotlyMarkerLine? Line { get; set; }
}
