/*
 * Edits a plot specification held as a JSON tree in _root, whose "data" array holds traces and
 * whose "layout" object holds axes, titles and metadata. SetBarHeightType is the main path: it
 * records the chosen statistic in layout.meta, rewrites bar values from each trace's meta.errStats
 * arrays, then refits the polar radial range or clears the y-axis range and retitles the y axis,
 * and finally swaps the leading measure word in the plot title.
 * AppendHeatmapDensityFromFirstNumericTrace adds a histogram2d density overlay built from the
 * first trace with usable numeric x and y values. EnsureLayout and TryExtractNumericArray are
 * helpers shared by these paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Dortetro.Desktop.OutputRendering;

public sealed partial class PlotSpecPatcher
{
    /// <summary>Trace types whose legend entries are per-data-point categories rather than per-series.</summary>
    private static readonly HashSet<string> _perItemLegendTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "pie", "funnelarea", "sunburst", "treemap", "icicle", "sankey"
    };

    /// <summary>
    /// Named colour lists as hex strings; the palettes differ in length (10, 8, 9 and 7 colours).
    /// </summary>
    public static readonly Dictionary<string, string[]> Palettes = new()
    {
        ["Tableau 10"] = new[]
        {
            "#4C78A8", "#F58518", "#54A24B", "#E45756", "#72B7B2",
            "#EECA3B", "#B279A2", "#FF9DA6", "#9D755D", "#BAB0AC"
        },
        ["Set 2"] = new[]
        {
            "#66C2A5", "#FC8D62", "#8DA0CB", "#E78AC3", "#A6D854",
            "#FFD92F", "#E5C494", "#B3B3B3"
        },
        ["Viridis"] = new[]
        {
            "#440154", "#482777", "#3F4A8A", "#31678E", "#26838F",
            "#1F9D8A", "#6CCE5A", "#B6DE2B", "#FEE825"
        },
        ["Greys"] = new[]
        {
            "#F0F0F0", "#D9D9D9", "#BDBDBD", "#969696", "#737373", "#525252", "#252525"
        },
    };

    public sealed record AdditionalObject(string Category, int Index, string Summary, string? AxisKey = null);

    /// <summary>
    /// Appends a <c>histogram2d</c> trace computed from the first numeric
    /// trace's x/y. Best effort: missing/empty data is a no-op.
    /// </summary>
    public void AppendHeatmapDensityFromFirstNumericTrace(int xBins = 0, int yBins = 0,
                                                          double opacity = 0.35)
    {
        // With no "data" array the call does nothing.
        var data = _root["data"]?.AsArray();
        if (data == null) return;
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            // The extracted arrays only act as a gate: a trace passes when every non-null x and y
            // element is numeric and each axis has at least one value; xs and ys are rebuilt below
            // from aligned pairs.
            if (!TryExtractNumericArray(trace, "x", out var xs)) continue;
            if (!TryExtractNumericArray(trace, "y", out var ys)) continue;
            // Keep only indices where both x and y are present so each point stays paired.
            var xArr = trace["x"]!.AsArray();
            var yArr = trace["y"]!.AsArray();
            // Pairs by index up to the shorter length, so for x=[1,null,3] and y=[4,5,null,7] only
            // index 0 survives, giving one pair and the trace is skipped.
            var pairs = Enumerable.Range(0, Math.Min(xArr.Count, yArr.Count))
                .Where(i => xArr[i] != null && yArr[i] != null)
                .Select(i => (X: xArr[i]!.GetValue<double>(), Y: yArr[i]!.GetValue<double>()))
                .ToArray();
            xs = pairs.Select(p => p.X).ToArray();
            ys = pairs.Select(p => p.Y).ToArray();
            // Fewer than two paired points cannot form a density, so the next trace is tried.
            if (xs.Length < 2) continue;
            var heat = new JsonObject
            {
                ["type"] = "histogram2d",
                ["x"] = new JsonArray(xs.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
                ["y"] = new JsonArray(ys.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
                ["opacity"] = opacity,
                ["colorscale"] = "Hot",
                ["showscale"] = false,
                ["hoverinfo"] = "skip",
                ["showlegend"] = false,
            };
            // Zero or negative bin counts leave nbinsx and nbinsy unset, so the plotting library
            // chooses the binning.
            if (xBins > 0) heat["nbinsx"] = xBins;
            if (yBins > 0) heat["nbinsy"] = yBins;
            // Returning right after the add means only the first qualifying trace gets an overlay,
            // and the loop never walks the array it just changed.
            data.Add(heat);
            return;
        }
    }

    /// <summary>
    /// Null elements are skipped, but any non-null element that is not a numeric JSON value fails
    /// the whole array, and an array with no numbers also fails; for example [null,2.5] yields
    /// [2.5] while [1,"a"] yields false.
    /// </summary>
    private static bool TryExtractNumericArray(JsonObject trace, string key, out double[] values)
    {
        values = Array.Empty<double>();
        if (trace[key] is not JsonArray arr) return false;
        var list = new List<double>(arr.Count);
        foreach (var n in arr)
        {
            if (n == null) continue;
            try
            {
                if (n is JsonValue jv && jv.TryGetValue<double>(out var d)) { list.Add(d); continue; }
            }
            catch { }
            return false;
        }
        if (list.Count == 0) return false;
        values = list.ToArray();
        return true;
    }

    /// <summary>
    /// The requested type is stored in layout.meta.barHeightType before anything else, so "mean" or
    /// an unknown type is still recorded even though bar heights are then left as they are; a null
    /// or empty type removes the entry.
    /// </summary>
    public void SetBarHeightType(string type)
    {
        var layout = EnsureLayout();
        var meta = layout["meta"]?.AsObject();
        if (meta == null) { meta = new JsonObject(); layout["meta"] = meta; }

        if (string.IsNullOrEmpty(type)) meta.Remove("barHeightType");
        else meta["barHeightType"] = type;

        // Matching is case-insensitive, so "SD" and "stddev" both map to "sd"; "__iqr" is not an
        // errStats key but a marker for computing q3 minus q1 per bar.
        var statKey = (type ?? string.Empty).ToLowerInvariant() switch
        {
            "median"           => "median",
            "stddev" or "sd"   => "sd",
            "iqr"              => "__iqr",
            "min"              => "min",
            "max"              => "max",
            "q1"               => "q1",
            "q3"               => "q3",
            _                  => null,   // "mean" or unknown → leave bar heights unchanged
        };
        if (statKey == null) return;

        var data = _root["data"]?.AsArray();
        if (data == null) return;

        var any = false;
        var anyPolar = false;
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            // Only traces carrying a meta.errStats object with a "mean" array are rewritten, and
            // the mean array's length sets how many bar values are produced.
            if (trace["meta"]?["errStats"] is not JsonObject errStats) continue;
            if (errStats["mean"] is not JsonArray meanArr) continue;
            int n = meanArr.Count;
            double[] newBar = new double[n];
            for (int i = 0; i < n; i++)
                newBar[i] = statKey == "__iqr"
                    ? Num(errStats["q3"], i) - Num(errStats["q1"], i)
                    : Num(errStats[statKey], i);

            // barpolar traces keep their heights in "r"; every other rewritten trace gets new "y"
            // values.
            bool isPolar = string.Equals(trace["type"]?.GetValue<string>(), "barpolar", StringComparison.Ordinal);
            if (isPolar) { trace["r"] = ToArr(newBar); anyPolar = true; }
            else         { trace["y"] = ToArr(newBar); }
            any = true;
        }
        // If no trace had errStats, axes and titles are left untouched.
        if (!any) return;

        var measureWord = statKey switch
        {
            "median" => Preferences.Loc.T("Plot.Measure.Median"),
            "sd"     => Preferences.Loc.T("Plot.Measure.Stddev"),
            "__iqr"  => Preferences.Loc.T("Plot.Measure.IQR"),
            "min"    => Preferences.Loc.T("Plot.Measure.Min"),
            "max"    => Preferences.Loc.T("Plot.Measure.Max"),
            "q1"     => Preferences.Loc.T("Plot.Measure.Q1"),
            "q3"     => Preferences.Loc.T("Plot.Measure.Q3"),
            _        => Preferences.Loc.T("Plot.Measure.Mean"),
        };
        // When any rewritten trace is polar, only the radial range is refitted and the y axis is
        // not retitled, even if cartesian traces were rewritten too.
        if (anyPolar)
        {
            // Polar axis titles stay as-is; re-fit the radial range to the
            // new bar values.
            FitPolarRadialRange(layout);
        }
        else
        {
            // Drop the fixed range so the axis fits the new values.
            layout["yaxis"]?.AsObject()?.Remove("range");
            UpdateYAxisMeasure(layout, measureWord);
        }
        // The plot title is updated for polar and cartesian charts alike.
        UpdatePlotTitleMeasure(layout, measureWord);
    }

    /// <summary>
    /// Finds the lowest and highest finite radius across barpolar traces and traces marked
    /// meta.polarErrorWhisker, then pads both ends by 8% of the span: lo=2 and hi=12 give pad 0.8
    /// and range [1.2, 12.8].
    /// </summary>
    private void FitPolarRadialRange(JsonObject layout)
    {
        var data = _root["data"]?.AsArray();
        if (data == null) return;

        // Scan the bar radii and the whisker overlay radii so the radial axis
        // covers both.
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (var node in data)
        {
            if (node is not JsonObject trace) continue;
            bool isBar     = string.Equals(trace["type"]?.GetValue<string>(), "barpolar", StringComparison.Ordinal);
            bool isWhisker = trace["meta"]?["polarErrorWhisker"] != null;
            if (!isBar && !isWhisker) continue;

            if (trace["r"] is not JsonArray rArr) continue;
            foreach (var n in rArr)
            {
                if (n is not JsonValue jv) continue;
                if (!jv.TryGetValue<double>(out var v) || !double.IsFinite(v)) continue;
                if (v < lo) lo = v;
                if (v > hi) hi = v;
            }
        }
        // No finite radius was found, so the existing radial range is kept.
        if (!double.IsFinite(lo) || !double.IsFinite(hi)) return;

        var span = hi - lo;
        // A zero span falls back to 8% of |hi|, so all radii 5 give [4.6, 5.4]; all radii 0 fall
        // back to a pad of 1, giving [-1, 1].
        var pad  = span > 0 ? span * 0.08 : (Math.Abs(hi) > 0 ? Math.Abs(hi) * 0.08 : 1.0);
        var newLo = lo - pad;
        var newHi = hi + pad;

        var polar = layout["polar"]?.AsObject();
        if (polar == null) { polar = new JsonObject(); layout["polar"] = polar; }

        var radial = polar["radialaxis"]?.AsObject();
        if (radial == null) { radial = new JsonObject(); polar["radialaxis"] = radial; }
        radial["range"] = new JsonArray(newLo, newHi);
    }

    /// <summary>
    /// Rebuilds the y-axis title as the new measure word, keeping the measured variable from the
    /// old title when one can be found; with no yaxis object nothing changes.
    /// </summary>
    private static void UpdateYAxisMeasure(JsonObject layout, string measureWord)
    {
        var yaxis = layout["yaxis"]?.AsObject();
        if (yaxis == null) return;

        // The axis title may be either a `{"text": "..."}` object or a bare string.
        string? currentTitle = null;
        if (yaxis["title"] is JsonObject titleObj)
        {
            currentTitle = titleObj["text"] is JsonValue tv && tv.TryGetValue<string>(out var s) ? s : null;
        }
        else if (yaxis["title"] is JsonValue plainTitle)
        {
            currentTitle = plainTitle.TryGetValue<string>(out var s) ? s : null;
        }

        // For an old title "Mean of weight" the variable is "weight", so the new title joins the
        // measure word and weight with the text Preferences.Loc.T gives for Plot.Measure.Of; with
        // no recognised separator the title becomes the measure word alone.
        var measured = ExtractMeasuredVariable(currentTitle);
        var newTitle = string.IsNullOrEmpty(measured)
            ? measureWord
            : $"{measureWord} {Preferences.Loc.T("Plot.Measure.Of")} {measured}";

        // An object title keeps its other properties and only its text changes; a bare string
        // title is replaced by an object.
        if (yaxis["title"] is JsonObject existingTitleObj)
            existingTitleObj["text"] = newTitle;
        else
            yaxis["title"] = new JsonObject { ["text"] = newTitle };
    }

    /// <summary>
    /// Pulls the measured variable out of an existing stat-backend axis label,
    /// accepting either "&lt;word&gt; of &lt;var&gt;" (English) or
    /// "&lt;word&gt; von &lt;var&gt;" (German). Returns null when the title
    /// doesn't contain a recognised separator.
    /// </summary>
    private static string? ExtractMeasuredVariable(string? title)
    {
        // Separators are tried in order, " of " first, and the first occurrence is used, so "Mean
        // of height of plants" yields "height of plants"; a separator with nothing after it yields
        // null.
        if (string.IsNullOrEmpty(title)) return null;
        foreach (var sep in new[] { " of ", " von " })
        {
            var idx = title.IndexOf(sep, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;
            var rest = title[(idx + sep.Length)..].Trim();
            return rest.Length > 0 ? rest : null;
        }
        return null;
    }

    /// <summary>
    /// Replaces a known measure word at the start of the plot title and keeps the rest, so "Mean by
    /// group" becomes "Median by group" when the new word is "Median"; titles that start with no
    /// known word are left as they are.
    /// </summary>
    private static void UpdatePlotTitleMeasure(JsonObject layout, string newWord)
    {
        var titleNode = layout["title"];
        string? currentTitle = titleNode is JsonObject titleObj
            ? (titleObj["text"] is JsonValue tv && tv.TryGetValue<string>(out var ts) ? ts : null)
            : titleNode is JsonValue plainTitle && plainTitle.TryGetValue<string>(out var ps) ? ps : null;

        if (string.IsNullOrEmpty(currentTitle)) return;

        // The list is sorted longest first, so a known word that starts with a shorter known word
        // is matched whole rather than partially replaced; matching is case-sensitive.
        foreach (var known in KnownLeadingMeasureWords())
        {
            if (!currentTitle.StartsWith(known, StringComparison.Ordinal)) continue;
            var replaced = newWord + currentTitle[known.Length..];
            if (titleNode is JsonObject tObj) tObj["text"] = replaced;
            else                              layout["title"] = new JsonObject { ["text"] = replaced };
            return;
        }
    }

    /// <summary>
    /// Candidates are the localized measure words plus fixed English and German aggregate words,
    /// with blank and duplicate entries dropped.
    /// </summary>
    private static List<string> KnownLeadingMeasureWords()
    {
        var candidates = new List<string>
        {
            Preferences.Loc.T("Plot.Measure.Mean"),
            Preferences.Loc.T("Plot.Measure.Median"),
            Preferences.Loc.T("Plot.Measure.Stddev"),
            Preferences.Loc.T("Plot.Measure.IQR"),
            Preferences.Loc.T("Plot.Measure.Min"),
            Preferences.Loc.T("Plot.Measure.Max"),
            Preferences.Loc.T("Plot.Measure.Q1"),
            Preferences.Loc.T("Plot.Measure.Q3"),
            // Aggregate-flavour words in German and English.
            "Mittelwert", "Summe", "Anzahl", "Mean", "Sum", "Count",
        };

        var ordered = new HashSet<string>(StringComparer.Ordinal);
        var unique = new List<string>(candidates.Count);
        foreach (var w in candidates)
        {
            if (string.IsNullOrWhiteSpace(w)) continue;
            if (ordered.Add(w)) unique.Add(w);
        }
        // Sorts by descending length so prefix matching in UpdatePlotTitleMeasure prefers the
        // longest word; words of equal length have no guaranteed order.
        unique.Sort((a, b) => b.Length.CompareTo(a.Length));
        return unique;
    }

    /// <summary>
    /// Creates and attaches an empty layout object when none exists, so callers can always write
    /// into the returned object.
    /// </summary>
    private JsonObject EnsureLayout()
    {
        var layout = _root["layout"]?.AsObject();
        if (layout is null)
        {
            layout = new JsonObject();
            _root["layout"] = layout;
        }
        return layout;
    }

    /// <summary>
    /// Wraps the text in double quotes and prefixes each inner double quote with a backslash, so He
    /// said "hi" becomes "He said \"hi\"".
    /// </summary>
    private static string JsonString(string s)
        // Always use double quotes; escape any double quotes inside the content.
        => '"' + s.Replace("\"", "\\\"") + '"';

    /// <summary>
    /// Linear regression result for one group.
    /// </summary>
    public sealed record LinearFitResult(
        double   Slope,
        double   Intercept,
        double   R2,
        double[] CurveX,
        double[] CurveY,
        double[] CiLower,
        double[] CiUpper,
        string?  GroupName  = null,
        string?  GroupColor = null);
}
