using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// Radial axis of a polar layout.
/// </summary>
public class PlotlyRadialAxis
{
   [JsonPropertyName("visible")]
   public bool? Visible { get; set; }

   [JsonPropertyName("showgrid")]
   public bool? ShowGrid { get; set; }

   [JsonPropertyName("gridcolor")]
   public string? GridColor { get; set; }

   /// <summary>
   /// Distance between radial ticks, in axis units; null lets Plotly.js choose.
   /// </summary>
   [JsonPropertyName("dtick")]
   public double? DTick { get; set; }
}
