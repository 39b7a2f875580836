using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Outline of a marker.
/// </summary>
public class PlotlyMarkerLine
{
   [JsonPropertyName("color")]
   public string? Color { get; set; }

   [JsonPropertyName("width")]
   public double? Width { get; set; }
}
