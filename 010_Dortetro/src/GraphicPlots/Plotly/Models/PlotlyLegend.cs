using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// The layout's "legend" object.
/// </summary>
public class PlotlyLegend
{
   /// <summary>
   /// Shown above the legend entries; null leaves the legend untitled.
   /// </summary>
   [JsonPropertyName("title")]
   public PlotlyTitle? Title { get; set; }

   [JsonPropertyName("font")]
   public PlotlyFont? Font { get; set; }

   [JsonPropertyName("bgcolor")]
   public string? BgColor { get; set; }
}
