/*
 * Builds Plotly JSON specifications for three residual diagnostics: a scatter with a horizontal
 * reference line, a Q-Q plot with a line through its quartile points, and a histogram with a
 * vertical line at zero. Scatter and Q-Q points come from PointTrace, which pairs values with run
 * numbers for hover text and greys out excluded runs. Dashed reference lines are layout shapes,
 * added by parsing the serialized spec into a JsonObject and appending to layout.shapes. Each
 * public method passes its final JSON through ResponseSurfaceSpecBuilder.AsOutputJson.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Dortetro.GraphicPlots.Plotly.Models;

namespace ObtaRen.Core.Plots;

/// <summary>Interactive residual diagnostic specifications.</summary>
public static class ResidualSpecBuilder
{
    private const string PointColor = "rgb(30,102,192)";
    /// <summary>
    /// Marker colour for runs listed in excludedRuns, so they stay visible but muted.
    /// </summary>
    private const string ExcludedColor = "rgb(190,196,204)";
    private const string ReferenceColor = "rgb(150,160,172)";

    /// <summary>
    /// Plots one point per index up to the shorter of x and y, then draws referenceY as a dashed
    /// line across the full plot width.
    /// </summary>
    public static string ScatterJson(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        IReadOnlyList<int> runNumbers,
        string xName,
        string yName,
        double referenceY = 0d,
        IReadOnlyCollection<int>? excludedRuns = null)
    {
        ArgumentNullException.ThrowIfNull(x);
        ArgumentNullException.ThrowIfNull(y);
        ArgumentNullException.ThrowIfNull(runNumbers);
        var spec = new PlotlySpec
        {
            Data = { PointTrace(x, y, runNumbers, xName, yName, excludedRuns) },
            Layout =
            {
                ShowLegend = false,
                XAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = xName }, ZeroLine = false },
                YAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = yName }, ZeroLine = false },
            },
        };
        // The shape is added on the parsed JSON, so the serialized spec must contain a "layout"
        // object; AddLine dereferences it without a null check.
        var root = JsonNode.Parse(spec.ToJson())!.AsObject();
        AddHorizontalLine(root, referenceY);
        return ResponseSurfaceSpecBuilder.AsOutputJson(root.ToJsonString());
    }

    /// <summary>
    /// QuartileLine takes values by index position, so its points are quartiles only when
    /// theoretical and sample are both in ascending order.
    /// </summary>
    public static string QqJson(
        IReadOnlyList<double> theoretical,
        IReadOnlyList<double> sample,
        IReadOnlyList<int> runNumbers,
        string xName,
        string yName,
        IReadOnlyCollection<int>? excludedRuns = null)
    {
        ArgumentNullException.ThrowIfNull(theoretical);
        ArgumentNullException.ThrowIfNull(sample);
        ArgumentNullException.ThrowIfNull(runNumbers);
        var spec = new PlotlySpec();
        var line = QuartileLine(theoretical, sample);
        // The segment spans the smallest to the largest theoretical value; with slope 2, intercept
        // 0.1 and x from -1.5 to 1.5 it runs from y = -2.9 to y = 3.1.
        if (line is { } segment && theoretical.Count > 1)
        {
            var minX = theoretical.Min();
            var maxX = theoretical.Max();
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "lines",
                X = new List<double> { minX, maxX },
                Y = new List<double> { segment.Intercept + (segment.Slope * minX), segment.Intercept + (segment.Slope * maxX) },
                Line = new PlotlyLine { Color = ReferenceColor, Width = 1.5, Dash = "solid" },
                HoverInfo = "skip",
                ShowLegend = false,
            });
        }
        // The reference line is added before the points, and Plotly draws later traces on top, so
        // the markers stay above the line.
        spec.Data.Add(PointTrace(theoretical, sample, runNumbers, xName, yName, excludedRuns));
        spec.Layout.ShowLegend = false;
        spec.Layout.XAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = xName }, ZeroLine = false };
        spec.Layout.YAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = yName }, ZeroLine = false };
        return ResponseSurfaceSpecBuilder.AsOutputJson(spec.ToJson());
    }

    /// <summary>
    /// Plotly treats bins as a maximum bin count; hover shows each bin's count, and a dashed
    /// vertical line marks zero across the full plot height.
    /// </summary>
    public static string HistogramJson(
        IReadOnlyList<double> values,
        string xName,
        string yName,
        int bins = 12)
    {
        ArgumentNullException.ThrowIfNull(values);
        var spec = new PlotlySpec
        {
            Data =
            {
                new PlotlyTrace
                {
                    Type = "histogram",
                    X = values.ToList(),
                    NBinsX = bins,
                    Marker = new PlotlyMarker
                    {
                        Color = PointColor,
                        Line = new PlotlyMarkerLine { Color = "white", Width = 1d },
                    },
                    HoverTemplate = xName + " %{x}<br>n = %{y}<extra></extra>",
                    ShowLegend = false,
                },
            },
            Layout =
            {
                ShowLegend = false,
                XAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = xName }, ZeroLine = false },
                YAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = yName }, ZeroLine = false },
            },
        };
        var root = JsonNode.Parse(spec.ToJson())!.AsObject();
        AddVerticalLine(root, 0d);
        return ResponseSurfaceSpecBuilder.AsOutputJson(root.ToJsonString());
    }

    private static PlotlyTrace PointTrace(
        IReadOnlyList<double> x,
        IReadOnlyList<double> y,
        IReadOnlyList<int> runNumbers,
        string xName,
        string yName,
        IReadOnlyCollection<int>? excludedRuns)
    {
        // Extra values in the longer list are dropped. Missing run numbers fall back to the
        // 1-based position, so with five points and three run numbers the runs are r0, r1, r2, 4,
        // 5.
        var count = Math.Min(x.Count, y.Count);
        var runs = Enumerable.Range(0, count)
            .Select(i => i < runNumbers.Count ? runNumbers[i] : i + 1)
            .ToList();
        // When nothing is excluded the marker gets one colour string instead of a per-point list.
        var excluded = excludedRuns is { Count: > 0 } ? new HashSet<int>(excludedRuns) : null;
        string MarkerColor(int run) => excluded?.Contains(run) == true ? ExcludedColor : PointColor;
        return new PlotlyTrace
        {
            Type = "scatter",
            Mode = "markers",
            X = x.Take(count).ToList(),
            Y = y.Take(count).ToList(),
            Marker = new PlotlyMarker
            {
                Color = excluded is null ? PointColor : runs.Select(MarkerColor).ToList(),
                Size = 9,
                Line = new PlotlyMarkerLine { Color = "white", Width = 1d },
            },
            CustomData = runs.Select(r => new List<double> { r }).ToList(),
            HoverTemplate =
                "#%{customdata[0]}<br>" + xName + " = %{x:.4g}<br>" + yName + " = %{y:.4g}<extra></extra>",
            ShowLegend = false,
        };
    }

    /// <summary>
    /// "x domain" measures x as a fraction of the plot area, so 0 to 1 spans the full width
    /// whatever the data range.
    /// </summary>
    private static void AddHorizontalLine(JsonObject root, double y) => AddLine(root, "x domain", 0d, 1d, "y", y, y);
    private static void AddVerticalLine(JsonObject root, double x) => AddLine(root, "x", x, x, "y domain", 0d, 1d);

    private static void AddLine(
        JsonObject root,
        string xRef,
        double x0,
        double x1,
        string yRef,
        double y0,
        double y1)
    {
        var layout = root["layout"]!.AsObject();
        // Reuses an existing shapes array or starts a new one; the assignment at the end attaches
        // a newly created array to the layout.
        var shapes = layout["shapes"]?.AsArray() ?? new JsonArray();
        shapes.Add(new JsonObject
        {
            ["type"] = "line",
            ["xref"] = xRef,
            ["yref"] = yRef,
            ["x0"] = x0,
            ["x1"] = x1,
            ["y0"] = y0,
            ["y1"] = y1,
            ["line"] = new JsonObject
            {
                ["color"] = ReferenceColor,
                ["width"] = 1.5d,
                ["dash"] = "dash",
            },
            ["layer"] = "below",
        });
        layout["shapes"] = shapes;
    }

    /// <summary>
    /// Returns null for fewer than four points or when the two theoretical values coincide. With
    /// count 10 the indices are floor(2.25) = 2 and ceil(6.75) = 7, and the line passes through
    /// both of those points.
    /// </summary>
    private static (double Slope, double Intercept)? QuartileLine(
        IReadOnlyList<double> theoretical,
        IReadOnlyList<double> sample)
    {
        var count = Math.Min(theoretical.Count, sample.Count);
        if (count < 4)
        {
            return null;
        }
        var lowerIndex = (int)Math.Floor(0.25 * (count - 1));
        var upperIndex = (int)Math.Ceiling(0.75 * (count - 1));
        var xRange = theoretical[upperIndex] - theoretical[lowerIndex];
        if (Math.Abs(xRange) < 1e-12)
        {
            return null;
        }
        var slope = (sample[upperIndex] - sample[lowerIndex]) / xRange;
        return (slope, sample[lowerIndex] - (slope * theoretical[lowerIndex]));
    }

    /// <summary>
    /// Formats with the invariant culture so the label does not depend on the current thread
    /// culture.
    /// </summary>
    internal static string RunLabel(int runNumber) =>
        runNumber.ToString(CultureInfo.InvariantCulture);
}
