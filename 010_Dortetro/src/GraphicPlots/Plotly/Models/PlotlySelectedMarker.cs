using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Marker style of selected or unselected points.
/// </summary>
public class PlotlySelectedMarker
{
   [JsonPropertyName("size")]
   public double? Size { get; set; }

   [JsonPropertyName("opacity")]
   public double? Opacity { get; set; }
}
