namespace Dortetro.Desktop.OutputRendering;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;

/// <summary>
/// Interactive post-edits on a plot spec document — mutates the parsed JsonNode in place,
/// so everything else the spec contains (data arrays, hover templates, layout details)
/// is preserved.
/// </summary>
public sealed partial class PlotSpecPatcher
{
    /// <summary>
    /// Compress the given axis's [<paramref name="from"/>, <paramref name="to"/>]
    /// range — ggplot2's <c>scale_*_break(a, b)</c> semantics: the data below <c>a</c> and
    /// above <c>b</c> keeps a linear scale, and the gap in between is replaced by a small
    /// visual <b>virtual-break region</b> (2.5 % of the visible span, i.e.
    /// <c>(from − min) + (max − to)</c>). <paramref name="belowPct"/> (clamped to 0…100)
    /// is the share of the visible span given to the part below the break; the rest goes
    /// to the part above it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Trace arrays keep their length and order. Only values strictly <b>inside</b> the gap
    /// (<c>from &lt; v &lt; to</c>) become JSON null; all other numeric values are mapped
    /// onto the compressed axis. Error bars of the compressed axis are remapped around their
    /// mapped centers.
    /// </para>
    /// <para>
    /// <b>Layout changes:</b>
    /// <list type="bullet">
    ///   <item>axis: <c>range = [min, virtualMax]</c>, <c>autorange = false</c></item>
    ///   <item>ticks: <c>tickmode = "array"</c> with <c>tickvals</c> at the compressed
    ///         positions and <c>ticktext</c> holding nice tick values (up to 4 per side) in
    ///         the original data units</item>
    ///   <item>layout-level <c>shapes[]</c> referencing the axis: <c>{axis}0</c> /
    ///         <c>{axis}1</c> mapped through the same function</item>
    ///   <item>layout-level <c>annotations[]</c> referencing the axis: <c>{axis}</c>
    ///         mapped through the same function</item>
    /// </list>
    /// </para>
    /// </remarks>
    /// <returns>The virtual break region <c>(center, halfWidth)</c> in compressed axis
    /// coordinates; <c>null</c> when <paramref name="from"/> ≥ <paramref name="to"/>, the
    /// axis has no usable numeric data, or the break does not lie strictly inside the data
    /// range.</returns>
    public (double Center, double HalfWidth)? CompressAxisAroundBreak(string axisKey, double from, double to, double belowPct)
    {
        var arrayKey = axisKey.StartsWith("yaxis", StringComparison.Ordinal) ? "y" : "x";

        // This also covers an empty or inverted gap. NaN bounds fail the range check below because
        // every comparison with NaN is false.
        if (from >= to)
            return null;

        // Derive the actual data range from the loaded JSON's trace arrays.
        if (ScanAxisDataRange(arrayKey) is { } range) {
        } else
            return null;

        // Early-out unless the break lies strictly inside the data range.
        if (!(range.min < from) || !(to < range.max))
            return null;

        if (belowPct < 0.0)
            belowPct = 0.0;
        if (belowPct > 100.0)
            belowPct = 100.0;

        var visualSpan = (from - range.min) + (range.max - to);
        var breakWidth = visualSpan * 0.025;
        // Worked example: min 0, from 10, to 90, max 100 and belowPct 50 give visualSpan 20,
        // breakWidth 0.5, below and above spans of 10, virtualBreakLow 10, virtualBreakHigh 10.5
        // and virtualMax 20.5. The axis always ends at min + 1.025 × visualSpan, whatever belowPct
        // is.
        var belowVisualSpan = visualSpan * (belowPct / 100.0);
        var aboveVisualSpan = visualSpan * (1.0 - belowPct / 100.0);
        var virtualBreakLow = range.min + belowVisualSpan;
        var virtualBreakHigh = virtualBreakLow + breakWidth;
        var virtualMax = virtualBreakHigh + aboveVisualSpan;

        // Original coordinate → compressed axis coordinate.
        double Map(double v)
        {
            // With belowPct 0 the span below is zero, so every value at or below from collapses
            // onto min. With belowPct 100 every value at or above to collapses onto
            // virtualBreakHigh.
            if (v <= from)
                return range.min + (v - range.min) / (from - range.min) * belowVisualSpan;
            if (v >= to)
                return virtualBreakHigh + (v - to) / (range.max - to) * aboveVisualSpan;
            return virtualBreakLow + (v - from) / (to - from) * breakWidth;
        }

        var data = _root["data"]?.AsArray();
        if (data is not null)
        {
            foreach (var node in data)
            {
                if (node is not JsonObject trace) continue;
                if (trace[arrayKey] is not JsonArray values) continue;

                var mapped = new JsonArray();
                // originals stays index-aligned with the trace array and keeps null wherever no
                // center exists. TransformBreakErrorArrays relies on this alignment to pair each
                // bar with its point.
                var originals = new List<double?>(values.Count);
                foreach (var item in values)
                {
                    if (item is null)
                    {
                        mapped.Add(null);
                        originals.Add(null);
                        continue;
                    }

                    double v;
                    // Non-numeric entries such as category strings, objects or arrays make
                    // GetValue throw. They are copied through unchanged and get no original, so
                    // their error bars are left untouched.
                    try { v = item.GetValue<double>(); }
                    catch
                    {
                        // A JsonNode can belong to only one parent, so entries of the old array
                        // are cloned before they are added to the new one.
                        mapped.Add(item.DeepClone());
                        originals.Add(null);
                        continue;
                    }

                    // Only the open interval is blanked, so points exactly at from or to stay
                    // visible at the break edges. Nulls keep the array index-aligned with the
                    // trace's other arrays.
                    if (v > from && v < to)
                    {
                        mapped.Add(null);
                        originals.Add(null);
                    }
                    else
                    {
                        mapped.Add(Map(v));
                        originals.Add(v);
                    }
                }

                trace[arrayKey] = mapped;
                // This runs after the trace array has been replaced, but it reads the unmapped
                // centers from originals and never from the trace.
                TransformBreakErrorArrays(trace, arrayKey == "y" ? "error_y" : "error_x", originals, Map);
            }
        }

        TransformBreakRefShapes(arrayKey, Map);
        TransformBreakRefAnnotations(arrayKey, Map);

        var layout = EnsureLayout();
        var axis = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = axis;
        // Fixing the range with autorange off keeps the renderer from recomputing bounds over the
        // remapped values.
        axis["range"] = new JsonArray(range.min, virtualMax);
        axis["autorange"] = false;

        // Ticks are computed in original units and then placed with the same linear pieces as Map,
        // so the labels line up with the remapped data.
        var (tickVals, tickText) = BuildCompressedTicks(range.min, from, to, range.max, virtualBreakLow, virtualBreakHigh, virtualMax);
        axis["tickmode"] = "array";
        axis["tickvals"] = tickVals;
        axis["ticktext"] = tickText;

        // The center and half-width are expressed in compressed axis units, so callers can draw
        // break markers on the data axis.
        return ((virtualBreakLow + virtualBreakHigh) / 2.0, breakWidth / 2.0);
    }

    /// <summary>Map the <c>{axis}0</c> / <c>{axis}1</c> coordinates of layout shapes that
    /// reference the given axis (or have no reference set).</summary>
    private void TransformBreakRefShapes(string refCoord, Func<double, double> map)
    {
        if (_root["layout"]?.AsObject()?["shapes"] is not JsonArray shapes) return;

        var refKey = refCoord + "ref";
        var key0 = refCoord + "0";
        var key1 = refCoord + "1";
        foreach (var node in shapes)
        {
            if (node is not JsonObject shape) continue;
            var axisRef = shape[refKey]?.GetValue<string>();
            // Only shapes without a reference or with the plain "x" or "y" reference are mapped.
            // Shapes on "paper" or on any other axis keep their coordinates.
            if (axisRef is null || axisRef == refCoord)
            {
                MapJsonNumber(shape, key0, map);
                MapJsonNumber(shape, key1, map);
            }
        }
    }

    /// <summary>Map the <c>{axis}</c> coordinate of layout annotations that reference the
    /// given axis (or have no reference set).</summary>
    private void TransformBreakRefAnnotations(string refCoord, Func<double, double> map)
    {
        if (_root["layout"]?.AsObject()?["annotations"] is not JsonArray annotations) return;

        var refKey = refCoord + "ref";
        foreach (var node in annotations)
        {
            if (node is not JsonObject annotation) continue;
            var axisRef = annotation[refKey]?.GetValue<string>();
            // The same reference rule applies as for shapes. An annotation without the coordinate
            // key is skipped by MapJsonNumber.
            if (axisRef is null || axisRef == refCoord)
                MapJsonNumber(annotation, refCoord, map);
        }
    }

    /// <summary>Remap a trace's error bar widths so that they span the same original
    /// interval on the compressed axis. Switches to asymmetric error bars when the mapped
    /// plus/minus widths differ.</summary>
    private static void TransformBreakErrorArrays(JsonObject trace, string errKey, IReadOnlyList<double?> originals, Func<double, double> map)
    {
        if (trace[errKey] is not JsonObject error) return;
        if (error["array"] is not JsonArray plus) return;

        var minus = error["arrayminus"] as JsonArray;
        // When symmetric is not stated, arrayminus being absent means symmetric. An explicit
        // symmetric flag overrides the presence of arrayminus.
        var symmetric = error["symmetric"]?.GetValue<bool>() ?? minus is null;
        var mappedPlus = new JsonArray();
        var mappedMinus = new JsonArray();
        // An error bar that is already asymmetric stays asymmetric, even if every remapped pair
        // happens to come out equal.
        var asymmetric = !symmetric && minus is not null;

        for (var i = 0; i < plus.Count; i++)
        {
            var plusWidth = ReadJsonNumber(plus[i]);
            double? minusWidth = symmetric
                ? plusWidth
                : (minus is null || i >= minus.Count ? null : ReadJsonNumber(minus[i])) ?? plusWidth;
            double? original = i < originals.Count ? originals[i] : null;

            // Points without a numeric center (non-numeric entries, points blanked in the gap, or
            // indices beyond the trace array) and non-numeric widths keep their original error
            // entries.
            if (original is not { } center || plusWidth is not { } width)
            {
                mappedPlus.Add(plus[i]?.DeepClone());
                mappedMinus.Add(minus is not null && i < minus.Count ? minus[i]?.DeepClone() : null);
                continue;
            }

            var mappedCenter = map(center);
            // Both ends are mapped separately because the scale is piecewise. A bar that reaches
            // into or across the gap shrinks by the gap's compression ratio, so the upper and
            // lower widths can differ.
            var upper = map(center + width) - mappedCenter;
            var lower = mappedCenter - map(center - minusWidth.GetValueOrDefault(width));
            mappedPlus.Add(upper);
            mappedMinus.Add(lower);
            // The tolerance is relative to the upper width and never below 1e-12 absolute, so tiny
            // floating point differences do not flip a symmetric bar to asymmetric.
            if (Math.Abs(upper - lower) > 1e-12 * Math.Max(1.0, Math.Abs(upper)))
                asymmetric = true;
        }

        error["array"] = mappedPlus;
        // When the result stays symmetric, arrayminus and symmetric are left as they were and only
        // array is replaced.
        if (asymmetric)
        {
            error["arrayminus"] = mappedMinus;
            error["symmetric"] = false;
        }
    }

    private static double? ReadJsonNumber(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        try { return value.GetValue<double>(); }
        catch { return null; }
    }

    private static void MapJsonNumber(JsonObject obj, string key, Func<double, double> map)
    {
        if (obj[key] is not JsonValue value) return;
        double v;
        // Strings and other non-numeric values are left unchanged instead of failing the whole
        // transform.
        try { v = value.GetValue<double>(); }
        catch { return; }
        obj[key] = map(v);
    }

    /// <summary>Nice ticks (up to 4 per side) below and above the break, placed linearly on
    /// their part of the compressed axis and labelled with their original values.</summary>
    private static (JsonArray TickVals, JsonArray TickText) BuildCompressedTicks(double dataMin, double from, double to, double dataMax,
                                                                                double virtualBreakLow, double virtualBreakHigh, double virtualMax)
    {
        var tickVals = new JsonArray();
        var tickText = new JsonArray();

        foreach (var tick in NiceTicks(dataMin, from, 4))
        {
            var span = from - dataMin;
            // span is positive whenever the range check in CompressAxisAroundBreak has passed. The
            // fallback only keeps this method defined for degenerate input.
            var pos = span > 0.0 ? dataMin + (tick - dataMin) / span * (virtualBreakLow - dataMin) : dataMin;
            tickVals.Add(pos);
            tickText.Add(FormatTickLabel(tick));
        }

        foreach (var tick in NiceTicks(to, dataMax, 4))
        {
            var span = dataMax - to;
            var pos = span > 0.0 ? virtualBreakHigh + (tick - to) / span * (virtualMax - virtualBreakHigh) : virtualMax;
            tickVals.Add(pos);
            tickText.Add(FormatTickLabel(tick));
        }

        return (tickVals, tickText);
    }

    /// <summary>Round 1-2-5-10 step ticks inside [<paramref name="min"/>, <paramref name="max"/>].</summary>
    private static List<double> NiceTicks(double min, double max, int targetCount)
    {
        var ticks = new List<double>();
        if (min >= max || targetCount <= 0) return ticks;

        // min < max was checked above, so rawStep is positive and Log10 is finite. Example: 0 to
        // 10 with a target of 4 gives rawStep 2.5, magnitude 1 and step 2, so the ticks are 0, 2,
        // 4, 6, 8 and 10.
        var rawStep = (max - min) / targetCount;
        var magnitude = Math.Pow(10.0, Math.Floor(Math.Log10(rawStep)));
        var normalized = rawStep / magnitude;
        double step;
        if (normalized < 1.5) step = 1.0 * magnitude;
        else if (normalized < 3.5) step = 2.0 * magnitude;
        else if (normalized < 7.5) step = 5.0 * magnitude;
        else step = 10.0 * magnitude;

        // The 0.001-step slack keeps an endpoint tick that accumulated floating point error pushes
        // just past max.
        for (var t = Math.Ceiling(min / step) * step; t <= max + step * 0.001; t += step)
        {
            // Snapping to a whole multiple of step removes the drift from repeated addition, for
            // example 0.30000000000000004 becomes 0.3.
            var rounded = Math.Round(t / step) * step;
            if (rounded >= min - step * 0.001 && rounded <= max + step * 0.001)
                ticks.Add(rounded);
        }

        return ticks;
    }

    private static string FormatTickLabel(double v)
        => v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Draw one axis-break marker stroke (<c>//</c>, <c>\\</c> or <c>||</c>) across the
    /// axis at <paramref name="dataPos"/>.</summary>
    private static void DrawAxisBreakMarker(JsonArray shapes, string style, bool isYAxis,
                                            double paperPos, double dataPos, double dh, double stroke,
                                            string color, int width)
    {
        double x0, y0, x1, y1;
        string xref, yref;
        if (isYAxis)
        {
            xref = "paper";
            yref = "y";
            x0 = paperPos - stroke;
            x1 = paperPos + stroke;
            (y0, y1) = style switch
            {
                "\\\\" => (dataPos + dh, dataPos - dh),
                "||" => (dataPos, dataPos),
                _ => (dataPos - dh, dataPos + dh),
            };
        }
        else
        {
            xref = "x";
            yref = "paper";
            y0 = paperPos - stroke;
            y1 = paperPos + stroke;
            (x0, x1) = style switch
            {
                "\\\\" => (dataPos + dh, dataPos - dh),
                "||" => (dataPos, dataPos),
                _ => (dataPos - dh, dataPos + dh),
            };
        }

        AddShape(shapes, x0, y0, x1, y1, color, width, xref, yref);
    }

    /// <summary>Scan the loaded JSON's <c>data[]</c> traces for the overall [min, max] range of an
    /// axis's array (<c>x</c> for xaxis, <c>y</c> for yaxis). Traces without that array and
    /// non-numeric entries are skipped. Returns <c>null</c> when there is no usable numeric data
    /// or all values are equal.</summary>
    private (double min, double max)? ScanAxisDataRange(string arrayKey)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return null;

        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            if (trace[arrayKey] is not JsonArray arr) continue;
            foreach (var n in arr)
            {
                if (n is null) continue;
                double v;
                try { v = n.GetValue<double>(); }
                catch { continue; }
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }

        // An empty, all non-numeric or constant axis yields null, because a break needs a non-zero
        // span. NaN entries never win a comparison, so they never set min or max.
        return double.IsInfinity(min) || double.IsInfinity(max) || !(min < max)
            ? null
            : (min, max);
    }

    /// <summary>Add a plot annotation with percentage anchors (xref/yref = "paper" or "x"/"y").</summary>
    private static void AddPctAnnotation(JsonArray annotations,
                                     double x, double y,
                                     string text,
                                     string xref, string yref,
                                     string xanchor, string yanchor)
    {
        annotations.Add(new JsonObject
        {
            ["x"] = x, ["y"] = y,
            ["xref"] = xref, ["yref"] = yref,
            ["xanchor"] = xanchor, ["yanchor"] = yanchor,
            ["text"] = text,
            ["showarrow"] = false,
            ["font"] = new JsonObject { ["size"] = 11, ["color"] = "#444" },
            ["bgcolor"] = "rgba(255,255,255,0.75)",
            ["borderpad"] = 2,
        });
    }

    /// <summary>Append a line shape.</summary>
    private static void AddShape(JsonArray shapes,
                                 double x0, double y0, double x1, double y1,
                                 string color, int width,
                                 string? xref = null, string? yref = null)
    {
        var shape = new JsonObject
        {
            ["type"] = "line",
            ["xref"] = xref ?? "paper", ["yref"] = yref ?? "paper",
            ["x0"] = x0, ["y0"] = y0,
            ["x1"] = x1, ["y1"] = y1,
            ["line"] = new JsonObject { ["color"] = color, ["width"] = width },
            ["layer"] = "above",
        };
        shapes.Add(shape);
    }

    /// <summary>List the layout's annotations and shapes as (kind, description) pairs.</summary>
    public IReadOnlyList<(string, string)> EnumerateAnnotations()
    {
        var result = new List<(string, string)>();
        var layout = _root["layout"]?.AsObject();
        if (layout is null) return result;

        var annotations = layout["annotations"]?.AsArray();
        if (annotations is not null)
        {
            for (var i = 0; i < annotations.Count; i++)
            {
                var annotation = annotations[i]?.AsObject();
                result.Add(("annotation", "Text: " + (annotation?["text"]?.GetValue<string>() ?? "(leer)")));
            }
        }

        var shapes = layout["shapes"]?.AsArray();
        if (shapes is not null)
        {
            for (var i = 0; i < shapes.Count; i++)
            {
                var shape = shapes[i]?.AsObject();
                var type = shape?["type"]?.GetValue<string>() ?? "shape";
                result.Add(("shape", $"{type} @ ({shape?["x0"]}, {shape?["y0"]})"));
            }
        }

        return result;
    }

    /// <summary>List the scale breaks, lines, other shapes and annotations of the layout.</summary>
    public IReadOnlyList<AdditionalObject> EnumerateAdditionalObjects()
    {
        var result = new List<AdditionalObject>();
        var layout = _root["layout"]?.AsObject();
        if (layout is null) return result;

        foreach (var axisKey in new[] { "xaxis", "yaxis", "xaxis2", "yaxis2" })
        {
            if (layout[axisKey]?.AsObject()?["rangebreaks"] is not JsonArray rangeBreaks) continue;
            for (var i = 0; i < rangeBreaks.Count; i++)
            {
                var bounds = rangeBreaks[i]?.AsObject()?["bounds"]?.AsArray();
                var description = bounds is { Count: 2 }
                    ? $"{axisKey}: [{bounds[0]} … {bounds[1]}]"
                    : axisKey + ": (rangebreak)";
                // The index is the position inside that axis's rangebreaks array, which is the
                // index RemoveScaleBreak expects together with axisKey.
                result.Add(new AdditionalObject("ScaleBreak", i, description, axisKey));
            }
        }

        var shapes = layout["shapes"]?.AsArray();
        if (shapes is not null)
        {
            // Shape and annotation indices refer to their own layout arrays, so they stay valid
            // only until the next change to those arrays.
            for (var i = 0; i < shapes.Count; i++)
            {
                var shape = shapes[i]?.AsObject();
                var type = shape?["type"]?.GetValue<string>() ?? "shape";
                if (type == "line")
                {
                    // A line drawn in paper x coordinates spans the plot horizontally, so it is
                    // reported by its y position. Every other xref is reported as vertical by x.
                    var orientation = shape?["xref"]?.GetValue<string>() == "paper" ? "horizontal" : "vertical";
                    var position = orientation == "horizontal"
                        ? $"y = {shape?["y0"]}"
                        : $"x = {shape?["x0"]}";
                    result.Add(new AdditionalObject("Line", i, orientation + " — " + position, null));
                }
                else
                {
                    result.Add(new AdditionalObject("Shape", i, $"{type} @ ({shape?["x0"]}, {shape?["y0"]})", null));
                }
            }
        }

        var annotations = layout["annotations"]?.AsArray();
        if (annotations is not null)
        {
            for (var i = 0; i < annotations.Count; i++)
            {
                var text = annotations[i]?.AsObject()?["text"]?.GetValue<string>() ?? "(leer)";
                result.Add(new AdditionalObject("Annotation", i, text, null));
            }
        }

        return result;
    }

    /// <summary>Remove one entry of an axis's <c>rangebreaks</c>; invalid keys or indices are ignored.</summary>
    public void RemoveScaleBreak(string axisKey, int index)
    {
        if (string.IsNullOrEmpty(axisKey)) return;

        var layout = _root["layout"]?.AsObject();
        var rangeBreaks = layout?[axisKey]?.AsObject()?["rangebreaks"]?.AsArray();
        // Out-of-range indices and missing axes are silently ignored.
        if (rangeBreaks is null || index < 0 || index >= rangeBreaks.Count) return;

        rangeBreaks.RemoveAt(index);
    }

    /// <summary>Remove all layout annotations and shapes.</summary>
    public void ClearAnnotations()
    {
        // EnsureLayout creates an empty layout if none exists before removing the arrays.
        var layout = EnsureLayout();
        layout.Remove("annotations");
        layout.Remove("shapes");
    }

    private JsonArray EnsureAnnotations()
    {
        var layout = EnsureLayout();
        var annotations = layout["annotations"]?.AsArray();
        if (annotations is null)
        {
            annotations = new JsonArray();
            layout["annotations"] = annotations;
        }
        return annotations;
    }

    private JsonArray EnsureShapes()
    {
        var layout = EnsureLayout();
        var shapes = layout["shapes"]?.AsArray();
        if (shapes is null)
        {
            shapes = new JsonArray();
            layout["shapes"] = shapes;
        }
        return shapes;
    }

    /// <summary>Switch bar traces to horizontal or vertical orientation, swapping their
    /// x/y data and error bars where the orientation changes.</summary>
    public void SetBarOrientationHorizontal(bool horizontal)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return;

        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            if ((trace["type"]?.GetValue<string>() ?? "") != "bar") continue;

            var orientation = horizontal ? "h" : "v";
            // A missing orientation counts as vertical, and traces already in the requested
            // orientation keep their data unswapped.
            if ((trace["orientation"]?.GetValue<string>() ?? "v") == orientation) continue;

            trace["orientation"] = orientation;

            // Both sides are cloned before either is written, because a node cannot be attached to
            // a second parent and the first write would otherwise lose the other value. A side
            // that is absent removes its counterpart, so the swap stays exact.
            var x = trace["x"]?.DeepClone();
            var y = trace["y"]?.DeepClone();
            if (x is not null) trace["y"] = x; else trace.Remove("y");
            if (y is not null) trace["x"] = y; else trace.Remove("x");

            var errorX = trace["error_x"]?.DeepClone();
            var errorY = trace["error_y"]?.DeepClone();
            if (errorX is not null) trace["error_y"] = errorX; else trace.Remove("error_y");
            if (errorY is not null) trace["error_x"] = errorY; else trace.Remove("error_x");
        }
    }

    /// <summary>Swap the x and y data, error bars and axis settings; bar, box and violin
    /// traces also flip their orientation.</summary>
    public void SwapXYAxes()
    {
        var data = _root["data"]?.AsArray();
        if (data is not null)
        {
            foreach (var node in data)
            {
                if (node is not JsonObject trace) continue;

                var type = trace["type"]?.GetValue<string>() ?? "";
                // The orientation is toggled only for these types. All traces, whatever their
                // type, get their x/y data and error bars swapped.
                if (type == "bar" || type == "box" || type == "violin")
                {
                    var orientation = trace["orientation"]?.GetValue<string>() ?? "v";
                    trace["orientation"] = orientation == "h" ? "v" : "h";
                }

                var x = trace["x"]?.DeepClone();
                var y = trace["y"]?.DeepClone();
                if (x is not null) trace["y"] = x; else trace.Remove("y");
                if (y is not null) trace["x"] = y; else trace.Remove("x");

                var errorX = trace["error_x"]?.DeepClone();
                var errorY = trace["error_y"]?.DeepClone();
                if (errorX is not null) trace["error_y"] = errorX; else trace.Remove("error_y");
                if (errorY is not null) trace["error_x"] = errorY; else trace.Remove("error_x");
            }
        }

        // Only the primary axes are swapped. Settings of other axes are not touched.
        if (_root["layout"] is JsonObject layout)
        {
            var xAxis = layout["xaxis"]?.DeepClone();
            var yAxis = layout["yaxis"]?.DeepClone();
            if (xAxis is not null) layout["yaxis"] = xAxis; else layout.Remove("yaxis");
            if (yAxis is not null) layout["xaxis"] = yAxis; else layout.Remove("xaxis");
        }
    }

    /// <summary>Set the bin count of all histogram traces; <c>null</c> or a non-positive
    /// value restores automatic binning.</summary>
    public void SetHistogramBins(int? nbinsx)
    {
        var data = _root["data"]?.AsArray();
        if (data is null) return;

        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            if ((trace["type"]?.GetValue<string>() ?? "") != "histogram") continue;

            // Zero and negative counts remove nbinsx, which restores automatic binning.
            if (nbinsx is { } bins && bins > 0)
                trace["nbinsx"] = bins;
            else
                trace.Remove("nbinsx");
        }
    }
}
