using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dortetro.GraphicPlots.Plotly.Models;

/// <summary>
/// One Plotly.js trace (an entry of the spec's "data" array); unset properties are left out of the JSON.
/// </summary>
public class PlotlyTrace
{
   [JsonPropertyName("type")]
   public string? Type { get; set; }

   [JsonPropertyName("mode")]
   public string? Mode { get; set; }

   [JsonPropertyName("name")]
   public string? Name { get; set; }

   /// <summary>
   /// Object so arrays of numbers, strings or categories all fit; Plotly.js pairs X[i] with Y[i].
   /// </summary>
   [JsonPropertyName("x")]
   public object? X { get; set; }

   [JsonPropertyName("y")]
   public object? Y { get; set; }

   /// <summary>
   /// Heatmap and 2-D contour traces take a row-major matrix here: Z[i][j] sits at Y[i], X[j].
   /// </summary>
   [JsonPropertyName("z")]
   public object? Z { get; set; }

   [JsonPropertyName("text")]
   public object? Text { get; set; }

   [JsonPropertyName("marker")]
   public PlotlyMarker? Marker { get; set; }

   [JsonPropertyName("line")]
   public PlotlyLine? Line { get; set; }

   [JsonPropertyName("fill")]
   public string? Fill { get; set; }

   [JsonPropertyName("fillcolor")]
   public string? FillColor { get; set; }

   [JsonPropertyName("orientation")]
   public string? Orientation { get; set; }

   [JsonPropertyName("error_x")]
   public PlotlyErrorBar? ErrorX { get; set; }

   [JsonPropertyName("error_y")]
   public PlotlyErrorBar? ErrorY { get; set; }

   /// <summary>
   /// Set by the row-index methods below; a hover template reads it per point as %{customdata}.
   /// </summary>
   [JsonPropertyName("customdata")]
   public object? CustomData { get; set; }

   [JsonPropertyName("hovertemplate")]
   public string? HoverTemplate { get; set; }

   [JsonPropertyName("hoverinfo")]
   public string? HoverInfo { get; set; }

   [JsonPropertyName("textfont")]
   public PlotlyFont? TextFont { get; set; }

   [JsonPropertyName("textinfo")]
   public string? TextInfo { get; set; }

   [JsonPropertyName("textposition")]
   public string? TextPosition { get; set; }

   [JsonPropertyName("texttemplate")]
   public string? TextTemplate { get; set; }

   [JsonPropertyName("labels")]
   public object? Labels { get; set; }

   [JsonPropertyName("parents")]
   public object? Parents { get; set; }

   [JsonPropertyName("values")]
   public object? Values { get; set; }

   /// <summary>
   /// With "total", each parent's value must be at least the sum of its children; with "remainder",
   /// they are added on top.
   /// </summary>
   [JsonPropertyName("branchvalues")]
   public string? BranchValues { get; set; }

   [JsonPropertyName("r")]
   public object? R { get; set; }

   [JsonPropertyName("theta")]
   public object? Theta { get; set; }

   /// <summary>
   /// Pie only: the fraction of the radius cut out, 0 for a full pie; any value above 0 gives a
   /// doughnut.
   /// </summary>
   [JsonPropertyName("hole")]
   public double? Hole { get; set; }

   /// <summary>
   /// Pie slices are sorted by value unless this is false.
   /// </summary>
   [JsonPropertyName("sort")]
   public bool? Sort { get; set; }

   [JsonPropertyName("direction")]
   public string? Direction { get; set; }

   [JsonPropertyName("dimensions")]
   public List<PlotlyDimension>? Dimensions { get; set; }

   [JsonPropertyName("diagonal")]
   public PlotlyTraceDiagonal<bool>? Diagonal { get; set; }

   [JsonPropertyName("showupperhalf")]
   public bool? ShowUpperHalf { get; set; }

   [JsonPropertyName("showlowerhalf")]
   public bool? ShowLowerHalf { get; set; }

   [JsonPropertyName("boxpoints")]
   public string? BoxPoints { get; set; }

   /// <summary>
   /// Object: true draws the mean, and "sd" adds the standard deviation.
   /// </summary>
   [JsonPropertyName("boxmean")]
   public object? BoxMean { get; set; }

   [JsonPropertyName("jitter")]
   public double? Jitter { get; set; }

   /// <summary>
   /// Position of the drawn points relative to the box, from −2 to 2; 0 is its centre.
   /// </summary>
   [JsonPropertyName("pointpos")]
   public double? PointPos { get; set; }

   [JsonPropertyName("points")]
   public string? Points { get; set; }

   [JsonPropertyName("meanline")]
   public PlotlyMeanLine? MeanLine { get; set; }

   [JsonPropertyName("scalemode")]
   public string? ScaleMode { get; set; }

   [JsonPropertyName("notched")]
   public bool? Notched { get; set; }

   /// <summary>
   /// Traces with the same StackGroup string are stacked onto each other.
   /// </summary>
   [JsonPropertyName("stackgroup")]
   public string? StackGroup { get; set; }

   [JsonPropertyName("groupnorm")]
   public string? GroupNorm { get; set; }

   /// <summary>
   /// An upper bound; Plotly.js may choose fewer bins.
   /// </summary>
   [JsonPropertyName("nbinsx")]
   public int? NBinsX { get; set; }

   [JsonPropertyName("ncontours")]
   public int? NContours { get; set; }

   [JsonPropertyName("contours")]
   public object? Contours { get; set; }

   [JsonPropertyName("colorscale")]
   public object? ColorScale { get; set; }

   [JsonPropertyName("showscale")]
   public bool? ShowScale { get; set; }

   [JsonPropertyName("zmin")]
   public double? ZMin { get; set; }

   [JsonPropertyName("zmax")]
   public double? ZMax { get; set; }

   [JsonPropertyName("xgap")]
   public double? XGap { get; set; }

   [JsonPropertyName("ygap")]
   public double? YGap { get; set; }

   [JsonPropertyName("xaxis")]
   public string? XAxis { get; set; }

   [JsonPropertyName("yaxis")]
   public string? YAxis { get; set; }

   [JsonPropertyName("legendgroup")]
   public string? LegendGroup { get; set; }

   [JsonPropertyName("showlegend")]
   public bool? ShowLegend { get; set; }

   [JsonPropertyName("opacity")]
   public double? Opacity { get; set; }

   /// <summary>
   /// Serialised as "width": the bar width in position-axis units, not a line width.
   /// </summary>
   [JsonPropertyName("width")]
   public double? BarWidth { get; set; }

   [JsonPropertyName("tiling")]
   public object? Tiling { get; set; }

   [JsonPropertyName("selected")]
   public PlotlySelection? Selected { get; set; }

   [JsonPropertyName("unselected")]
   public PlotlySelection? Unselected { get; set; }

   /// <summary>Violin only: the inner box ({"visible": true} draws it).</summary>
   [JsonPropertyName("box")]
   public PlotlyMeanLine? Mean { get; set; }

   // ── Row indices in customdata ────────────────────────────────────────────

   /// <summary>Sets CustomData to the row indices 0..pointCount-1, one per point.</summary>
   public void SetIdentityRowIndexCustomData(int pointCount)
   {
      // A negative pointCount makes the array allocation throw; zero gives an empty customdata
      // array.
      var rows = new int[pointCount];
      for (var i = 0; i < pointCount; i++) rows[i] = i;
      CustomData = rows;
   }

   /// <summary>Sets CustomData to one source row index per point (-1 for none).</summary>
   public void SetRowIndexCustomData(int[] rowIndices) => CustomData = rowIndices;

   /// <summary>Sets CustomData to the list of source row indices behind each point (bin, bar, slice).</summary>
   public void SetBucketRowIndicesCustomData(int[][] bucketRowIndices) => CustomData = bucketRowIndices;
}
