using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// A cartesian axis ("xaxis"/"yaxis" of the layout).
/// </summary>
public class PlotlyAxis
{
   [JsonPropertyName("title")]
   public PlotlyTitle? Title { get; set; }

   [JsonPropertyName("type")]
   public string? Type { get; set; }

   /// <summary>
   /// Two entries, lower then upper; on a "log" axis Plotly.js reads them as base-10 exponents.
   /// </summary>
   [JsonPropertyName("range")]
   public List<double>? Range { get; set; }

   [JsonPropertyName("showgrid")]
   public bool? ShowGrid { get; set; }

   [JsonPropertyName("gridcolor")]
   public string? GridColor { get; set; }

   [JsonPropertyName("showline")]
   public bool? ShowLine { get; set; }

   [JsonPropertyName("zeroline")]
   public bool? ZeroLine { get; set; }

   [JsonPropertyName("visible")]
   public bool? Visible { get; set; }

   [JsonPropertyName("tickangle")]
   public double? TickAngle { get; set; }

   [JsonPropertyName("tickfont")]
   public PlotlyFont? TickFont { get; set; }

   /// <summary>
   /// Paired by index with TickText: the label TickText[i] is drawn at TickVals[i].
   /// </summary>
   [JsonPropertyName("tickvals")]
   public List<double>? TickVals { get; set; }

   [JsonPropertyName("ticktext")]
   public List<string>? TickText { get; set; }

   /// <summary>
   /// A d3-format string, e.g. ".1%".
   /// </summary>
   [JsonPropertyName("tickformat")]
   public string? TickFormat { get; set; }
}
