using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Line style of a shape.
/// </summary>
public class PlotlyShapeLine
{
   [JsonPropertyName("color")]
   public string? Color { get; set; }

   [JsonPropertyName("width")]
   public double? Width { get; set; }

   [JsonPropertyName("dash")]
   public string? Dash { get; set; }
}
