using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// A {"visible": …} switch of a violin trace.
/// </summary>
public class PlotlyMeanLine
{
   [JsonPropertyName("visible")]
   public bool? Visible { get; set; }
}
