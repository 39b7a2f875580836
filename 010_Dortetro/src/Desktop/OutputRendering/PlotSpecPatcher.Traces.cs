using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dortetro.Desktop.OutputRendering;

/// <summary>
/// Applies interactive appearance edits to the renderer's plot spec. Scope:
/// plot title, text annotations, ellipses (confidence regions), per-trace colour/name,
/// pie hole. Takes an in-memory <c>JsonObject</c> so several edits can be applied and
/// the result serialised once by the caller.
/// </summary>
public sealed partial class PlotSpecPatcher
{
    /// <summary>Paints a coloured band spanning the full plot area along one axis.</summary>
    /// <param name="orientation">"vertical" or "horizontal".</param>
    /// <param name="from">Data-space start of the band.</param>
    /// <param name="to">Data-space end of the band.</param>
    /// <param name="fillColor">rgba fill colour string.</param>
    /// <param name="strokeColor">Outline colour string.</param>
    /// <param name="strokeWidth">Outline width in pixels.</param>
    public void AddAxisBand(string orientation, double from, double to, string fillColor, string strokeColor, double strokeWidth)
    {
        // Swapping the ends keeps x0 less than or equal to x1 (or y0 and y1), whatever order the
        // caller passed them in.
        if (from > to)
        {
            (from, to) = (to, from);
        }
        var shapes = EnsureShapes();
        JsonObject shape;
        // Any orientation other than "vertical" gives a horizontal band. The paper reference makes
        // the cross axis span 0 to 1, the whole plot area, whatever the zoom.
        if (orientation == "vertical")
        {
            shape = new JsonObject
            {
                ["type"] = "rect",
                ["yref"] = "paper",
                ["y0"] = 0,
                ["y1"] = 1,
                ["x0"] = from,
                ["x1"] = to,
                ["fillcolor"] = fillColor,
                ["line"] = new JsonObject { ["color"] = strokeColor, ["width"] = strokeWidth },
                ["layer"] = "below",
            };
        }
        else
        {
            shape = new JsonObject
            {
                ["type"] = "rect",
                ["xref"] = "paper",
                ["x0"] = 0,
                ["x1"] = 1,
                ["y0"] = from,
                ["y1"] = to,
                ["fillcolor"] = fillColor,
                ["line"] = new JsonObject { ["color"] = strokeColor, ["width"] = strokeWidth },
                ["layer"] = "below",
            };
        }
        shapes.Add(shape);
    }

    /// <summary>
    /// Adds an ellipse shape over the plot (used for user-placed confidence regions and
    /// correspondence-analysis point clouds). Coordinates are in axis (data) units.
    /// When <paramref name="anagraphId"/> is set, the shape is stored in the spec under
    /// <c>meta.anagraphId</c> so the renderer can highlight this individual's ellipse
    /// when its record is selected.
    /// </summary>
    public void AddEllipse(double cx, double cy, double rx, double ry,
        string fillColor = "rgba(245,133,24,0.18)",
        string strokeColor = "#F58518",
        int? anagraphId = null)
    {
        var shapes = EnsureShapes();
        var shape = new JsonObject
        {
            ["type"] = "circle",
            ["x0"] = cx - rx,
            ["y0"] = cy - ry,
            ["x1"] = cx + rx,
            ["y1"] = cy + ry,
            ["fillcolor"] = fillColor,
            ["line"] = new JsonObject { ["color"] = strokeColor, ["width"] = 1 },
        };
        if (anagraphId is { } id)
        {
            shape["meta"] = new JsonObject { ["anagraphId"] = id };
        }
        shapes.Add(shape);
    }

    /// <summary>
    /// Sets a uniform font family / size / color across title, axis titles, tick labels
    /// and legend. Plotly stores the font under multiple sub-objects, so the renderer
    /// applies one font block at the layout root which Plotly propagates.
    /// </summary>
    public void SetFont(string? family, int? size, string? color = null)
    {
        // Calling with nothing to change leaves the layout without an empty font object.
        if (family is null && size is null && color is null) return;
        var layout = EnsureLayout();
        var font = layout["font"]?.AsObject() ?? new JsonObject();
        layout["font"] = font;
        if (!string.IsNullOrEmpty(family)) font["family"] = family;
        // The size is clamped to the range 8 through 32. Example: 40 is stored as 32.
        if (size is not null) font["size"] = Math.Clamp(size.Value, 8, 32);
        if (!string.IsNullOrEmpty(color)) font["color"] = color;
    }

    /// <summary>Sets paper and plot-area background colours.</summary>
    public void SetBackgroundColors(string? paperBg, string? plotBg)
    {
        var layout = EnsureLayout();
        if (!string.IsNullOrEmpty(paperBg)) layout["paper_bgcolor"] = paperBg;
        if (!string.IsNullOrEmpty(plotBg)) layout["plot_bgcolor"] = plotBg;
    }

    /// <summary>Replaces layout entries (deep merge) with values from a JSON object string.</summary>
    public void MergeLayout(string? layoutJson)
    {
        if (string.IsNullOrWhiteSpace(layoutJson))
        {
            return;
        }
        JsonObject? obj;
        try
        {
            obj = JsonNode.Parse(layoutJson)?.AsObject();
        }
        catch
        {
            return;
        }
        if (obj is null)
        {
            return;
        }
        var target = EnsureLayout();
        // Only top-level keys are replaced, so a nested object supplied here overwrites the
        // existing one as a whole. A JSON null removes that key.
        foreach (var kv in obj)
        {
            if (kv.Value is null)
            {
                target.Remove(kv.Key);
            }
            else
            {
                // The value is cloned because it is still parented to the parsed object and cannot
                // be attached to a second parent.
                target[kv.Key] = kv.Value.DeepClone();
            }
        }
    }

    /// <summary>
    /// Returns each trace's effective category key (name) and colour (hex). Used to build
    /// the per-category colour editor.
    /// </summary>
    public IReadOnlyList<(string Name, string? Color)> EnumerateTraces()
    {
        var result = new List<(string, string?)>();
        var traces = _root["data"]?.AsArray();
        if (traces is null) return result;
        for (var i = 0; i < traces.Count; i++)
        {
            if (traces[i] is JsonObject trace)
            {
                // The fallback name is one-based and refers to the trace's position in data,
                // including entries that are not objects.
                var name = TryGetString(trace["name"]) ?? $"Trace {i + 1}";
                // Only a plain string colour is reported; an array of colours reads as null, and
                // the line colour is used only when the marker gives none.
                var color = TryGetString(trace["marker"]?["color"]) ?? TryGetString(trace["line"]?["color"]);
                result.Add((name, color));
            }
        }
        return result;
    }

    private static string? TryGetString(JsonNode? node)
        => node is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : null) : null;

    /// <summary>Per-trace appearance setters (Plotly trace updates).</summary>
    public void SetTraceName(int index, string name)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || index < 0 || index >= traces.Count) return;
        if (traces[index] is JsonObject trace) trace["name"] = name;
    }

    public void SetTraceLegendVisibility(int index, bool show)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || index < 0 || index >= traces.Count) return;
        if (traces[index] is JsonObject trace) trace["showlegend"] = show;
    }

    public void SetTraceVisible(int index, bool visible)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || index < 0 || index >= traces.Count) return;
        if (traces[index] is JsonObject trace) trace["visible"] = visible;
    }

    /// <summary>
    /// Recolours every trace belonging to the category <paramref name="label"/>: its
    /// marker and line colour get the new hex, and its fill tint (the existing alpha is
    /// kept) is rewritten too. A trace belongs to the category when its legend group or
    /// its name equals the label, or its name starts with the label followed by a space
    /// or a middle dot. Returns the number of traces recoloured.
    /// </summary>
    public int RecolorCategory(string label, string hex)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || string.IsNullOrEmpty(label) || string.IsNullOrEmpty(hex)) return 0;
        var count = 0;
        foreach (var node in traces)
        {
            if (node is not JsonObject trace || !TraceBelongsToCategory(trace, label)) continue;
            var recoloured = false;
            // Only a single colour value is replaced; a per-point colour array or an absent colour
            // is left alone, so arrays of colours are not collapsed into one.
            if (trace["marker"] is JsonObject marker && marker["color"] is JsonValue)
            {
                marker["color"] = hex;
                recoloured = true;
            }
            if (trace["line"] is JsonObject line && line["color"] is JsonValue)
            {
                line["color"] = hex;
                recoloured = true;
            }
            if (trace["fillcolor"] is JsonValue fillNode && fillNode.TryGetValue<string>(out var fill))
            {
                trace["fillcolor"] = ReplaceRgbKeepAlpha(fill, hex);
                recoloured = true;
            }
            // A trace is counted once however many of marker, line and fill changed; a matched
            // trace with no plain colour anywhere is not counted.
            if (recoloured) count++;
        }
        return count;
    }

    /// <summary>
    /// Recolours every trace of the plot with one colour (marker, solid lines and fill
    /// tint, keeping the fill's alpha). Returns the number of traces recoloured.
    /// </summary>
    public int RecolorGroupPlot(string hex)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || string.IsNullOrEmpty(hex)) return 0;
        var count = 0;
        foreach (var node in traces)
        {
            if (node is not JsonObject trace) continue;
            var recoloured = false;
            if (trace["marker"] is JsonObject marker && marker["color"] is JsonValue)
            {
                marker["color"] = hex;
                recoloured = true;
            }
            // Dashed lines are left out here but not in RecolorCategory, so reference or guide
            // lines keep their colour when the whole plot takes one colour.
            if (trace["line"] is JsonObject line
                && line["color"] is JsonValue
                && !IsDashedLine(line))
            {
                // Dashed lines keep their colour
                line["color"] = hex;
                recoloured = true;
            }
            if (trace["fillcolor"] is JsonValue fillNode && fillNode.TryGetValue<string>(out var fill))
            {
                trace["fillcolor"] = ReplaceRgbKeepAlpha(fill, hex);
                recoloured = true;
            }
            if (recoloured) count++;
        }
        return count;
    }

    /// <summary>
    /// Recolour every trace in <paramref name="series"/> based on its
    /// <c>meta.shadeFamily</c>. Used by the scatter legend's per-series colour picker
    /// to move the whole family's marker and line colours together.
    /// </summary>
    /// <param name="series">Series key, for example "Intervention" / "Control".</param>
    /// <param name="shadeFor">Function (index, count) returning the hex for that shade.</param>
    public int RecolorShadeFamily(string series, Func<int, int, string?> shadeFor)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || string.IsNullOrEmpty(series) || shadeFor is null) return 0;
        var count = 0;
        foreach (var node in traces)
        {
            if (node is not JsonObject trace) continue;
            if (trace["meta"] is not JsonObject meta) continue;
            if (meta["shadeFamily"] is not JsonObject family) continue;
            if (family["series"] is not JsonValue seriesNode || !seriesNode.TryGetValue<string>(out var traceSeries)) continue;
            if (!string.Equals(traceSeries, series, StringComparison.Ordinal)) continue;
            // ReadInt returns -1 for an absent or non-integer value, so the checks below skip
            // traces whose shade metadata is incomplete.
            var index = ReadInt(family["index"]);
            var denom = ReadInt(family["count"]);
            // The count must be positive so that shadeFor never receives a zero denominator.
            if (index < 0 || denom <= 0) continue;
            // The callback decides the colour of each shade; returning null or empty leaves that
            // trace unchanged and uncounted.
            var hex = shadeFor(index, denom);
            if (string.IsNullOrEmpty(hex)) continue;
            var recolored = false;
            if (trace["marker"] is JsonObject marker && marker["color"] is JsonValue)
            {
                marker["color"] = hex;
                recolored = true;
            }
            if (trace["line"] is JsonObject line && line["color"] is JsonValue)
            {
                line["color"] = hex;
                recolored = true;
            }
            if (recolored) count++;
        }
        return count;
    }

    private static int ReadInt(JsonNode? node)
        => node is JsonValue v && v.TryGetValue<int>(out var i) ? i : -1;

    /// <summary>
    /// A missing dash value, an empty string or "solid" in any letter case all count as a solid
    /// line.
    /// </summary>
    private static bool IsDashedLine(JsonObject line)
        => line["dash"] is JsonValue dashNode
            && dashNode.TryGetValue<string>(out var dash)
            && !string.IsNullOrEmpty(dash)
            && !string.Equals(dash, "solid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Label matching is ordinal and case-sensitive. Example: label "Control" matches the names
    /// "Control", "Control 2" and "Control·A", but not "Controls" or "control".
    /// </summary>
    private static bool TraceBelongsToCategory(JsonObject trace, string label)
    {
        // A matching legend group wins on its own, so a trace whose name differs from the label is
        // still recoloured when it shares the group.
        if (trace["legendgroup"] is JsonValue groupNode
            && groupNode.TryGetValue<string>(out var group)
            && string.Equals(group, label, StringComparison.Ordinal))
        {
            return true;
        }
        if (trace["name"] is JsonValue nameNode && nameNode.TryGetValue<string>(out var name) && name is not null)
        {
            if (string.Equals(name, label, StringComparison.Ordinal)) return true;
            // The length check makes sure a character follows the prefix before it is read; a name
            // equal to the label has already returned true.
            if (name.Length > label.Length && name.StartsWith(label, StringComparison.Ordinal))
            {
                var next = name[label.Length];
                if (next == ' ' || next == '\u00B7') return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Rewrites an rgba fill with the RGB of <paramref name="hex"/> (a #rrggbb or rgb/rgba
    /// string) while keeping the existing alpha. Returns <paramref name="hex"/> unchanged
    /// when either colour can't be read.
    /// </summary>
    private static string ReplaceRgbKeepAlpha(string existing, string hex)
    {
        var inv = CultureInfo.InvariantCulture;
        double? alpha = null;
        // The alpha group accepts digits and dots only, so "0.25" parses but a percentage alpha
        // fails to match and the whole fill becomes the plain hex.
        var alphaMatch = Regex.Match(existing, @"rgba\s*\(\s*\d+\s*,\s*\d+\s*,\s*\d+\s*,\s*([0-9.]+)\s*\)", RegexOptions.IgnoreCase);
        if (alphaMatch.Success && double.TryParse(alphaMatch.Groups[1].Value, NumberStyles.Float, inv, out var parsedAlpha))
        {
            alpha = parsedAlpha;
        }
        if (alpha is null) return hex;

        int r = 0, g = 0, b = 0;
        // An rgb or rgba input is accepted as the new colour, and only its first three channels
        // are used; an alpha it carries is discarded in favour of the existing one.
        var rgbMatch = Regex.Match(hex, @"rgba?\s*\(\s*(\d+)\s*,\s*(\d+)\s*,\s*(\d+)", RegexOptions.IgnoreCase);
        if (rgbMatch.Success)
        {
            r = int.Parse(rgbMatch.Groups[1].Value, inv);
            g = int.Parse(rgbMatch.Groups[2].Value, inv);
            b = int.Parse(rgbMatch.Groups[3].Value, inv);
        }
        else if (hex.Length != 7 || hex[0] != '#'
            || !int.TryParse(hex.Substring(1, 2), NumberStyles.HexNumber, inv, out r)
            || !int.TryParse(hex.Substring(3, 2), NumberStyles.HexNumber, inv, out g)
            || !int.TryParse(hex.Substring(5, 2), NumberStyles.HexNumber, inv, out b))
        {
            return hex;
        }
        // Invariant culture keeps the decimal point a dot, so the alpha stays valid CSS on
        // comma-decimal systems.
        return $"rgba({r},{g},{b},{alpha.Value.ToString(inv)})";
    }

    /// <summary>Sets the trace's legend rank (legend ordering).</summary>
    public void SetTraceLegendRank(int index, int rank)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || index < 0 || index >= traces.Count) return;
        if (traces[index] is JsonObject trace) trace["legendrank"] = rank;
    }

    /// <summary>
    /// Reorder <c>data[]</c> so traces render in legendrank-ascending order. Traces whose
    /// rank is missing from <paramref name="rankByIndex"/> use their current index as rank
    /// (stable order). Safe to call when <paramref name="rankByIndex"/> is empty or null.
    /// </summary>
    public void ReorderTracesByLegendRank(IReadOnlyDictionary<int, int> rankByIndex)
    {
        if (rankByIndex is null || rankByIndex.Count == 0) return;
        if (_root["data"] is not JsonArray traces || traces.Count <= 1) return;
        var scored = new List<(int Rank, int OriginalIndex)>(traces.Count);
        for (var i = 0; i < traces.Count; i++)
        {
            // Unlisted traces rank by their own index, so they keep their place relative to listed
            // ranks on the same scale. Example: ranks {0:5} over three traces give scores 5,1,2
            // and the order 1,2,0.
            scored.Add(new(rankByIndex.TryGetValue(i, out var r) ? r : i, i));
        }
        // Ties fall back to the original index, which keeps the result deterministic because
        // List.Sort alone is not stable.
        scored.Sort((a, b) => a.Rank != b.Rank
            ? a.Rank.CompareTo(b.Rank)
            : a.OriginalIndex.CompareTo(b.OriginalIndex));

        // Leave the spec untouched when the order doesn't change.
        var changed = false;
        for (var i = 0; i < scored.Count; i++)
        {
            if (scored[i].OriginalIndex != i)
            {
                changed = true;
                break;
            }
        }
        if (!changed) return;

        var reordered = new JsonArray();
        foreach (var pair in scored)
        {
            // Each trace is cloned because a JsonNode can only have one parent, and the originals
            // still belong to the old array.
            var clone = traces[pair.OriginalIndex]?.DeepClone();
            reordered.Add(clone);
        }
        // The whole array is swapped in one step, so any reference held to the old data array no
        // longer reflects the spec.
        _root["data"] = reordered;
    }

    /// <summary>
    /// Pin a categorical axis to an explicit label order. Writes Plotly's
    /// <c>categoryorder: "array"</c> plus <c>categoryarray: [...]</c> on the axis
    /// branch when <paramref name="orderedCategories"/> is non-empty; clears those keys
    /// when it is null or empty. <paramref name="axisKey"/> is one of <c>"xaxis"</c>
    /// (vertical bars) or <c>"yaxis"</c> (horizontal bars).
    /// </summary>
    public void SetCategoricalAxisOrder(string axisKey, IReadOnlyList<string>? orderedCategories)
    {
        var layout = EnsureLayout();
        var axis = layout[axisKey]?.AsObject();
        if (axis is null)
        {
            // Clearing an order on an axis that does not exist returns early, so no empty axis
            // object is created.
            if (orderedCategories is null || orderedCategories.Count == 0)
            {
                return;
            }
            axis = new JsonObject();
            layout[axisKey] = axis;
        }
        if (orderedCategories is null || orderedCategories.Count == 0)
        {
            axis.Remove("categoryorder");
            axis.Remove("categoryarray");
            return;
        }
        axis["categoryorder"] = "array";
        var arr = new JsonArray();
        foreach (var label in orderedCategories)
        {
            arr.Add(label);
        }
        axis["categoryarray"] = arr;
    }

    public void SetTraceColor(int index, string color)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null || index < 0 || index >= traces.Count) return;
        if (traces[index] is not JsonObject trace) return;

        // The marker is created when absent, so every trace ends up with a marker colour even if
        // it had none before.
        var marker = trace["marker"]?.AsObject() ?? [];
        trace["marker"] = marker;
        marker["color"] = color;

        if (trace["line"] is JsonObject line)
        {
            line["color"] = color;
        }

        // Box and violin traces store their tinted fill on top level fillcolor (with
        // 18% alpha); a marker-only update would leave the box at its old colour. Match
        // the alpha each chart type uses at creation so the swatch sits naturally.
        var traceType = trace["type"]?.ToString();
        // Box and violin fills are always rewritten at 0.18 alpha; other types only get a fill
        // when they already had one, at 0.3, so no fill is added where none existed.
        if (traceType is "box" or "violin")
        {
            trace["fillcolor"] = HexToRgba(color, 0.18);
        }
        else if (trace["fillcolor"] != null)
        {
            trace["fillcolor"] = HexToRgba(color, 0.3);
        }
    }

    /// <summary>Removes a single annotation by its index in layout.annotations.</summary>
    public void RemoveAnnotation(int index)
    {
        var annotations = EnsureLayout()["annotations"]?.AsArray();
        if (annotations is null) return;
        if (index < 0 || index >= annotations.Count) return;
        annotations.RemoveAt(index);
    }

    /// <summary>Removes a single shape (box, ellipse, custom) by its index in layout.shapes.</summary>
    public void RemoveShape(int index)
    {
        var shapes = EnsureLayout()["shapes"]?.AsArray();
        if (shapes is null) return;
        if (index < 0 || index >= shapes.Count) return;
        shapes.RemoveAt(index);
    }

    /// <summary>Sets the plot title with optional font / color / weight overrides and alignment.</summary>
    public void SetPlotTitle(PlotTextStyling style)
    {
        var layout = EnsureLayout();
        // When every styling field is empty the title is removed altogether rather than left as an
        // empty object.
        if (string.IsNullOrEmpty(style.Text) && style.FontFamily is null
            && style.FontSize is null && string.IsNullOrEmpty(style.Color)
            && !style.Bold && !style.Italic && string.IsNullOrEmpty(style.Alignment))
        {
            layout.Remove("title");
            return;
        }
        var title = layout["title"]?.AsObject() ?? new JsonObject();
        layout["title"] = title;
        if (!string.IsNullOrEmpty(style.Text)) title["text"] = style.Text;
        MergeFont(title, style);
        if (!string.IsNullOrEmpty(style.Alignment))
        {
            // Plotly title.x is 0..1 → left=0, center=0.5, right=1.
            title["x"] = style.Alignment switch
            {
                "left" => 0.04,
                "right" => 0.96,
                _ => 0.5,
            };
        }
    }

    /// <summary>Sets a per-axis title with font / color styling.</summary>
    public void SetAxisTitleStyled(string axisKey, PlotTextStyling style)
    {
        var layout = EnsureLayout();
        var axis = layout[axisKey]?.AsObject() ?? new JsonObject();
        layout[axisKey] = axis;
        if (string.IsNullOrEmpty(style.Text) && style.FontFamily is null
            && style.FontSize is null && string.IsNullOrEmpty(style.Color) && !style.Bold && !style.Italic)
        {
            axis.Remove("title");
            return;
        }
        var title = axis["title"]?.AsObject() ?? new JsonObject();
        axis["title"] = title;
        if (!string.IsNullOrEmpty(style.Text)) title["text"] = style.Text;
        MergeFont(title, style);
    }

    /// <summary>Sets legend styling: title text/font, background, border.</summary>
    public void SetLegendStyling(PlotTextStyling title, string? bgColor, string? borderColor, int? borderWidth)
    {
        var layout = EnsureLayout();
        var legend = layout["legend"]?.AsObject() ?? new JsonObject();
        layout["legend"] = legend;
        if (!string.IsNullOrEmpty(title.Text))
        {
            var titleObj = legend["title"]?.AsObject() ?? new JsonObject();
            legend["title"] = titleObj;
            titleObj["text"] = title.Text;
            MergeFont(titleObj, title);
        }
        // This sets the legend-wide font, which is separate from the legend title's font set
        // above.
        if (title.FontFamily is not null || title.FontSize is not null || !string.IsNullOrEmpty(title.Color))
        {
            var legendFont = legend["font"]?.AsObject() ?? new JsonObject();
            legend["font"] = legendFont;
            MergeFont(legend, title);
        }
        if (!string.IsNullOrEmpty(bgColor)) legend["bgcolor"] = bgColor;
        if (!string.IsNullOrEmpty(borderColor)) legend["bordercolor"] = borderColor;
        if (borderWidth is not null) legend["borderwidth"] = borderWidth.Value;
    }

    private static void MergeFont(JsonObject parent, PlotTextStyling style)
    {
        if (style.FontFamily is null && style.FontSize is null
            && !style.Bold && !style.Italic && string.IsNullOrEmpty(style.Color))
        {
            return;
        }
        var font = parent["font"]?.AsObject() ?? new JsonObject();
        parent["font"] = font;
        if (!string.IsNullOrEmpty(style.FontFamily)) font["family"] = style.FontFamily;
        if (style.FontSize is not null) font["size"] = style.FontSize.Value;
        if (!string.IsNullOrEmpty(style.Color)) font["color"] = style.Color;
        // Bold and italic are only ever turned on here; a false flag does not remove a weight or
        // style that is already stored.
        if (style.Bold) font["weight"] = "bold";
        if (style.Italic) font["style"] = "italic";
    }

    /// <summary>Sets pie trace hole ratio (0..1 → donut).</summary>
    public void SetPieHole(double hole)
    {
        var traces = _root["data"]?.AsArray();
        if (traces is null) return;
        // The hole is capped at 0.9 so some ring always remains. Example: 1.5 becomes 0.9 and -0.2
        // becomes 0.
        var clamped = Math.Clamp(hole, 0d, 0.9);
        foreach (var node in traces)
        {
            // A non-string type value would make GetValue<string> throw rather than be skipped.
            if (node is JsonObject trace
                && ((trace["type"]?.GetValue<string>() ?? "") == "pie"))
            {
                trace["hole"] = clamped;
            }
        }
    }

    /// <summary>Sets the title's font size, preserving text and other title attributes.</summary>
    public void SetTitleFontSize(int? size)
    {
        // Null, zero and negative sizes are all ignored.
        if (size is not > 0) return;
        var layout = EnsureLayout();

        // Plotly's title supports both string and { text, font } shapes.
        var existing = layout["title"];
        JsonObject titleObj;
        if (existing is JsonObject obj)
        {
            titleObj = obj;
        }
        else if (existing is JsonValue value)
        {
            // A bare string title is turned into the object form with its text kept, so adding a
            // font does not lose the title.
            titleObj = new JsonObject { ["text"] = value.ToString() };
        }
        else
        {
            titleObj = [];
        }
        layout["title"] = titleObj;

        var font = titleObj["font"] as JsonObject ?? new JsonObject();
        titleObj["font"] = font;
        font["size"] = size.Value;
    }
}
