using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Font of a title, tick labels, text or annotation.
/// </summary>
public class PlotlyFont
{
   [JsonPropertyName("size")]
   public double? Size { get; set; }

   [JsonPropertyName("color")]
   public string? Color { get; set; }
}
