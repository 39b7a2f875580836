using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// The spec's "layout" object.
/// </summary>
public class PlotlyLayout
{
   [JsonPropertyName("title")]
   public PlotlyTitle? Title { get; set; }

   [JsonPropertyName("xaxis")]
   public PlotlyAxis? XAxis { get; set; }

   [JsonPropertyName("yaxis")]
   public PlotlyAxis? YAxis { get; set; }

   [JsonPropertyName("legend")]
   public PlotlyLegend? Legend { get; set; }

   [JsonPropertyName("margin")]
   public PlotlyMargin? Margin { get; set; }

   [JsonPropertyName("showlegend")]
   public bool? ShowLegend { get; set; }

   [JsonPropertyName("annotations")]
   public List<PlotlyAnnotation>? Annotations { get; set; }

   [JsonPropertyName("shapes")]
   public List<PlotlyShape>? Shapes { get; set; }

   /// <summary>
   /// "group", "stack", "overlay" or "relative"; BarNorm "fraction" or "percent" rescales stacked
   /// bars to a common total.
   /// </summary>
   [JsonPropertyName("barmode")]
   public string? BarMode { get; set; }

   /// <summary>
   /// Gap between bars of adjacent categories, as a fraction of the category width from 0 to 1.
   /// </summary>
   [JsonPropertyName("bargap")]
   public double? BarGap { get; set; }

   [JsonPropertyName("barnorm")]
   public string? BarNorm { get; set; }

   [JsonPropertyName("boxmode")]
   public string? BoxMode { get; set; }

   [JsonPropertyName("boxgap")]
   public double? BoxGap { get; set; }

   [JsonPropertyName("violinmode")]
   public string? ViolinMode { get; set; }

   [JsonPropertyName("hovermode")]
   public string? HoverMode { get; set; }

   /// <summary>
   /// "select" or "lasso" lets users pick points, which is when the trace Selected/Unselected
   /// styles apply.
   /// </summary>
   [JsonPropertyName("dragmode")]
   public string? DragMode { get; set; }

   [JsonPropertyName("paper_bgcolor")]
   public string? PaperBgColor { get; set; }

   [JsonPropertyName("plot_bgcolor")]
   public string? PlotBgColor { get; set; }

   [JsonPropertyName("polar")]
   public PlotlyPolarLayout? Polar { get; set; }

   [JsonPropertyName("template")]
   public string? Template { get; set; }
}
