using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// A title of the plot, an axis or the legend.
/// </summary>
public class PlotlyTitle
{
   [JsonPropertyName("text")]
   public string? Text { get; set; }

   [JsonPropertyName("font")]
   public PlotlyFont? Font { get; set; }
}
