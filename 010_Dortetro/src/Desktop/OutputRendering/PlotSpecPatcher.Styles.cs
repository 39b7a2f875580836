/*
 * Edits a plot spec held as a JSON tree in place: layout-level settings go through EnsureLayout,
 * and per-trace settings walk the array under _root["data"]. Almost every setter follows one
 * pattern. It reads a child object, creates it when missing, writes it back onto its parent, then
 * sets only the keys it was given. Most setters leave other keys alone, though a few rebuild or
 * remove specific keys. The break helpers work on the same tree: AddRangeBreak records an axis
 * gap, FilterTraceDataInBreaks drops trace points inside gaps, and AddAxisBreakIndicator appends
 * marker shapes via DrawAxisBreakMarker.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dortetro.Desktop.OutputRendering;

public sealed partial class PlotSpecPatcher
{
    /// <summary>
    /// Gives the axis title and its tick labels the same size; a null, zero or negative size leaves
    /// the layout untouched. For example, size 14 on "xaxis" whose title is the string "Time"
    /// yields title {text:"Time", font:{size:14}} and tickfont.size 14.
    /// </summary>
    public void SetAxisFontSize(string axisKey, int? size)
    {
        if (!size.HasValue || size.Value <= 0)
        {
            return;
        }

        var layout = EnsureLayout();
        var axis = layout[axisKey] as JsonObject ?? new JsonObject();
        // Writing the object back is what attaches it to the layout when it was just created.
        layout[axisKey] = axis;

        var titleNode = axis["title"];
        // A bare string or number title becomes an object with that value under "text", so a font
        // can be attached without losing the title text; any other non-object node is replaced by
        // an empty object.
        var title = titleNode as JsonObject
                    ?? (titleNode is JsonValue value
                        ? new JsonObject { ["text"] = value.ToString() }
                        : new JsonObject());
        axis["title"] = title;

        if (title["font"] is not JsonObject titleFont)
        {
            titleFont = new JsonObject();
        }

        title["font"] = titleFont;
        // Only the size key is written, so an existing title font colour or family is kept.
        titleFont["size"] = size.Value;

        if (axis["tickfont"] is not JsonObject tick)
        {
            tick = new JsonObject();
        }

        axis["tickfont"] = tick;
        tick["size"] = size.Value;
    }

    /// <summary>
    /// Same guard as the axis version: null or non-positive sizes are ignored; otherwise
    /// legend.font.size is set, creating legend and font objects as needed.
    /// </summary>
    public void SetLegendFontSize(int? size)
    {
        if (!size.HasValue || size.Value <= 0)
        {
            return;
        }

        var layout = EnsureLayout();
        if (layout["legend"] is not JsonObject legend)
        {
            legend = new JsonObject();
        }

        layout["legend"] = legend;
        if (legend["font"] is not JsonObject font)
        {
            font = new JsonObject();
        }

        legend["font"] = font;
        font["size"] = size.Value;
    }

    /// <summary>
    /// Shared by the title, axis-title and legend setters. It only adds keys: a blank colour or
    /// false flag never removes a colour, weight or style set earlier. For example, bold=true and
    /// italic=false on a font already marked italic leaves it italic.
    /// </summary>
    private static void ApplyFontStyleOnto(JsonObject parent, string? color, bool bold, bool italic)
    {
        // Returning before the lookup avoids attaching an empty font object when there is nothing
        // to apply.
        if (string.IsNullOrWhiteSpace(color) && !bold && !italic)
        {
            return;
        }

        if (parent["font"] is not JsonObject f)
        {
            f = new JsonObject();
        }

        parent["font"] = f;
        if (!string.IsNullOrWhiteSpace(color))
        {
            f["color"] = color;
        }

        if (bold)
        {
            f["weight"] = "bold";
        }

        if (italic)
        {
            f["style"] = "italic";
        }
    }

    public void SetTitleFontStyle(string? color, bool bold, bool italic)
    {
        // The caller repeats the helper's guard so that layout.title is not created or converted
        // from a string when nothing would be applied.
        if (string.IsNullOrWhiteSpace(color) && !bold && !italic)
        {
            return;
        }

        var layout = EnsureLayout();
        var titleNode = layout["title"];
        var title = titleNode as JsonObject
                    ?? (titleNode is JsonValue v
                        ? new JsonObject { ["text"] = v.ToString() }
                        : new JsonObject());
        layout["title"] = title;
        ApplyFontStyleOnto(title, color, bold, italic);
    }

    /// <summary>
    /// Same title handling as SetTitleFontStyle, but on layout[axisKey].title, creating the axis
    /// object if the key is absent.
    /// </summary>
    public void SetAxisTitleFontStyle(string axisKey, string? color, bool bold, bool italic)
    {
        if (string.IsNullOrWhiteSpace(color) && !bold && !italic)
        {
            return;
        }

        var layout = EnsureLayout();
        if (layout[axisKey] is not JsonObject axis)
        {
            axis = new JsonObject();
        }

        layout[axisKey] = axis;
        var titleNode = axis["title"];
        var title = titleNode as JsonObject
                    ?? (titleNode is JsonValue v
                        ? new JsonObject { ["text"] = v.ToString() }
                        : new JsonObject());
        axis["title"] = title;
        ApplyFontStyleOnto(title, color, bold, italic);
    }

    /// <summary>
    /// Tick labels get only weight and style here; tick colour has no parameter, and tick size is
    /// set by SetAxisFontSize.
    /// </summary>
    public void SetAxisTickFontStyle(string axisKey, bool bold, bool italic)
    {
        if (!bold && !italic)
        {
            return;
        }

        var layout = EnsureLayout();
        if (layout[axisKey] is not JsonObject axis)
        {
            axis = new JsonObject();
        }

        layout[axisKey] = axis;
        if (axis["tickfont"] is not JsonObject tick)
        {
            tick = new JsonObject();
        }

        axis["tickfont"] = tick;
        if (bold)
        {
            tick["weight"] = "bold";
        }

        if (italic)
        {
            tick["style"] = "italic";
        }
    }

    /// <summary>
    /// Creates layout.legend if needed and delegates to ApplyFontStyleOnto with the same add-only
    /// rules.
    /// </summary>
    public void SetLegendFontStyle(string? color, bool bold, bool italic)
    {
        if (string.IsNullOrWhiteSpace(color) && !bold && !italic)
        {
            return;
        }

        var layout = EnsureLayout();
        if (layout["legend"] is not JsonObject legend)
        {
            legend = new JsonObject();
        }

        layout["legend"] = legend;
        ApplyFontStyleOnto(legend, color, bold, italic);
    }

    /// <summary>
    /// Writes weight and style on layout.font, the spec-wide default; like the other style setters,
    /// false flags never clear earlier values.
    /// </summary>
    public void SetGlobalFontStyle(bool bold, bool italic)
    {
        if (!bold && !italic)
        {
            return;
        }

        var layout = EnsureLayout();
        if (layout["font"] is not JsonObject font)
        {
            font = new JsonObject();
        }

        layout["font"] = font;
        if (bold)
        {
            font["weight"] = "bold";
        }

        if (italic)
        {
            font["style"] = "italic";
        }
    }

    /// <summary>
    /// Pull out pie slices and draw a border stroke on highlighted slices. A pull amount
    /// or border width of 0 (or no highlighted slices) removes the pull array or the
    /// marker.line respectively.
    /// </summary>
    public void SetPieSliceHighlights(
        IReadOnlyList<int> highlightedIndices,
        double pullAmount,
        double borderWidth,
        string? borderColor)
    {
        var data = _root["data"]?.AsArray();
        if (data is null)
        {
            return;
        }

        // The set collapses duplicate indices; indices outside 0..sliceCount-1 simply never match
        // a slice.
        var set = new HashSet<int>(highlightedIndices);
        foreach (var traceNode in data)
        {
            if (traceNode is not JsonObject trace)
            {
                continue;
            }

            // A trace without a "type" key counts as non-pie and is skipped.
            var type = trace["type"]?.GetValue<string>() ?? string.Empty;
            if (type != "pie")
            {
                continue;
            }

            var labels = trace["labels"] as JsonArray;
            var values = trace["values"] as JsonArray;
            // Slice count comes from labels, falling back to values; with neither array the trace
            // is left unchanged.
            var sliceCount = labels?.Count ?? values?.Count ?? 0;
            if (sliceCount == 0)
            {
                continue;
            }

            if (set.Count == 0 || pullAmount <= 0)
            {
                trace.Remove("pull");
            }
            else
            {
                // One entry per slice. With slices 0..3, highlights {1,3} and pull 0.1, this gives
                // [0, 0.1, 0, 0.1].
                var pullArr = new JsonArray();
                for (var i = 0; i < sliceCount; i++)
                {
                    pullArr.Add(JsonValue.Create(set.Contains(i) ? pullAmount : 0.0));
                }

                trace["pull"] = pullArr;
            }

            if (set.Count == 0 || borderWidth <= 0)
            {
                // Only marker.line is dropped; marker colours and other marker keys stay.
                if (trace["marker"] is JsonObject existingMarker)
                {
                    existingMarker.Remove("line");
                }
            }
            else
            {
                if (trace["marker"] is not JsonObject marker)
                {
                    marker = new JsonObject();
                }

                trace["marker"] = marker;
                // Widths are per slice, so non-highlighted slices get 0 and show no border.
                var widths = new JsonArray();
                for (var i = 0; i < sliceCount; i++)
                {
                    widths.Add(JsonValue.Create(set.Contains(i) ? borderWidth : 0.0));
                }

                // The line object is rebuilt, so any earlier marker.line keys are discarded;
                // colour is written only when a non-blank colour is given.
                var line = new JsonObject { ["width"] = widths };
                if (!string.IsNullOrWhiteSpace(borderColor))
                {
                    line["color"] = borderColor;
                }

                marker["line"] = line;
            }
        }
    }

    /// <summary>Toggle slice labels on pie traces — null/empty removes textinfo entirely.</summary>
    public void SetPieTextInfo(string? textinfo)
    {
        var data = _root["data"]?.AsArray();
        if (data is null)
        {
            return;
        }

        // Every pie trace in the spec gets the same textinfo value; other trace types are skipped.
        foreach (var traceNode in data)
        {
            if (traceNode is not JsonObject trace)
            {
                continue;
            }

            var type = trace["type"]?.GetValue<string>() ?? string.Empty;
            if (type != "pie")
            {
                continue;
            }

            // IsNullOrEmpty, not IsNullOrWhiteSpace: a whitespace-only string is stored as given.
            if (string.IsNullOrEmpty(textinfo))
            {
                trace.Remove("textinfo");
            }
            else
            {
                trace["textinfo"] = textinfo;
            }
        }
    }

    /// <summary>Per-trace marker symbol/size. Empty symbol removes the marker.symbol key.</summary>
    public void SetTraceMarker(int index, string? symbol, int? size)
    {
        var data = _root["data"]?.AsArray();
        // An out-of-range index or missing data array is ignored without error; the same guard
        // recurs in the other per-trace setters.
        if (data is null || index < 0 || index >= data.Count)
        {
            return;
        }

        if (data[index] is not JsonObject trace)
        {
            return;
        }

        var marker = trace["marker"]?.AsObject();
        if (marker is null)
        {
            marker = new JsonObject();
        }

        trace["marker"] = marker;
        // Null or empty symbol removes marker.symbol.
        if (!string.IsNullOrEmpty(symbol))
        {
            marker["symbol"] = symbol;
        }
        else
        {
            marker.Remove("symbol");
        }

        if (size.HasValue)
        {
            // Null size leaves the size untouched; otherwise it is clamped to 2..40, so 1 becomes
            // 2 and 50 becomes 40.
            marker["size"] = Math.Clamp(size.Value, 2, 40);
        }
    }

    /// <summary>Per-trace line width/dash.</summary>
    public void SetTraceLineStyle(int index, int? width, string? dash)
    {
        var data = _root["data"]?.AsArray();
        if (data is null || index < 0 || index >= data.Count)
        {
            return;
        }

        if (data[index] is not JsonObject trace)
        {
            return;
        }

        var line = trace["line"]?.AsObject();
        if (line is null)
        {
            line = new JsonObject();
        }

        trace["line"] = line;
        if (width.HasValue)
        {
            // Width is clamped to 0..10, e.g. 12 becomes 10; null leaves the width as is.
            line["width"] = Math.Clamp(width.Value, 0, 10);
        }

        // Unlike the marker symbol, an empty dash does not remove an existing dash; it is simply
        // left unchanged.
        if (!string.IsNullOrEmpty(dash))
        {
            line["dash"] = dash;
        }
    }

    /// <summary>
    /// Switch a trace between line, marker, and combined-line-marker rendering modes.
    /// Applies only to scatter traces; bar/histogram traces are unaffected (mode is
    /// scatter-specific). When showMarkers is true we add "markers" to the mode string;
    /// when false we remove it. The "lines" component is preserved if present.
    /// </summary>
    public void SetTraceMode(int index, bool showMarkers)
    {
        var data = _root["data"]?.AsArray();
        if (data is null || index < 0 || index >= data.Count)
        {
            return;
        }

        if (data[index] is not JsonObject trace)
        {
            return;
        }

        var type = trace["type"]?.ToString();
        // A trace with no type passes this check and is treated like a scatter trace.
        if (!string.IsNullOrEmpty(type) && !string.Equals(type, "scatter", StringComparison.Ordinal) && !string.Equals(type, "scattergl", StringComparison.Ordinal))
        {
            return;
        }

        var components = new HashSet<string>(StringComparer.Ordinal);
        var existing = trace["mode"]?.ToString();
        if (!string.IsNullOrEmpty(existing))
        {
            // The mode string is split on '+' with trimming, so "lines + markers" yields the two
            // parts "lines" and "markers".
            foreach (var piece in existing.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                components.Add(piece);
            }
        }

        // A missing or empty mode starts as "lines", so showMarkers=true on it gives
        // "lines+markers".
        if (components.Count == 0)
        {
            components.Add("lines");
        }

        if (showMarkers)
        {
            components.Add("markers");
        }
        else
        {
            components.Remove("markers");
        }

        // Removing markers from a mode of just "markers" would leave nothing, so it falls back to
        // "lines".
        if (components.Count == 0)
        {
            components.Add("lines");
        }

        var ordered = new List<string>();
        // Known parts are put in a fixed order and any others follow. For example, "markers+lines"
        // with showMarkers=true becomes "lines+markers", and "text+markers" with false becomes
        // "text".
        foreach (var preferred in new[] { "lines", "markers", "text" })
        {
            if (components.Remove(preferred))
            {
                ordered.Add(preferred);
            }
        }

        ordered.AddRange(components);
        trace["mode"] = string.Join("+", ordered);
    }

    public void SetTraceOutline(int index, string? color, int? width)
    {
        // With neither colour nor width there is nothing to write, so the trace is not touched.
        if (string.IsNullOrEmpty(color) && !width.HasValue)
        {
            return;
        }

        var data = _root["data"]?.AsArray();
        if (data is null || index < 0 || index >= data.Count)
        {
            return;
        }

        if (data[index] is not JsonObject trace)
        {
            return;
        }

        var type = trace["type"]?.ToString();
        // Bars, histograms and scatter traces whose mode has "markers" but not "lines" get the
        // outline on marker.line. For example, mode "markers" uses marker.line, while
        // "lines+markers" uses trace.line. Every other type uses trace.line.
        var useMarkerLine = type is "bar" or "histogram";
        if (!useMarkerLine && (type is "scatter" or "scattergl"))
        {
            var mode = trace["mode"]?.ToString() ?? string.Empty;
            useMarkerLine = mode.Contains("markers", StringComparison.Ordinal)
                            && !mode.Contains("lines", StringComparison.Ordinal);
        }

        if (useMarkerLine)
        {
            // Bars and marker-only scatter: outline lives on marker.line
            var marker = trace["marker"]?.AsObject();
            if (marker is null)
            {
                marker = new JsonObject();
            }

            trace["marker"] = marker;
            var markerLine = marker["line"]?.AsObject();
            if (markerLine is null)
            {
                markerLine = new JsonObject();
            }

            marker["line"] = markerLine;
            if (!string.IsNullOrEmpty(color))
            {
                markerLine["color"] = color;
            }

            if (width.HasValue)
            {
                markerLine["width"] = Math.Clamp(width.Value, 0, 10);
            }
            else if (!string.IsNullOrEmpty(color) && markerLine["width"] is null)
            {
                markerLine["width"] = 1;
            }
        }
        else
        {
            // Scatter lines, etc: line outline
            var line = trace["line"]?.AsObject();
            if (line is null)
            {
                line = new JsonObject();
            }

            trace["line"] = line;
            if (!string.IsNullOrEmpty(color))
            {
                line["color"] = color;
            }

            if (width.HasValue)
            {
                // On the line branch no default width is added; a colour alone only recolours the
                // existing line.
                line["width"] = Math.Clamp(width.Value, 0, 10);
            }
        }
    }

    /// <summary>
    /// Per-bar colour override for bar traces where each visible bar has a semantic
    /// identity (categorical bar charts). Two addressing modes:
    ///
    /// <list type="bullet">
    ///   <item>
    ///     <paramref name="byLabel"/> (PREFERRED) — keyed on the bar's CATEGORY label (the value
    ///     of <c>x[i]</c> for a vertical bar). After a category-axis filter or reorder, the
    ///     label-to-colour map still picks out the same logical bar even though its array
    ///     position has shifted. This is the correct identity.
    ///   </item>
    ///   <item>
    ///     <paramref name="byIndexLegacy"/> — keyed by 0-based x-array index. Only correct while
    ///     the x array hasn't been reordered/filtered. Retained so older persisted cosmetics
    ///     still apply. Deprecated.
    ///   </item>
    /// </list>
    ///
    /// Both dicts may be supplied; precedence per-bar is label → legacy index → the trace's
    /// existing per-bar colour → base colour. The base colour falls back to the trace's
    /// existing single colour when not supplied.
    ///
    /// Only operates on bar traces — for other trace types this is a no-op.
    /// </summary>
    public void SetTraceColorArray(
        int index,
        IReadOnlyDictionary<string, string>? byLabel,
        IReadOnlyDictionary<int, string>? byIndexLegacy,
        string? baseColor)
    {
        var hasLabel = byLabel is not null && byLabel.Count > 0;
        var hasLegacy = byIndexLegacy is not null && byIndexLegacy.Count > 0;
        // With both maps null or empty the method returns before touching the trace, so no marker
        // object is created.
        if (!hasLabel && !hasLegacy)
        {
            return;
        }

        var data = _root["data"]?.AsArray();
        if (data is null || index < 0 || index >= data.Count)
        {
            return;
        }

        if (data[index] is not JsonObject trace)
        {
            return;
        }

        var type = trace["type"]?.ToString();
        // Only type "bar" qualifies; histograms and traces without a type are left unchanged.
        if (type != "bar")
        {
            return;
        }

        var marker = trace["marker"]?.AsObject();
        if (marker is null)
        {
            marker = new JsonObject();
        }

        trace["marker"] = marker;

        // Determine fallback base colour: explicit argument, otherwise reuse the existing
        // single colour on the trace.
        var existing = marker["color"];
        var existingArray = existing as JsonArray;
        // The fallback is baseColor when given. Otherwise it is the existing colour only when that
        // colour is a single value; an existing per-bar array gives no fallback, since its entries
        // are reused per bar below.
        var fallback = !string.IsNullOrEmpty(baseColor)
            ? baseColor
            : existingArray is null ? TryGetString(marker["color"]) : null;

        // Determine bar count: the trace's own x array length, extended to cover any
        // legacy index beyond it.
        var xArr = trace["x"]?.AsArray();
        var barCount = xArr?.Count ?? 0;
        // Example: x has 3 entries and the legacy keys are {5}, so 6 colours are produced; bars 3
        // to 5 have no label and resolve by index or fallback. Negative keys never extend the
        // count and never match a bar.
        if (hasLegacy)
        {
            foreach (var i in byIndexLegacy!.Keys)
            {
                if (i + 1 > barCount)
                {
                    barCount = i + 1;
                }
            }
        }

        // With no x array and no legacy keys there is no bar count, so the colour stays as it was.
        if (barCount == 0)
        {
            return;
        }

        var arr = new JsonArray();
        for (var i = 0; i < barCount; i++)
        {
            // Label-based lookup FIRST. After a filter/reorder the same label is still in
            // the x array, just at a different index — the label dict picks out the right
            // colour regardless of position. Null/missing labels fall through to legacy
            // index and then the base colour.
            string? resolvedLabel = xArr is not null && i < xArr.Count ? xArr[i]?.ToString() : null;
            if (resolvedLabel is not null && hasLabel && byLabel!.TryGetValue(resolvedLabel, out var labelColour) && !string.IsNullOrEmpty(labelColour))
            {
                arr.Add(labelColour);
                continue;
            }

            // An empty colour string in either map counts as absent, and lookup falls through to
            // the next source.
            if (hasLegacy && byIndexLegacy!.TryGetValue(i, out var legacyColour) && !string.IsNullOrEmpty(legacyColour))
            {
                arr.Add(legacyColour);
                continue;
            }

            if (existingArray is not null && i < existingArray.Count)
            {
                var v = TryGetString(existingArray[i]);
                if (v is not null)
                {
                    arr.Add(v);
                    continue;
                }
            }

            // The final fixed colour applies only when neither baseColor nor a single existing
            // colour was available.
            arr.Add(fallback ?? "#4C78A8");
        }

        // The whole colour array is replaced, with one entry for every bar up to barCount.
        marker["color"] = arr;
    }

    public void AddRangeBreak(string axisKey, double from, double to)
    {
        var layout = EnsureLayout();
        var axis = layout[axisKey]?.AsObject();
        if (axis is null)
        {
            axis = new JsonObject();
        }

        layout[axisKey] = axis;

        // Breaks are appended; calling twice with the same bounds adds a second, identical entry.
        var breaks = axis["rangebreaks"]?.AsArray();
        if (breaks is null)
        {
            breaks = new JsonArray();
            axis["rangebreaks"] = breaks;
        }

        // Bounds are stored exactly as given, with no check that from is below to.
        breaks.Add(new JsonObject { ["bounds"] = new JsonArray(from, to) });
    }

    public void FilterTraceDataInBreaks(
        IReadOnlyList<(string axis, double from, double to)> breaks)
    {
        if (breaks is null || breaks.Count == 0)
        {
            return;
        }

        var data = _root["data"]?.AsArray();
        if (data is null)
        {
            return;
        }

        foreach (var traceNode in data)
        {
            if (traceNode is not JsonObject trace)
            {
                continue;
            }

            // Breaks are applied one after another, so each later break scans arrays already
            // shortened by earlier ones.
            foreach (var (axis, bFrom, bTo) in breaks)
            {
                // Every y axis key ("yaxis", "yaxis2", ...) tests y values; x axis keys test x.
                var sourceKey = axis.StartsWith("yaxis", StringComparison.Ordinal) ? "y" : "x";
                if (trace[sourceKey] is not JsonArray sourceArr)
                {
                    continue;
                }

                var keep = new List<int>(sourceArr.Count);
                for (var i = 0; i < sourceArr.Count; i++)
                {
                    // Null points are kept. Values that cannot be read as double, such as date
                    // strings, make GetValue throw and are also kept.
                    var node = sourceArr[i];
                    if (node is null)
                    {
                        keep.Add(i);
                        continue;
                    }

                    double value;
                    try
                    {
                        value = node.GetValue<double>();
                    }
                    catch
                    {
                        keep.Add(i);
                        continue;
                    }

                    // The range is inclusive at both ends. With from 10, to 20 and y=[5,10,15,25],
                    // only indices 0 and 3 are kept. When from is above to, no value matches.
                    if (value >= bFrom && value <= bTo)
                    {
                        continue;
                    }

                    keep.Add(i);
                }

                // Nothing fell inside the break, so the trace's arrays are left unchanged.
                if (keep.Count == sourceArr.Count)
                {
                    continue;
                }

                // The length before filtering is recorded so that only arrays of exactly that
                // length, which line up with the tested points, are shortened; arrays of any other
                // length are left as they were.
                var expectedLength = sourceArr.Count;
                FilterAlignedArray(trace, "x", expectedLength, keep);
                FilterAlignedArray(trace, "y", expectedLength, keep);
                FilterAlignedArray(trace, "text", expectedLength, keep);
                FilterAlignedArray(trace, "ids", expectedLength, keep);
                FilterAlignedArray(trace, "hovertext", expectedLength, keep);
                FilterAlignedArray(trace, "customdata", expectedLength, keep);
                FilterNestedAlignedArray(trace, "marker", "color", expectedLength, keep);
                FilterNestedAlignedArray(trace, "marker", "size", expectedLength, keep);
                FilterNestedAlignedArray(trace, "marker", "opacity", expectedLength, keep);
                FilterNestedAlignedArray(trace, "error_x", "array", expectedLength, keep);
                FilterNestedAlignedArray(trace, "error_y", "array", expectedLength, keep);
            }
        }
    }

    /// <summary>
    /// Rebuilds trace[key] from the kept indices, in their original order, when it is an array of
    /// the expected length; a missing key, a non-array value or a length mismatch leaves it
    /// unchanged.
    /// </summary>
    private static void FilterAlignedArray(
        JsonObject trace,
        string key,
        int expectedLength,
        IReadOnlyList<int> keepIndices)
    {
        if (trace[key] is not JsonArray source)
        {
            return;
        }

        if (source.Count != expectedLength)
        {
            return;
        }

        var filtered = new JsonArray();
        foreach (var idx in keepIndices)
        {
            // A JsonNode can have only one parent, so each kept element is cloned before it is
            // added to the new array.
            filtered.Add(source[idx]?.DeepClone());
        }

        trace[key] = filtered;
    }

    /// <summary>
    /// Applies the same filtering to an array one level down, such as marker.color; a missing or
    /// non-object parent is skipped.
    /// </summary>
    private static void FilterNestedAlignedArray(
        JsonObject trace,
        string parentKey,
        string childKey,
        int expectedLength,
        IReadOnlyList<int> keepIndices)
    {
        if (trace[parentKey] is not JsonObject parent)
        {
            return;
        }

        FilterAlignedArray(parent, childKey, expectedLength, keepIndices);
    }

    /// <summary>
    /// Paint break markers in the given style on both sides of the axis, around the
    /// start and end of the cut range.
    /// </summary>
    public void AddAxisBreakIndicator(
        string axisKey,
        double from,
        double to,
        string markerStyle = "//")
    {
        var layout = EnsureLayout();
        // The shapes array is created on first use and later indicators are appended to it.
        var shapes = layout["shapes"]?.AsArray();
        if (shapes is null)
        {
            shapes = new JsonArray();
            layout["shapes"] = shapes;
        }

        // For from 10 and to 20: center 15, span 10, dashLength 4.5 and dashSpacing 2.2, so
        // markers sit at 12.75 and 17.25.
        var center = (from + to) / 2.0;
        var span = to - from;
        var dashLength = span * 0.45;
        var dashSpacing = span * 0.22;

        // Only the exact key "yaxis" draws with isYAxis true; every other key, including "yaxis2",
        // takes the else branch. Each of the two positions is drawn twice, once with 0 and once
        // with 1 as the fourth argument.
        if (axisKey == "yaxis")
        {
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: true, 0, center - dashLength / 2, dashSpacing, 0.008, "#888", 1);
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: true, 0, center + dashLength / 2, dashSpacing, 0.008, "#888", 1);
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: true, 1, center - dashLength / 2, dashSpacing, 0.008, "#888", 1);
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: true, 1, center + dashLength / 2, dashSpacing, 0.008, "#888", 1);
        }
        else
        {
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: false, 0, center - dashLength / 2, dashSpacing, 0.008, "#888", 1);
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: false, 0, center + dashLength / 2, dashSpacing, 0.008, "#888", 1);
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: false, 1, center - dashLength / 2, dashSpacing, 0.008, "#888", 1);
            DrawAxisBreakMarker(shapes!, markerStyle, isYAxis: false, 1, center + dashLength / 2, dashSpacing, 0.008, "#888", 1);
        }
    }
}
