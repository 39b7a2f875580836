using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dortetro.Desktop.OutputRendering;

/// <summary>
/// Patches a Plotly figure spec in place. Only the <c>data</c> and
/// <c>layout</c> parts of the spec are touched.
/// </summary>
public sealed partial class PlotSpecPatcher
{
    /// <summary>
    /// Replace the anchor fields of layout.legend with one of the preset
    /// positions: top, bottom, left, right or inside. Any other name only
    /// clears the anchor fields.
    /// </summary>
    public void SetLegendPosition(string position)
    {
        var layout = EnsureLayout();
        // Reuse an existing legend object so unrelated legend settings such as font or background
        // are kept.
        var legend = layout["legend"]?.AsObject() ?? new JsonObject();
        layout["legend"] = legend;
        // Clear the anchor/position fields so a previous preset doesn't leak
        // into the new one.
        legend.Remove("x");
        legend.Remove("y");
        legend.Remove("xanchor");
        legend.Remove("yanchor");
        legend.Remove("orientation");

        // Matching ignores case, and null is treated like an unknown name. In both cases the
        // anchor fields stay cleared and nothing new is set.
        var normalized = (position ?? "").ToLowerInvariant();
        switch (normalized)
        {
            case "top":
                // Horizontal presets centre the legend on x = 0.5. A y above 1 or below 0 places
                // it outside the plot area, above or below it.
                legend["x"] = 0.5;
                legend["y"] = 1.1;
                legend["xanchor"] = "center";
                legend["orientation"] = "h";
                break;
            case "bottom":
                legend["x"] = 0.5;
                legend["y"] = -0.2;
                legend["xanchor"] = "center";
                legend["orientation"] = "h";
                break;
            case "left":
                // Anchoring the right edge at x = 0 puts the legend just left of the plot area.
                legend["x"] = 0;
                legend["y"] = 1;
                legend["xanchor"] = "right";
                break;
            case "right":
                // An x of 1.02 with a left anchor leaves a small gap to the right of the plot
                // area.
                legend["x"] = 1.02;
                legend["y"] = 1;
                legend["xanchor"] = "left";
                break;
            case "inside":
                legend["x"] = 0.98;
                legend["y"] = 0.98;
                legend["xanchor"] = "right";
                legend["yanchor"] = "top";
                break;
            // any unknown / empty name is a no-op.
        }
    }

    /// <summary>
    /// Convert the axis under <paramref name="axisKey"/> into a Plotly
    /// multicategory axis. Each trace's x labels of the form
    /// "outer|inner" are split into an outer (top) row and an inner
    /// (bottom) row; the axis title joins <paramref name="outerName"/> and
    /// <paramref name="innerName"/> with <paramref name="separator"/>.
    /// </summary>
    public void ApplyHierarchicalCategoricalAxis(
        string axisKey,
        IReadOnlyList<string> innerLevels,
        IReadOnlyList<string> outerLevels,
        string outerName,
        string innerName,
        IReadOnlyList<(int outerIdx, int innerIdx)> cellOrder,
        string separator = " / ",
        bool showBrackets = true)
    {
        if (string.IsNullOrEmpty(axisKey)) return;
        if (innerLevels == null || outerLevels == null || cellOrder == null) return;
        if (cellOrder.Count == 0) return;

        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject();
        if (ax == null)
        {
            ax = new JsonObject();
            layout[axisKey] = ax;
        }
        // Switching to multicategory removes the tick arrays and category order. Those were built
        // for flat labels and would not match the two-row x data written below.
        ax["type"] = "multicategory";
        ax.Remove("tickmode");
        ax.Remove("tickvals");
        ax.Remove("ticktext");
        ax.Remove("categoryorder");
        ax.Remove("categoryarray");

        var dataArr = _root["data"]?.AsArray();
        if (dataArr != null)
        {
            foreach (var node in dataArr)
            {
                if (node is not JsonObject trace) continue;
                var x = trace["x"]?.AsArray();
                if (x == null) continue;
                // Already split into rows.
                if (x.Count > 0 && x[0] is JsonArray) continue;
                // multicategory wants [[outer labels...], [inner labels...]].
                // Build both arrays first and replace the JsonNode slot in one
                // assignment to avoid the "node already has a parent" exception.
                var outerArr = new JsonArray();
                var innerArr = new JsonArray();
                foreach (var item in x)
                {
                    var lbl = item?.ToString() ?? string.Empty;
                    var bar = lbl.IndexOf('|');
                    // A label splits only if '|' has text on both sides. For example, "A|b"
                    // becomes outer "A" and inner "b". Labels like "|b", "A|" or "ab" go whole to
                    // the inner row with an empty outer label. Only the first '|' splits, so
                    // "A|b|c" gives inner "b|c".
                    if (bar > 0 && bar < lbl.Length - 1)
                    {
                        var outerLabel = lbl.Substring(0, bar);
                        var innerLabel = lbl.Substring(bar + 1);
                        outerArr.Add(outerLabel);
                        innerArr.Add(innerLabel);
                    }
                    else
                    {
                        outerArr.Add(string.Empty);
                        innerArr.Add(lbl);
                    }
                }
                // The new two-row array replaces the old x node in one assignment, so the old node
                // is detached as a whole.
                trace["x"] = new JsonArray { outerArr, innerArr };
            }
        }

        // Shared caption combining outerName and innerName.
        var caption = string.Empty;
        if (!string.IsNullOrEmpty(outerName) && !string.IsNullOrEmpty(innerName))
        {
            caption = outerName + separator + innerName;
        }
        else
        {
            // When only one name is given, it is used alone. A non-null empty innerName also wins
            // over outerName here, which leaves the caption empty and skips the title.
            caption = innerName ?? outerName ?? string.Empty;
        }
        if (!string.IsNullOrEmpty(caption))
        {
            var title = ax["title"] as JsonObject ?? new JsonObject();
            ax["title"] = title;
            title["text"] = caption;
            // A standoff of 28 pushes the title below the second tick row.
            title["standoff"] = 28;
        }

        // Reserve room at the bottom of the plot so the caption
        // doesn't run into the two tick rows.
        var margin = layout["margin"]?.AsObject();
        if (margin == null)
        {
            margin = new JsonObject();
            layout["margin"] = margin;
        }
        // A missing bottom margin is treated as 50. The margin is only ever raised to 80, never
        // lowered, so a larger value set by the user survives.
        var b = margin["b"]?.GetValue<int>() ?? 50;
        if (b < 80) margin["b"] = 80;
    }

    public void SetMargins(int? top, int? right, int? bottom, int? left)
    {
        // When all four values are null the method returns early, so no empty margin object is
        // created. Only the sides that are given are overwritten.
        if (top is null && right is null && bottom is null && left is null) return;
        var layout = EnsureLayout();
        var m = layout["margin"]?.AsObject() ?? new JsonObject();
        layout["margin"] = m;
        if (top is not null) m["t"] = top.Value;
        if (right is not null) m["r"] = right.Value;
        if (bottom is not null) m["b"] = bottom.Value;
        if (left is not null) m["l"] = left.Value;
    }

    public void SetGridlines(string axisKey, bool showGrid)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        ax["showgrid"] = showGrid;
    }
    public void SetTickFormat(string axisKey, string format)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        // An empty format removes the key so Plotly falls back to its own tick formatting.
        if (string.IsNullOrEmpty(format)) ax.Remove("tickformat");
        else ax["tickformat"] = format;
    }

    /// <summary>
    /// Set explicit major ticks from <paramref name="tick0"/> to
    /// <paramref name="tickEnd"/> with <paramref name="count"/> evenly spaced
    /// values, plus an optional minor grid of <paramref name="minorCount"/>
    /// ticks per major interval.
    /// </summary>
    /// <remarks>
    /// Per-tick coordinate: <c>value = tick0 + i · spacing</c>, where
    /// spacing = (tickEnd − tick0) / (count − 1). A missing tick0 or tickEnd
    /// is taken from the range of the trace data on that axis. When no
    /// usable range exists, <paramref name="count"/> is passed on as nticks.
    /// </remarks>
    public void SetAxisTicks(string axisKey, double? tick0, double? tickEnd,
                             int? count, int? minorCount)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        // Count is clamped to 1..200 before use. A count of 1 cannot give an evenly spaced set, so
        // the array block uses 7 ticks in that case.
        if (count.HasValue) count = Math.Clamp(count.Value, 1, 200);
        // A minor count of 0 is allowed by the clamp and skips the minor-grid block below.
        if (minorCount.HasValue) minorCount = Math.Clamp(minorCount.Value, 0, 20);

        double? spacing = null;
        // Fall back to the range of the panel's own trace data when tick0 or
        // tickEnd is missing.
        var scan = ScanAxisDataRange(axisKey.StartsWith("yaxis", StringComparison.Ordinal) ? "y" : "x");
        var first = tick0;
        var last = tickEnd;

        if (first is null || last is null)
        {
            if (scan is (double lo, double hi))
            {
                // The ??= operator fills only the side the caller left null. An explicit tick0 or
                // tickEnd is always kept, even if it lies outside the data range.
                first ??= lo;
                last ??= hi;
            }
        }
        // The array-tick block runs only if the caller gave at least one of tick0, tickEnd or
        // count, and the resolved span is strictly increasing. With t equal to f, or below it, the
        // code falls through to nticks or does nothing.
        if ((tick0.HasValue || tickEnd.HasValue || count.HasValue)
            && first is double f && last is double t && t > f)
        {
            // Distribute `count` ticks evenly across [first, last].
            // Without a usable count, default to 7 ticks.
            int targetCount = (count is int c0 && c0 >= 2) ? c0 : 7;
            // Spacing splits the span into count − 1 gaps so both ends get a tick. Example: f = 0,
            // t = 10, count = 5 gives spacing 2.5 and ticks 0, 2.5, 5, 7.5, 10.
            double spacingNow = (t - f) / (targetCount - 1);
            spacing = spacingNow;
            var vals = new JsonArray();
            var text = new JsonArray();
            for (int i = 0; i < targetCount; i++)
            {
                double v = f + spacingNow * i;
                vals.Add(v);
                text.Add(FormatTickLabel(v));
            }
            ax["tickmode"] = "array";
            ax["tickvals"] = vals;
            ax["ticktext"] = text;
            ax["tick0"] = f;
            // Autorange is set only when no explicit range exists, so a range the user fixed
            // earlier is not overridden by the new ticks.
            if (ax["range"] == null)
            {
                ax["autorange"] = true;
            }
        }
        // Plain nticks when no tick range could be derived.
        else if (count is int n && n >= 1)
        {
            ax["nticks"] = n;
        }

        if (minorCount is int k && k >= 1)
        {
            var minor = ax["minor"]?.AsObject() ?? new JsonObject();
            ax["minor"] = minor;
            minor["ticks"] = "outside";
            minor["ticklen"] = 3;
            // When the array-ticks block ran, minors subdivide its spacing
            // (`spacing / (k+1)`) so they sit inside each major interval.
            if (spacing is double sp && sp > 0)
                minor["dtick"] = sp / (k + 1);
            else
                minor["nticks"] = k;
        }
    }

    /// <summary>
    /// Set or clear the axis exponent format. A non-empty
    /// <paramref name="format"/> also shows the exponent on all ticks.
    /// </summary>
    public void SetAxisExponentFormat(string axisKey, string format)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        if (string.IsNullOrEmpty(format))
        {
            ax.Remove("exponentformat");
            ax.Remove("showexponent");
        }
        else
        {
            ax["exponentformat"] = format;
            // Plotly would otherwise show the exponent on only some ticks.
            ax["showexponent"] = "all";
        }
    }

    /// <summary>
    /// Replace selected tick labels on an already-emitted Plotly axis with
    /// the user's explicit text.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The existing tickvals/ticktext pairs are kept and only the label at a
    /// matching value is replaced; values without an existing tick are added.
    /// Without existing ticks, a tick set is derived from the range of the
    /// trace data on the axis.
    /// </para>
    /// <para>
    /// Passing an empty/null list is a no-op.
    /// </para>
    /// </remarks>
    public void SetAxisTickTextOverrides(string axisKey,
        IReadOnlyList<(double value, string text)> overrides)
    {
        if (overrides == null || overrides.Count == 0) return;
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;

        var vals = new List<double>();
        var text = new List<string>();
        var valNode = ax["tickvals"] as JsonArray;
        var txtNode = ax["ticktext"] as JsonArray;
        // Existing ticks are reused only when both arrays are present, non-empty and the same
        // length. Otherwise ticks are rebuilt from the data range, and any partial
        // tickvals/ticktext is replaced.
        if (valNode != null && txtNode != null
            && valNode.Count == txtNode.Count
            && valNode.Count > 0)
        {
            // Existing tick data from the emitted figure.
            for (int i = 0; i < valNode.Count; i++)
            {
                // GetValue throws when an entry is null or has the wrong type. Those pairs are
                // dropped, so the rebuilt lists stay aligned index for index.
                try
                {
                    var tickValue = valNode[i].GetValue<double>();
                    var tickText = txtNode[i].GetValue<string>();
                    vals.Add(tickValue);
                    text.Add(tickText);
                }
                catch { /* skip entries that are not a number/string pair */ }
            }
        }
        else
        {
            // Derive ticks from the range of the panel's trace data.
            var range = ScanAxisDataRange(axisKey.StartsWith("yaxis", StringComparison.Ordinal) ? "y" : "x");
            if (range is (double lo, double hi))
            {
                foreach (var v in NiceTicks(lo, hi, 7))
                {
                    vals.Add(v);
                    text.Add(FormatTickLabel(v));
                }
            }
        }
        foreach (var (value, str) in overrides)
        {
            // Values are matched with a 1e-9 tolerance so that an override hits an existing tick
            // whose double was written with rounding. A value without a match is added as a new
            // tick.
            var idx = vals.FindIndex(v => Math.Abs(v - value) < 1e-9);
            if (idx >= 0) text[idx] = str;
            else
            {
                vals.Add(value);
                text.Add(str);
            }
        }

        // Re-sort so the tick sequence stays increasing on the axis.
        var sortedIndices = Enumerable.Range(0, vals.Count)
                                      .OrderBy(i => vals[i])
                                      .ToList();
        var sortedVals = new JsonArray();
        var sortedText = new JsonArray();
        foreach (var i in sortedIndices)
        {
            sortedVals.Add(vals[i]);
            sortedText.Add(text[i]);
        }
        ax["tickmode"] = "array";
        ax["tickvals"] = sortedVals;
        ax["ticktext"] = sortedText;
    }

    /// <summary>
    /// Set or clear axis.title.text.
    /// </summary>
    public void SetAxisTitle(string axisKey, string title)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        if (string.IsNullOrEmpty(title))
        {
            ax.Remove("title");
        }
        else
        {
            // The whole title object is replaced, so existing title font or standoff settings are
            // dropped.
            ax["title"] = new JsonObject { ["text"] = title };
        }
    }

    /// <summary>
    /// Set or clear axis.tickangle (degrees, clockwise-positive in Plotly).
    /// Pass null to clear it.
    /// </summary>
    public void SetTickAngle(string axisKey, double? degrees)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        // A null angle removes the key so Plotly chooses the tick angle itself.
        if (degrees is double new_degrees) ax["tickangle"] = new_degrees;
        else ax.Remove("tickangle");
    }

    /// <summary>
    /// Show or hide the zero line on the axis.
    /// </summary>
    public void SetZeroline(string axisKey, bool show)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        ax["zeroline"] = show;
    }

    /// <summary>
    /// Set the axis line width in pixels (clamped to 0..6); a width of 0
    /// hides the axis line.
    /// </summary>
    public void SetAxisLineWidth(string axisKey, int width)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        var clamped = Math.Clamp(width, 0, 6);
        ax["linewidth"] = clamped;
        // The line is shown only when the clamped width is above 0.
        ax["showline"] = clamped > 0;
    }

    /// <summary>
    /// Set the axis line colour.
    /// </summary>
    public void SetAxisColor(string axisKey, string color)
    {
        if (string.IsNullOrWhiteSpace(color)) return;
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        ax["linecolor"] = color;
    }

    /// <summary>
    /// Set the tick length in pixels (clamped to 0..50).
    /// </summary>
    public void SetAxisTickLength(string axisKey, int length)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        ax["ticklen"] = Math.Clamp(length, 0, 50);
    }

    /// <summary>
    /// Set the tick width in pixels (clamped to 0..10).
    /// </summary>
    public void SetAxisTickWidth(string axisKey, int width)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        ax["tickwidth"] = Math.Clamp(width, 0, 10);
    }

    /// <summary>
    /// Set the tick-mark position: "inside", "outside"; anything else hides
    /// the tick marks.
    /// </summary>
    public void SetAxisTickMode(string axisKey, string mode)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        // The value is compared case-sensitively. An empty string is Plotly's value for no tick
        // marks.
        ax["ticks"] = mode == "inside" || mode == "outside" ? mode : "";
    }

    /// <summary>
    /// Set the tick-mark colour independently of the label colour.
    /// </summary>
    public void SetAxisTickColor(string axisKey, string color)
    {
        if (string.IsNullOrWhiteSpace(color)) return;
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        ax["tickcolor"] = color;
    }

    /// <summary>
    /// Set tick-label font color/size/family on the axis. The size is
    /// clamped to 6..48.
    /// </summary>
    public void SetAxisTickFont(string axisKey, string color, int? size, string? family = null)
    {
        // When all three values are empty, the method returns early and no tickfont object is
        // created.
        if (string.IsNullOrEmpty(color) && !size.HasValue && string.IsNullOrEmpty(family)) return;
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        var tf = ax["tickfont"]?.AsObject() ?? new JsonObject();
        ax["tickfont"] = tf;
        if (!string.IsNullOrEmpty(color)) tf["color"] = color;
        if (size.HasValue) tf["size"] = Math.Clamp(size.Value, 6, 48);
        if (!string.IsNullOrEmpty(family)) tf["family"] = family;
    }

    /// <summary>
    /// Set or clear the order in which categorical tick values appear on the
    /// axis. Plotly takes the value verbatim.
    /// </summary>
    public void SetCategoryOrder(string axisKey, string order)
    {
        var layout = EnsureLayout();
        var ax = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = ax;
        if (string.IsNullOrEmpty(order)) ax.Remove("categoryorder");
        else ax["categoryorder"] = order;
    }

    /// <summary>
    /// Set or clear marker.size on every scatter/scattergl trace in the
    /// spec. A size of 0 or less clears it; other sizes are clamped to 2..40.
    /// </summary>
    public void SetMarkerSize(int size)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null) return;
        // The size is clamped before the loop, but the clear decision uses the raw size. For
        // example, -3 clears the size while 1 becomes 2.
        var clampedSize = Math.Clamp(size, 2, 40);
        foreach (var n in traces)
        {
            if (n is not JsonObject tr) continue;
            var type = tr["type"]?.GetValue<string>() ?? "";
            // Traces of other types, and traces without a type, are left untouched.
            if (type != "scatter" && type != "scattergl") continue;
            var marker = tr["marker"]?.AsObject() ?? new JsonObject();
            tr["marker"] = marker;
            // The marker object is still created or kept when clearing, so a trace can be left
            // with an empty marker.
            if (size <= 0) marker.Remove("size");
            else marker["size"] = clampedSize;
        }
    }

    /// <summary>
    /// Add a rectangle shape to layout.shapes with the given data-coordinate
    /// extents and styling, tagged with meta.anagraphId when given.
    /// </summary>
    public void AddRectangle(double x0, double y0, double x1, double y1,
                             string fillColor = "rgba(76,120,168,0.15)",
                             string strokeColor = "#4C78A8",
                             int? anagraphId = null)
    {
        var shapes = EnsureShapes();
        var sh = new JsonObject
        {
            ["type"] = "rect",
            ["x0"] = x0, ["y0"] = y0, ["x1"] = x1, ["y1"] = y1,
            ["fillcolor"] = fillColor,
            ["line"] = new JsonObject { ["color"] = strokeColor, ["width"] = 1 }
        };
        if (anagraphId is not null)
        {
            // The meta tag lets the shape be found later by its id. Shapes are always appended, so
            // calling again adds a duplicate rectangle.
            sh["meta"] = new JsonObject { ["anagraphId"] = anagraphId.Value };
        }
        shapes.Add(sh);
    }
}
