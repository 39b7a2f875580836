/*
 * Edits a plot figure held as a JSON tree in _root, where "data" holds the traces and "layout"
 * holds the axes and title. Each method looks up data or layout again and changes traces in place.
 * They add or drop a fitted normal curve over a histogram, move traces between the primary and a
 * right-hand y axis, recolor traces from a palette, and write error_x/error_y objects from fixed
 * values or from per-trace statistics in meta. SetTraceYAxis only tags a trace with "y2"; the
 * matching layout.yaxis2 entry comes from EnsureSecondaryYAxis.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Dortetro.Preferences;    // Loc.T (lsMeansCi legend / title)

namespace Dortetro.Desktop.OutputRendering;

public sealed partial class PlotSpecPatcher
{
    /// <summary>
    /// Shows/removes the "Normal Distribution" overlay: a normal curve fitted
    /// to the raw x values of the first histogram trace, scaled to the
    /// expected count per bin. Any previous overlay is removed first; with no
    /// histogram trace nothing is added.
    /// </summary>
    public void SetHistogramNormalOverlay(bool show, string color)
    {
        // The overlay is found and removed by this exact name, so it must stay the same across
        // calls for a new curve to replace the old one rather than stack on it.
        const string CurveName = "Normal Distribution";
        var data = _root["data"]?.AsArray();
        if (data is null) return;

        // Walks backward so that RemoveAt does not shift the entries that are still to be checked.
        for (int i = data.Count - 1; i >= 0; i--)
        {
            var t = data[i] as JsonObject;
            if (t is null) continue;
            if ((t["name"]?.GetValue<string>() ?? "") == CurveName)
                data.RemoveAt(i);
        }
        if (!show) return;

        JsonObject? hist = null;
        foreach (var n in data)
        {
            var t = n as JsonObject;
            if (t is null) continue;
            if ((t["type"]?.GetValue<string>() ?? "") != "histogram") continue;
            // Only a histogram with at least two x entries qualifies, since the sample variance
            // below needs two points.
            if (t["x"] is JsonArray xa && xa.Count >= 2) { hist = t; break; }
        }
        if (hist is null) return;

        var xs = hist["x"]!.AsArray();
        var data1 = new List<double>(xs.Count);
        foreach (var node in xs)
        {
            if (node is null) continue;
            // GetValue<double> throws on string entries; the fallback parses them with the
            // invariant culture, so "3.5" becomes 3.5 and text that is not numeric is dropped.
            try { data1.Add(node.GetValue<double>()); }
            catch
            {
                try
                {
                    if (double.TryParse(node.GetValue<string>(),
                                        NumberStyles.Float,
                                        CultureInfo.InvariantCulture,
                                        out var d))
                        data1.Add(d);
                }
                catch { /* skip non-numeric entries */ }
            }
        }
        // Dropping entries that are not numeric can leave fewer than two values.
        if (data1.Count < 2) return;
        double mean = 0;
        for (int i = 0; i < data1.Count; i++) mean += data1[i];
        mean /= data1.Count;
        double var_ = 0;
        for (int i = 0; i < data1.Count; i++)
        {
            double d = data1[i] - mean;
            var_ += d * d;
        }
        // Sample variance divides by n-1; for 2, 4, 6 the mean is 4, the squared deviations sum to
        // 8, the variance is 8/2 = 4 and sigma is 2.
        var_ /= Math.Max(1, data1.Count - 1);
        double sigma = Math.Sqrt(var_);
        // Near-constant data gives a sigma near zero, and the density below divides by sigma, so
        // no curve is drawn.
        if (sigma < 1e-12) return;

        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < data1.Count; i++)
        {
            if (data1[i] < lo) lo = data1[i];
            if (data1[i] > hi) hi = data1[i];
        }
        double Δ = hi - lo;
        // The bin widths below are derived from this range, so a zero range stops here.
        if (Δ < 1e-12) return;

        // An explicit bin count splits the data range evenly, e.g. a range of 10 with nbinsx 5
        // gives a bin width of 2.
        int nbinsx = hist["nbinsx"]?.GetValue<int>() ?? 0;
        double scale;
        // --- bin width Δx ---
        double binWidth;
        if (nbinsx > 0)
            binWidth = Δ / nbinsx;
        else
        {
            // auto bins: 2·IQR/n^(1/3), with the IQR floored at range/30
            var sorted = data1.ToArray();
            Array.Sort(sorted);
            // Quartiles are taken by index without interpolation; for 8 sorted values they are the
            // elements at indexes 2 and 6.
            double q1 = sorted[(int)(sorted.Length * 0.25)];
            double q3 = sorted[(int)(sorted.Length * 0.75)];
            double iqr = Math.Max(q3 - q1, (Δ) / 30.0);
            // With 8 values and an IQR of 3 the width is 2·3/8^(1/3) = 6/2 = 3.
            binWidth = 2.0 * iqr / Math.Pow(sorted.Length, 1.0 / 3.0);
            if (binWidth <= 0) binWidth = Δ / 30.0;
        }

        int numPts = 200;
        // The curve runs one sigma past the data on each side so that the tails show beyond the
        // outer bins.
        double xmin = lo - sigma;
        double xmax = hi + sigma;
        // expected count per bin: n·Δx·N(x; μ, σ)
        scale = data1.Count * binWidth;

        var xArr = new JsonArray();
        var yArr = new JsonArray();
        for (int i = 0; i < numPts; i++)
        {
            // Because i/(numPts-1) runs from 0 to 1, the 200 points include both xmin and xmax.
            double x = xmin + (xmax - xmin) * i / (numPts - 1);
            double u = (x - mean) / sigma;
            // Normal density times n·Δx; with 100 values, a width of 0.5 and sigma 1, the peak at
            // the mean is 50/2.5066 ≈ 19.9 counts.
            double y = scale / (sigma * Math.Sqrt(2 * Math.PI))
                     * Math.Exp(-0.5 * u * u);
            xArr.Add(x);
            yArr.Add(y);
        }
        var curve = new JsonObject
        {
            ["type"] = "scatter",
            ["mode"] = "lines",
            ["name"] = CurveName,
            ["x"] = xArr,
            ["y"] = yArr,
            ["line"] = new JsonObject
            {
                ["color"] = string.IsNullOrEmpty(color) ? "#E45756" : color,
                ["width"] = 2,
            },
            ["hoverinfo"] = "skip",
        };
        data.Add(curve);
    }

    /// <summary>
    /// Makes sure layout.yaxis2 exists as a right-hand axis overlaying y.
    /// An existing yaxis2 only gets missing overlaying/side values filled in.
    /// </summary>
    public void EnsureSecondaryYAxis()
    {
        var layout = EnsureLayout();
        // An existing yaxis2 keeps all its other settings; only absent keys are filled in.
        if (layout["yaxis2"] is JsonObject axis)
        {
            if (axis["overlaying"] is null) axis["overlaying"] = "y";
            if (axis["side"] is null) axis["side"] = "right";
            return;
        }
        // A new secondary axis has its grid off, so no second grid is drawn over the primary one.
        layout["yaxis2"] = new JsonObject
        {
            ["overlaying"] = "y",
            ["side"] = "right",
            ["showgrid"] = false,
        };
    }

    /// <summary>
    /// Removes layout.yaxis2 and moves every trace on y2 back to the primary axis.
    /// </summary>
    public void RemoveSecondaryYAxis()
    {
        // With no layout there is nothing to remove, but the traces are still reset.
        var layout = _root["layout"]?.AsObject();
        layout?.Remove("yaxis2");

        var data = _root["data"]?.AsArray();
        if (data is null) return;
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            // Removing the key rather than writing "y" returns the trace to the default y axis.
            if ((trace["yaxis"]?.GetValue<string>() ?? "") == "y2")
                trace.Remove("yaxis");
        }
    }

    /// <summary>
    /// Out-of-range indexes and entries that are not objects are ignored; true tags the trace with
    /// "y2", and false removes the tag.
    /// </summary>
    public void SetTraceYAxis(int traceIndex, bool rightAxis)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return;
        if (traceIndex < 0 || traceIndex >= data.Count) return;
        if (data[traceIndex] is not JsonObject trace) return;

        if (rightAxis)
        {
            trace["yaxis"] = "y2";
            return;
        }
        trace.Remove("yaxis");
    }

    /// <summary>
    /// Returns null for missing data, a bad index, or a missing or empty name; ToString also gives
    /// text for a name that is not a string.
    /// </summary>
    public string? GetTraceName(int traceIndex)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return null;
        if (traceIndex < 0 || traceIndex >= data.Count) return null;

        var name = (data[traceIndex] as JsonObject)?["name"]?.ToString();
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>
    /// Counts every entry in data, including entries that are not objects, and gives 0 when data is
    /// absent.
    /// </summary>
    public int TraceCount => _root["data"]?.AsArray().Count ?? 0;

    /// <summary>
    /// True when the legend would show a grouping that the x categories do
    /// not already express.
    /// </summary>
    public bool HasGroupingBeyondX()
    {
        // For two traces named "A" and "B" whose x categories are also A and B, the legend only
        // repeats the axis and the result is false.
        var data = _root["data"]?.AsArray();
        if (data is null || data.Count == 0) return false;

        var visible = new List<JsonObject>();
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            // Only an explicit boolean false hides a trace; a missing or non-boolean showlegend
            // counts as visible.
            if (trace["showlegend"] is JsonValue sl && sl.TryGetValue<bool>(out var show) && !show)
                continue;
            visible.Add(trace);
        }
        if (visible.Count == 0) return false;

        // Chart types where every visible trace is an independent item get
        // one legend entry per point.
        foreach (var trace in visible)
        {
            var type = trace["type"]?.GetValue<string>();
            if (type is not null && _perItemLegendTypes.Contains(type)) return true;
            if (trace["meta"]?["lsMeansCi"] is JsonObject) return true;
        }

        var groups = new HashSet<string>(StringComparer.Ordinal);
        int ungrouped = 0;
        foreach (var trace in visible)
        {
            var group = trace["legendgroup"]?.GetValue<string>();
            // Each trace without a legendgroup counts as its own legend entry; three such traces
            // give 3, while two traces sharing group "g" give 1.
            if (string.IsNullOrEmpty(group)) ungrouped++;
            else groups.Add(group);
        }
        // A single legend entry never adds a grouping.
        if (groups.Count + ungrouped <= 1) return false;

        var xLabels = CollectXCategoryLabels(visible);
        // With no string labels, as on a purely numeric x axis, the names cannot be matched to
        // categories, so the legend counts as extra grouping.
        if (xLabels.Count == 0) return true;

        foreach (var trace in visible)
        {
            var name = trace["name"]?.GetValue<string>();
            if (string.IsNullOrEmpty(name) || !xLabels.Contains(name)) return true;
        }
        return false;
    }

    /// <summary>
    /// Gathers xaxis ticktext, xaxis categoryarray and the x values of every visible trace into one
    /// ordinal set.
    /// </summary>
    private HashSet<string> CollectXCategoryLabels(List<JsonObject> visible)
    {
        var labels = new HashSet<string>(StringComparer.Ordinal);
        if (_root["layout"] is JsonObject layout && layout["xaxis"] is JsonObject xaxis)
        {
            AddStringArray(labels, xaxis["ticktext"] as JsonArray);
            AddStringArray(labels, xaxis["categoryarray"] as JsonArray);
        }
        foreach (var trace in visible)
        {
            if (trace["x"] is JsonArray xs)
                AddStringArray(labels, xs);
        }
        return labels;
    }

    private static void AddStringArray(HashSet<string> into, JsonArray? arr)
    {
        if (arr is null) return;
        foreach (var node in arr)
        {
            // TryGetValue<string> fails for numbers and booleans, so only non-empty string entries
            // are added.
            if (node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s))
                into.Add(s);
        }
    }

    public string? GetAxisTitle(string axisKey)
    {
        if (_root["layout"]?[axisKey] is not JsonObject axis) return null;
        // A title may be an object carrying "text" or a bare value; any other shape gives null.
        return axis["title"] switch
        {
            JsonObject title => title["text"]?.ToString(),
            JsonValue text => text.ToString(),
            _ => null,
        };
    }

    /// <summary>
    /// Colors each trace with the next palette entry. Per-point marker color
    /// arrays are recolored point by point.
    /// </summary>
    public void ApplyPalette(IReadOnlyList<string> palette)
    {
        if (palette.Count == 0) return;
        var data = _root["data"]?.AsArray();
        if (data is null) return;

        // Counts only object traces, so entries that are not objects use up no palette color; with
        // 3 colors the fourth trace gets palette[0] again.
        int seriesIndex = 0;
        for (int i = 0; i < data.Count; i++)
        {
            if (data[i] is not JsonObject trace) continue;
            string color = palette[seriesIndex % palette.Count];

            if (trace["marker"] is JsonObject marker)
            {
                if (marker["color"] is JsonArray colors)
                {
                    // Per-point color arrays are recolored by point index, so the colors inside
                    // one trace do not depend on its series index.
                    for (int k = 0; k < colors.Count; k++)
                        colors[k] = palette[k % palette.Count];
                }
                else
                {
                    marker["color"] = color;
                }
            }
            else if (trace["line"] is JsonObject line && line["color"] is not null)
            {
                line["color"] = color;
            }
            else
            {
                trace["marker"] = new JsonObject { ["color"] = color };
            }
            seriesIndex++;
        }
    }

    public void SetTraceErrorBars(string axis, string mode, double value, string color,
                                  double thickness, double capWidth, string direction, bool visible)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return;

        // Axis names are matched case-insensitively; any other value selects neither axis and
        // leaves every trace as it was.
        bool onX = string.Equals(axis, "x", StringComparison.OrdinalIgnoreCase)
                || string.Equals(axis, "both", StringComparison.OrdinalIgnoreCase);
        bool onY = string.Equals(axis, "y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(axis, "both", StringComparison.OrdinalIgnoreCase);

        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            if (onX) ApplyErrorAxis(trace, "error_x", mode, value, color, thickness, capWidth, direction, visible);
            if (onY) ApplyErrorAxis(trace, "error_y", mode, value, color, thickness, capWidth, direction, visible);
        }
    }

    /// <summary>
    /// Replaces the whole error object for the key. For mode "sqrt" no value is written, and for
    /// other modes direction "up" with value 2 gives value 2 and valueminus 0.
    /// </summary>
    private static void ApplyErrorAxis(JsonObject trace, string key, string mode, double value, string? color,
                                       double thickness, double capWidth, string direction, bool visible)
    {
        var bar = new JsonObject
        {
            ["type"] = mode,
            ["visible"] = visible,
            ["thickness"] = thickness,
            ["width"] = capWidth,
        };
        if (!string.Equals(mode, "sqrt", StringComparison.OrdinalIgnoreCase))
        {
            // A null direction counts as "both"; any direction other than "both", "up" or "down"
            // writes zero on both sides.
            string dir = (direction ?? "both").ToLowerInvariant();
            if (dir == "both")
            {
                bar["value"] = value;
            }
            else
            {
                bar["symmetric"] = false;
                bar["value"] = dir == "up" ? value : 0d;
                bar["valueminus"] = dir == "down" ? value : 0d;
            }
        }
        if (!string.IsNullOrEmpty(color))
            bar["color"] = color;
        trace[key] = bar;
    }

    /// <summary>
    /// Constant error bars on bar traces: a single bar trace gets one value
    /// per point, several bar traces one value per trace.
    /// </summary>
    public void SetTraceErrorBarsConstants(string axis, IReadOnlyList<double> perYVar, string? color,
                                           double thickness, double capWidth, string direction)
    {
        var data = _root["data"]?.AsArray();
        if (data is null || perYVar is null || perYVar.Count == 0) return;
        // An empty color becomes null so that no color key is written and the bar keeps its
        // default color.
        if (string.IsNullOrEmpty(color)) color = null;

        var bars = new List<JsonObject>();
        foreach (var node in data)
        {
            if (node is JsonObject trace
                && string.Equals(trace["type"]?.GetValue<string>(), "bar", StringComparison.OrdinalIgnoreCase))
                bars.Add(trace);
        }
        if (bars.Count == 0) return;

        // Unlike SetTraceErrorBars, this compares case-sensitively and falls back to the y axis
        // when no axis is selected.
        bool onX = axis == "x" || axis == "both";
        bool onY = axis == "y" || axis == "both";
        if (!onX && !onY) onY = true;

        if (bars.Count == 1)
        {
            var trace = bars[0];
            // The point count comes from the y array, then the x array, then the number of
            // supplied values.
            int count = trace["y"] is JsonArray ys ? ys.Count
                      : trace["x"] is JsonArray xs ? xs.Count
                      : perYVar.Count;
            var values = new double[count];
            for (int i = 0; i < count; i++)
                values[i] = Pick(i);
            if (onX) ApplyPerPointConstant(trace, "error_x", values, color, thickness, capWidth, direction);
            if (onY) ApplyPerPointConstant(trace, "error_y", values, color, thickness, capWidth, direction);
        }
        else
        {
            for (int i = 0; i < bars.Count; i++)
            {
                double value = Pick(i);
                if (onX) ApplyErrorAxis(bars[i], "error_x", "constant", value, color, thickness, capWidth, direction, true);
                if (onY) ApplyErrorAxis(bars[i], "error_y", "constant", value, color, thickness, capWidth, direction, true);
            }
        }

        // An index in range takes its own value, a single value is reused for every index, and
        // otherwise 0 is used; {1.5} over 4 points gives 1.5 four times, and {1, 2} over 3 points
        // gives 1, 2, 0.
        double Pick(int index) =>
            index < perYVar.Count ? perYVar[index]
            : perYVar.Count == 1 ? perYVar[0]
            : 0d;
    }

    /// <summary>
    /// Writes per-point "data" arrays. "down" zeroes the plus side and "up" zeroes the minus side,
    /// while an unknown direction keeps both sides as asymmetric arrays.
    /// </summary>
    private void ApplyPerPointConstant(JsonObject trace, string key, double[] values, string? color,
                                       double thickness, double capWidth, string direction)
    {
        int count = values.Length;
        string dir = (direction ?? "both").ToLowerInvariant();
        var plus = new double[count];
        var minus = new double[count];
        for (int i = 0; i < count; i++)
        {
            plus[i] = dir == "down" ? 0d : values[i];
            minus[i] = dir == "up" ? 0d : values[i];
        }

        var bar = new JsonObject
        {
            ["type"] = "data",
            ["visible"] = true,
            ["thickness"] = thickness,
            ["width"] = capWidth,
        };
        // With "both" only the plus array is written, and the minus side is left to the symmetric
        // default.
        if (dir == "both")
        {
            bar["array"] = ToArr(plus);
        }
        else
        {
            bar["symmetric"] = false;
            bar["array"] = ToArr(plus);
            bar["arrayminus"] = ToArr(minus);
        }
        if (!string.IsNullOrEmpty(color))
            bar["color"] = color;
        trace[key] = bar;
    }

    /// <summary>
    /// Error bars from the per-trace statistics in meta.errStats. Returns
    /// false when the bar type does not fit the anchor statistic. Bar-polar
    /// traces get a whisker overlay trace instead of error_x/error_y.
    /// </summary>
    public bool ApplyErrorBars(string axis, string type, string direction, double thickness,
                               string color, double capWidth, string anchorStat)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return false;

        // Earlier whisker overlays are removed first so that repeated calls replace them; this
        // happens even when the call later returns false.
        for (int i = data.Count - 1; i >= 0; i--)
        {
            if (data[i] is JsonObject t && t["meta"]?["polarErrorWhisker"] is not null)
                data.RemoveAt(i);
        }

        bool onX = string.Equals(axis, "x", StringComparison.OrdinalIgnoreCase)
                || string.Equals(axis, "both", StringComparison.OrdinalIgnoreCase);
        bool onY = string.Equals(axis, "y", StringComparison.OrdinalIgnoreCase)
                || string.Equals(axis, "both", StringComparison.OrdinalIgnoreCase);
        if (!onX && !onY) onY = true;

        string kind = (type ?? "se").ToLowerInvariant();
        string dir = (direction ?? "both").ToLowerInvariant();
        string anchor = (anchorStat ?? "mean").ToLowerInvariant();
        // "stddev" is an alias for "sd", and an empty anchor falls back to "mean" as null already
        // does.
        if (anchor == "stddev") anchor = "sd";
        if (string.IsNullOrEmpty(anchor)) anchor = "mean";

        bool centralAnchor = anchor == "mean" || anchor == "median";
        // sd, minmax and iqr need a mean or median anchor, ci95 also accepts sd, and se or any
        // other kind needs a mean anchor; for example iqr with a min anchor is rejected.
        bool supported = kind switch
        {
            "sd" or "minmax" or "iqr" => centralAnchor,
            "ci95" => anchor == "mean" || anchor == "median" || anchor == "sd",
            _ => anchor == "mean",
        };
        if (!supported) return false;

        bool applied = false;
        var overlays = new List<JsonObject>();
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            // Traces without errStats or without a mean array are skipped; the mean array's length
            // sets the point count whatever the anchor is.
            if (trace["meta"]?["errStats"] is not JsonObject stats) continue;
            if (stats["mean"] is not JsonArray means) continue;

            int count = means.Count;
            var plus = new double[count];
            var minus = new double[count];
            var anchors = new double[count];
            for (int i = 0; i < count; i++)
            {
                double center = anchor switch
                {
                    "median" => Num(stats["median"], i),
                    "sd" => Num(stats["sd"], i),
                    "iqr" => Num(stats["q3"], i) - Num(stats["q1"], i),
                    "min" => Num(stats["min"], i),
                    "max" => Num(stats["max"], i),
                    _ => Num(stats["mean"], i),
                };
                anchors[i] = center;

                (double Up, double Down) offsets = kind switch
                {
                    "sd" => (Num(stats["sd"], i), Num(stats["sd"], i)),
                    "minmax" => (Num(stats["max"], i) - center, center - Num(stats["min"], i)),
                    "iqr" => (Num(stats["q3"], i) - center, center - Num(stats["q1"], i)),
                    "ci95" => CiOffsets(stats, i, anchor, center),
                    _ => anchor == "mean" ? (Num(stats["se"], i), Num(stats["se"], i)) : (0d, 0d),
                };
                // Negative offsets, e.g. when the anchor lies outside the min/max span, are
                // clipped to zero.
                plus[i] = Math.Max(0d, offsets.Up);
                minus[i] = Math.Max(0d, offsets.Down);
            }

            // One side is cleared after clipping, which gives one-sided whiskers.
            if (dir == "up") Array.Clear(minus, 0, count);
            else if (dir == "down") Array.Clear(plus, 0, count);

            // Polar bar overlays are collected and appended after the loop, so data is never
            // changed while it is being enumerated.
            if (string.Equals(trace["type"]?.GetValue<string>(), "barpolar", StringComparison.Ordinal))
            {
                var overlay = BuildPolarWhiskerOverlay(trace, anchors, plus, minus, thickness, color);
                if (overlay is not null)
                {
                    overlays.Add(overlay);
                    applied = true;
                }
            }
            else
            {
                // Only se, sd and ci95 about the mean are symmetric; minmax and iqr spread
                // unevenly around the center, so both arrays are written.
                bool symmetric = dir == "both"
                              && (kind == "se" || kind == "sd" || (kind == "ci95" && anchor == "mean"));
                if (onY) WriteErrorAxis(trace, "error_y", plus, minus, symmetric, thickness, color, capWidth);
                if (onX) WriteErrorAxis(trace, "error_x", plus, minus, symmetric, thickness, color, capWidth);
                applied = true;
            }
        }

        foreach (var overlay in overlays)
            data.Add(overlay);
        // The radial range is fitted only when whisker overlays were added.
        if (overlays.Count > 0)
            FitPolarRadialRange(EnsureLayout());
        return applied;
    }

    /// <summary>
    /// Switches LS-means confidence intervals between the pooled and the
    /// per-group half widths stored in meta.lsMeansCi, and updates the legend
    /// name and the title to match.
    /// </summary>
    public bool ApplyLsMeansCiMethod(string method)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return false;

        // Any method other than "pergroup" (case-insensitive) selects the pooled half widths.
        bool perGroup = string.Equals(method, "pergroup", StringComparison.OrdinalIgnoreCase);
        bool applied = false;
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            if (trace["meta"]?["lsMeansCi"] is not JsonObject ci) continue;
            if ((perGroup ? ci["perGroupHalf"] : ci["pooledHalf"]) is not JsonArray half) continue;

            var arr = new JsonArray();
            foreach (var h in half)
                arr.Add(h?.DeepClone());

            if (trace["error_y"] is JsonObject errorY)
            {
                // An existing error_y keeps its styling; only its array is swapped.
                errorY["array"] = arr;
            }
            else
            {
                trace["error_y"] = new JsonObject
                {
                    ["type"] = "data",
                    ["symmetric"] = true,
                    ["array"] = arr,
                    ["visible"] = true,
                    ["thickness"] = 1.5,
                    ["width"] = 6,
                };
            }

            // Fallbacks are used when meta lacks the percentage, response or predictor text.
            string pct = ci["ciPctText"]?.GetValue<string>() ?? "95";
            string resp = ci["resp"]?.GetValue<string>() ?? "Y";
            string pred = ci["pred"]?.GetValue<string>() ?? string.Empty;
            trace["name"] = string.Format(CultureInfo.CurrentCulture,
                Loc.T(perGroup ? "LsMeans.Plot.CiLegend.PerGroup" : "LsMeans.Plot.CiLegend"), pct);
            // The title is set for each matching trace, so with several LS-means traces the last
            // one's response and predictor are shown.
            SetTitle(string.Format(CultureInfo.CurrentCulture,
                Loc.T(perGroup ? "LsMeans.Plot.Title.PerGroup" : "LsMeans.Plot.Title"), pct, resp, pred));
            // Records the method now applied in the trace's meta.
            ci["method"] = perGroup ? "pergroup" : "pooled";
            applied = true;
        }
        return applied;
    }
}
