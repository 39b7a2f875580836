using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Style of selected or unselected points of a trace.
/// </summary>
public class PlotlySelection
{
   [JsonPropertyName("marker")]
   public PlotlySelectedMarker? Marker { get; set; }
}
