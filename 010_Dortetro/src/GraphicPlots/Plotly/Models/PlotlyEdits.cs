/*
 * Holds the Plotly edits flags; legend position editing defaults to enabled.
 */
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

public class PlotlyEdits
{
   [JsonPropertyName("legendPosition")]
   public bool LegendPosition { get; set; } = true;
}
