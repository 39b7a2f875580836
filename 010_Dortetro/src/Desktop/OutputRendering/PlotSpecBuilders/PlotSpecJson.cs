using System.Globalization;
using System.Text;
using Dortetro.Output.Blocks;
using Dortetro.Output.Values;

namespace Dortetro.Desktop.OutputRendering.PlotSpecBuilders;

/// <summary>
/// Static helpers that write Plotly spec JSON by hand and look up tables, groups and scope values
/// in nested output blocks.
/// </summary>
public static class PlotSpecJson
{
    /// <summary>Color resolver for the i-th series. When not set, the built-in palette is used.</summary>
    private static ColorSchemes.Resolution.IColorResolver? _resolver;

    /// <summary>Sets the shared color resolver used for plot color lookups.</summary>
    public static void Initialize(ColorSchemes.Resolution.IColorResolver resolver) => _resolver = resolver;

    /// <summary>Resolved color for i-th series. Falls back to the built-in palette when no resolver is set or it yields none.</summary>
    public static string Color(int i) => _resolver?.SeriesColor(i)
        ?? Palette[((i % Palette.Length) + Palette.Length) % Palette.Length];

    /// <summary>
    /// All number text goes through the invariant culture so decimals stay '.' whatever the user's
    /// locale, as JSON requires.
    /// </summary>
    public static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Default series palette.</summary>
    public static readonly string[] Palette =
    {
        "#4C78A8", "#F58518", "#54A24B", "#E45756", "#72B7B2",
        "#EECA3B", "#B279A2", "#FF9DA6", "#9D755D", "#BAB0AC",
    };

    /// <summary>Lower-cases a plot title and collapses every run of non-letter/non-digit characters into a single <c>_</c>, trimming leading/trailing underscores. Returns <c>""</c> for null/empty input.</summary>
    public static string Slug(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            // Every other character, including a leading one, is skipped or turns into a single
            // '_', so "Mean: Age (yrs)" gives "mean_age_yrs".
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        // Trim removes a trailing underscore left by trailing punctuation; input with no letters
        // or digits gives "".
        return sb.ToString().Trim('_');
    }

    /// <summary>Extracts the slugified analysis-scope suffix from <c>block.OutlineTitle</c> — text after the first <c>:</c>, trimmed, then slugged. Returns <c>""</c> when no colon is present or nothing follows it.</summary>
    public static string ExtractScopeSlug(OutputBlock block)
    {
        var title = block.OutlineTitle ?? string.Empty;
        var i = title.IndexOf(':');
        // A colon as the last character counts as no scope, so "Summary:" gives "".
        if (i < 0 || i + 1 >= title.Length) return "";
        return Slug(title[(i + 1)..].Trim());
    }

    /// <summary>Parses <c>block.AnalysisScope</c> ("<c>;</c>"-delimited "<c>Key=Value</c>" pairs) and returns the value keyed by <c>YName</c>, or <c>null</c> when not found, scope null/empty, or block null.</summary>
    public static string? ScopeYName(OutputBlock? block)
    {
        var scope = block?.AnalysisScope;
        if (string.IsNullOrEmpty(scope)) return null;
        foreach (var pair in scope.Split(';'))
        {
            var eq = pair.IndexOf('=');
            // A pair with no '=' or with an empty key (eq == 0) is skipped rather than matched.
            if (eq <= 0) continue;
            var key = pair.AsSpan(0, eq).Trim();
            // The key match is exact and case-sensitive after trimming; the first matching pair
            // wins, so any duplicate key later is ignored.
            if (key.SequenceEqual("YName"))
                return pair[(eq + 1)..].Trim();
        }
        return null;
    }

    /// <summary>Parses <c>block.AnalysisScope</c> ("<c>;</c>"-delimited "<c>Key=Value</c>" pairs) and returns the value keyed by <c>XName</c>, or <c>null</c> when not found, scope null/empty, or block null. Mirrors <c>ScopeYName</c>.</summary>
    public static string? ScopeXName(OutputBlock? block) => ScopeValue(block, "XName");

    /// <summary>Returns the value for the given scope key in <c>block.AnalysisScope</c> ("<c>;</c>"-delimited "<c>Key=Value</c>" pairs), or <c>null</c> when scope is null/empty, key is null/empty, block is null, or the key is not found.</summary>
    public static string? ScopeValue(OutputBlock? block, string key)
    {
        var scope = block?.AnalysisScope;
        if (string.IsNullOrEmpty(scope) || string.IsNullOrEmpty(key)) return null;
        foreach (var pair in scope.Split(';'))
        {
            var eq = pair.IndexOf('=');
            // Same parsing as ScopeYName: a missing or empty key is skipped, the first exact match
            // wins, and the value is trimmed but may be "".
            if (eq <= 0) continue;
            var k = pair.AsSpan(0, eq).Trim();
            if (k.SequenceEqual(key.AsSpan()))
                return pair[(eq + 1)..].Trim();
        }
        return null;
    }

    /// <summary>Resolves the displayed label for an axis using per-plot <c>UserSettings[userKey]</c>, returning <c>null</c> when plot is not a <c>PlotBlock</c>, key is absent, or the value is whitespace.</summary>
    public static string? AxisName(OutputBlock? plot, string userKey) =>
        plot is PlotBlock pb && pb.UserSettings.TryGetValue(userKey, out var name) && !string.IsNullOrWhiteSpace(name) ? name : null;

    /// <summary>Returns <c>fallback</c> when <c>plot?.OutlineTitle</c> is null or empty, otherwise <c>plot.OutlineTitle</c>.</summary>
    public static string PlotTitleOrDefault(OutputBlock? plot, string fallback) =>
        string.IsNullOrEmpty(plot?.OutlineTitle) ? fallback : plot!.OutlineTitle!;

    /// <summary>
    /// Gives six significant digits, so 1234567 becomes "1.23457E+06"; NaN and infinities become
    /// JSON null because JSON has no literal for them.
    /// </summary>
    public static string F(double v) =>
        double.IsFinite(v) ? v.ToString("G6", Inv) : "null";

    /// <summary>Regression-scatter plot area + legend layout, driven by the <c>CompactPlotLegend</c> user preference (bottom horizontal legend, small font, bigger bottom margin). Compact layout is used when the preference cannot be read.</summary>
    public static void AppendRegressionScatterMarginAndLegend(System.Text.StringBuilder sb)
    {
        var compact = false;
        // Any failure reading preferences falls back to the compact layout rather than breaking
        // spec generation.
        try { compact = new Dortetro.Preferences.PreferencesService().Current.CompactPlotLegend; }
        catch { compact = true; }
        if (compact)
        {
            // The larger bottom margin (78 instead of 50) leaves room for the horizontal legend
            // placed below the plot at y = -0.22.
            sb.Append("\"margin\":{\"t\":40,\"b\":78,\"l\":60,\"r\":20},");
            sb.Append("\"legend\":{\"orientation\":\"h\",\"y\":-0.22,\"x\":0.5,\"xanchor\":\"center\",\"yanchor\":\"top\",\"font\":{\"size\":10}},");
        }
        else
            sb.Append("\"margin\":{\"t\":40,\"b\":50,\"l\":60,\"r\":20},");
    }

    /// <summary>Quotes a plain string as a JSON string literal, escaping only <c>"</c>, <c>\</c>, and control characters <c>&lt; 0x20</c>.</summary>
    public static string Q(string s)
    {
        var sb = new StringBuilder(s.Length + 2);
        sb.Append('"');
        foreach (var c in s)
        {
            // Other characters, non-ASCII included, are written unescaped, which JSON allows.
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("X4", CultureInfo.InvariantCulture));
            else sb.Append(c);
        }
        sb.Append('"');
        return sb.ToString();
    }

    public static void AppendStringArray(StringBuilder sb, IReadOnlyList<string> items)
    {
        sb.Append('[');
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Q(items[i]));
        }
        sb.Append(']');
    }

    /// <summary>Column-split X-axis labels: <c>"A|B"</c> splits on the first <c>|</c> into an outer/inner pair for the Plotly multicategory axis; labels without a split get an empty outer level. Falls back to a flat string array when no label has a segment separator.</summary>
    /// <returns>true when the multicategory (array-of-arrays) layout was emitted.</returns>
    public static bool AppendXArrayMaybeMulticategory(StringBuilder sb, IReadOnlyList<string> labels)
    {
        bool hasSegment = false;
        foreach (var l in labels)
            if (l is not null && l.IndexOf('|') is var bar && bar > 0 && bar < l.Length - 1) { hasSegment = true; break; }
        // When no label splits, a plain flat array is written and the caller gets false to keep a
        // normal category axis.
        if (!hasSegment) { AppendStringArray(sb, labels); return false; }

        var outer = new List<string>(labels.Count);
        var inner = new List<string>(labels.Count);
        foreach (var l in labels)
        {
            var bar = (l ?? "").IndexOf('|');
            // Splits at the first '|' only, so "A|B|C" gives outer "A" and inner "B|C".
            if (bar > 0 && bar < l!.Length - 1) { outer.Add(l[..bar]); inner.Add(l[(bar + 1)..]); }
            else { outer.Add(string.Empty); inner.Add(l ?? string.Empty); }
        }
        // Plotly's multicategory x is a two-element array: the outer level array first, then the
        // inner one, each as long as labels.
        sb.Append('[');
        AppendStringArray(sb, outer);
        sb.Append(',');
        AppendStringArray(sb, inner);
        sb.Append(']');
        return true;
    }

    public static void AppendNumberArray(StringBuilder sb, IReadOnlyList<double> items)
    {
        sb.Append('[');
        for (int i = 0; i < items.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(F(items[i]));
        }
        sb.Append(']');
    }

    /// <summary>Analysis plots open in brush mode: Plotly's native <c>select</c> drag mode.</summary>
    public static void AppendBrushDragMode(StringBuilder sb)
        => sb.Append("\"dragmode\":").Append(Q("select")).Append(',');

    /// <summary>Config block for an analysis plot spec: responsive, no Plotly logo, and the
    /// modebar buttons listed in <c>BrushSelectionHelper.BrushArmedRemoveButtons</c> removed.</summary>
    public static void AppendBrushConfig(StringBuilder sb)
    {
        sb.Append("\"config\":{\"responsive\":true,\"displaylogo\":false,\"modeBarButtonsToRemove\":[");
        // The removal list is shared with BrushSelectionHelper so the buttons it hides while the
        // brush is armed stay in step with this JSON.
        var remove = Dortetro.GraphicPlots.Plotly.Models.BrushSelectionHelper.BrushArmedRemoveButtons;
        for (int i = 0; i < remove.Length; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(Q(remove[i]));
        }
        sb.Append("]}");
    }

    /// <summary>Emits <c>,"customdata":[…]</c> with original-row indices for trace-level click→row lookup. Emits nothing for a null or empty list.</summary>
    public static void AppendCustomDataForRows(StringBuilder sb, IReadOnlyList<int> rowIndices)
    {
        if (rowIndices is null || rowIndices.Count == 0) return;
        sb.Append(",\"customdata\":[");
        for (int i = 0; i < rowIndices.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(rowIndices[i].ToString(Inv));
        }
        sb.Append(']');
    }

    /// <summary>Linear search for the first <see cref="TableBlock"/> with the requested semantic role, searching through nested <see cref="GroupBlock.Children"/>.</summary>
    public static TableBlock? FindTableByRole(IEnumerable<OutputBlock> blocks, TableRole role)
    {
        foreach (var b in blocks)
        {
            if (b is TableBlock t && t.SemanticRole == role) return t;
            if (b is GroupBlock child)
            {
                // Depth-first in document order: a match inside an earlier group wins over a later
                // top-level match.
                var found = FindTableByRole(child.Children, role);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>Linear search for the <see cref="TableBlock"/> whose <c>BlockId</c> matches <paramref name="blockId"/> (case-insensitive), descending through nested <see cref="GroupBlock.Children"/>.</summary>
    public static TableBlock? FindTableByBlockId(IEnumerable<OutputBlock> blocks, string blockId)
    {
        foreach (var b in blocks)
        {
            if (b is TableBlock t && string.Equals(t.BlockId, blockId, StringComparison.OrdinalIgnoreCase)) return t;
            if (b is GroupBlock child)
            {
                var found = FindTableByBlockId(child.Children, blockId);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>Scope-aware variant of <see cref="FindTableByBlockId(IEnumerable{OutputBlock}, string)"/>. Pass 1 requires BlockId match AND equal <c>AnalysisScope</c> as <paramref name="scopedFrom"/> (when scoped); pass 2 falls back to first BlockId match if no scoped match found.</summary>
    public static TableBlock? FindTableByBlockIdScoped(IEnumerable<OutputBlock> blocks, string blockId, OutputBlock? scopedFrom)
    {
        // Scope comparison is ordinal and case-sensitive, unlike the case-insensitive BlockId
        // match.
        var scope = scopedFrom?.AnalysisScope;
        if (!string.IsNullOrEmpty(scope))
        {
            foreach (var b in WalkAllBlocks(blocks))
            {
                if (b is TableBlock t
                    && string.Equals(t.BlockId, blockId, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(t.AnalysisScope, scope, StringComparison.Ordinal))
                    return t;
            }
        }
        // Reached when there is no scope or no table in the same scope; it returns the first
        // BlockId match from any scope.
        return FindTableByBlockId(blocks, blockId);
    }

    /// <summary>Scope-aware variant of <see cref="FindTableByRole(IEnumerable{OutputBlock}, TableRole)"/>. Pass 1 requires Role match AND equal <c>AnalysisScope</c> as <paramref name="scopedFrom"/> (when scoped); pass 2 falls back to first Role match if no scoped match found.</summary>
    public static TableBlock? FindTableByRoleScoped(IEnumerable<OutputBlock> blocks, TableRole role, OutputBlock? scopedFrom)
    {
        var scope = scopedFrom?.AnalysisScope;
        if (!string.IsNullOrEmpty(scope))
        {
            foreach (var b in WalkAllBlocks(blocks))
            {
                if (b is TableBlock t
                    && t.SemanticRole == role
                    && string.Equals(t.AnalysisScope, scope, StringComparison.Ordinal))
                    return t;
            }
        }
        // Without a table of the same scope this falls back to the first table with the role
        // anywhere, possibly from another scope.
        return FindTableByRole(blocks, role);
    }

    /// <summary>Lazy depth-first walk over every nested <see cref="OutputBlock"/>, descending through <see cref="GroupBlock.Children"/>. Used by the scope-aware finders to avoid duplicating the group-descent traversal.</summary>
    private static IEnumerable<OutputBlock> WalkAllBlocks(IEnumerable<OutputBlock> blocks)
    {
        foreach (var b in blocks)
        {
            yield return b;
            if (b is GroupBlock g)
            {
                foreach (var inner in WalkAllBlocks(g.Children))
                    yield return inner;
            }
        }
    }

    /// <summary>Linear search for the <see cref="GroupBlock"/> whose <c>Title</c> matches <paramref name="title"/> (case-insensitive), descending through nested <see cref="GroupBlock.Children"/>.</summary>
    public static GroupBlock? FindGroupByTitle(IEnumerable<OutputBlock> blocks, string title)
    {
        foreach (var b in blocks)
        {
            if (b is GroupBlock g && string.Equals(g.Title, title, StringComparison.OrdinalIgnoreCase)) return g;
            // Keeps searching inside a group whose title did not match, so nested groups are
            // reached.
            if (b is GroupBlock child)
            {
                var found = FindGroupByTitle(child.Children, title);
                if (found is not null) return found;
            }
        }
        return null;
    }

    /// <summary>Index of the column whose <c>Tag</c> matches <paramref name="tag"/> (case-insensitive), or <c>-1</c> if absent.</summary>
    public static int ColumnIndex(TableBlock table, string tag)
    {
        for (int i = 0; i < table.Columns.Count; i++)
            if (string.Equals(table.Columns[i].Tag, tag, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }


    /// <summary>Converts an <see cref="OutputValue"/> to double via <c>TryGetDouble</c>, returning <c>double.NaN</c> on failure.</summary>
    public static double AsDouble(OutputValue v) => v.TryGetDouble(out var d) ? d : double.NaN;

    /// <summary>Converts any <see cref="OutputValue"/> to its string form, returning <c>string.Empty</c> when no text is available.</summary>
    public static string AsString(OutputValue v) => v.Kind == OutputValueKind.String ? (v.String ?? string.Empty) : v.ToString() ?? string.Empty;

    /// <summary>Walks <see cref="KeyValueBlock"/> entries within <paramref name="group"/> and returns the first matching case-insensitive key's value as a <c>double</c>, or <c>double.NaN</c> if missing.</summary>
    public static double KvValue(GroupBlock group, string key)
    {
        foreach (var child in group.Children)
        {
            if (child is KeyValueBlock kv)
                foreach (var p in kv.Pairs)
                    if (string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) return AsDouble(p.Value);
        }
        return double.NaN;
    }

}
