using System.Text.Json.Nodes;

namespace Dortetro.Desktop.OutputRendering;

/// <summary>
/// Mutates a Plotly figure JSON graph: captions, brackets, annotations,
/// violin/box options, point overlays, extra overlay traces and linear
/// fit lines. Overlays are appended as extra traces and never modify the
/// existing series.
/// </summary>
public sealed partial class PlotSpecPatcher
{
    /// <summary>Bar error bars drawn as a polar polyline — Plotly has no
    /// error bars on polar traces. For each bar with a non-zero error a
    /// radial segment from r − down to r + up is drawn at the bar's angle,
    /// where r is the bar's data value (or its outer edge `tops` when the
    /// value is missing). Returns null when there is nothing to draw.</summary>
    private static JsonObject BuildPolarWhiskerOverlay(JsonObject barTrace,
        double[] tops, double[] up, double[] down, double thickness, string color) {
        if (barTrace["theta"] is not JsonArray thetaArr) return null;
        // tops and theta may differ in length, so only the shorter common prefix is drawn; up and
        // down must hold at least that many entries, or indexing throws.
        int n = Math.Min(tops.Length, thetaArr.Count);
        if (n == 0) return null;

        // Despite its name, this holds the bar's radial data values; when a value is missing or
        // non-numeric, the bar edge from tops is used instead.
        JsonArray thetaVal = barTrace["r"] as JsonArray;

        var r = new JsonArray();
        var t = new JsonArray();
        bool any = false;
        for (int i = 0; i < n; i++) {
            // A bar is skipped only when both offsets are zero or negative, so a one-sided error
            // still draws a segment that collapses on that side.
            if (up[i] <= 0 && down[i] <= 0) continue;
            // Center of the error bar on the RADIAL axis = data value
            // (barTrace.r[i]); falls back to the bar outer edge (tops) when r
            // is missing.
            double rC = (thetaVal != null && i < thetaVal.Count
                            && thetaVal[i] is JsonValue rv && rv.TryGetValue<double>(out var rx))
                ? rx : tops[i];
            // segment from rC - down[i] to rC + up[i] at the bar's angle;
            // a null point separates consecutive segments
            var capA = thetaArr[i]?.DeepClone();
            // The null before every segment except the first breaks the polyline, so Plotly does
            // not draw a connecting line across bars.
            if (any) { r.Add(null); t.Add(null); }
            r.Add(rC - down[i]); t.Add(capA);
            r.Add(rC + up[i]); t.Add(thetaArr[i]?.DeepClone());
            any = true;
        }
        if (!any) return null;

        var line = new JsonObject { ["width"] = thickness };
        if (!string.IsNullOrEmpty(color)) line["color"] = color;
        return new JsonObject {
            ["type"] = "scatterpolar",
            ["mode"] = "lines",
            ["r"] = r,
            ["theta"] = t,
            ["showlegend"] = false,
            ["hoverinfo"] = "skip",
            ["line"] = line,
            ["meta"] = new JsonObject {
                ["polarErrorWhisker"] = true
            }
        };
    }

    /// <summary>Upper and lower error offsets relative to the bar top for
    /// the chosen anchor statistic (median CI, SD CI or mean ±CI95).</summary>
    private static (double plus, double minus) CiOffsets(JsonObject es, int i,
                                                         string anchor, double top) {
        switch (anchor) {
            case "median":
                // Median and SD bounds are absolute values, so they become offsets from the bar
                // top; if top lies outside [lo, hi], an offset comes out negative. A missing bound
                // counts as 0.
                return (Num(es["medianCiHi"], i) - top, top - Num(es["medianCiLo"], i));
            case "sd":
                return (Num(es["sdCiHi"], i) - top, top - Num(es["sdCiLo"], i));
            case "mean":
                // ci95 is already a half-width, so the offset is used as is on both sides. An
                // unknown anchor gives (0, 0), and no error is drawn.
                return (Num(es["ci95"], i), Num(es["ci95"], i));
            default:
                return (0, 0);
        }
    }

    private static double Num(JsonNode arr, int i) {
        // A missing array, an out-of-range index, null or a non-numeric entry all read as 0, so
        // absent statistics act like zero error.
        return arr is JsonArray a && i < a.Count && a[i] is JsonValue v && v.TryGetValue<double>(out var d) ? d : 0;
    }

    private static JsonArray ToArr(double[] xs) {
        var a = new JsonArray();
        foreach (var x in xs) a.Add(x);
        return a;
    }

    /// <summary>
    /// Classic error bars with caps. `capWidth` = cap width in px. Writes
    /// either a symmetric array or separate plus/minus arrays under `key`.
    /// </summary>
    private static void WriteErrorAxis(JsonObject trace, string key,
                                       double[] up, double[] down, bool symmetric,
                                       double thickness, string color,
                                       double capWidth) {
        var ea = new JsonObject {
            ["type"] = "data",
            ["visible"] = true,
            ["thickness"] = thickness,
            ["width"] = capWidth,
        };
        if (symmetric) {
            ea["symmetric"] = true;
            // In symmetric mode only up is written, and Plotly mirrors it; down is ignored.
            ea["array"] = ToArr(up);
        } else {
            ea["symmetric"] = false;
            ea["array"] = ToArr(up);
            ea["arrayminus"] = ToArr(down);
        }
        if (!string.IsNullOrEmpty(color)) ea["color"] = color;
        trace[key] = ea;
    }

    // ==============================================================
    //  CAPTIONS
    // ==============================================================

    /// <summary>
    /// Text under the plot, left/center/right. Plotly auto-margin does NOT
    /// account for an annotation shifted with yshift, so we (a) estimate the
    /// x-axis zone height (longest category label × font × |sin(angle)| +
    /// axis title) and (b) force the bottom margin to not fall below it.
    /// </summary>
    public void AddCaptionBelow(string text, string position = "center") {
        // Null or empty text adds nothing and leaves the margin untouched.
        if (string.IsNullOrEmpty(text)) return;
        var layout = _root["layout"]?.AsObject();
        if (layout == null) { layout = new JsonObject(); _root["layout"] = layout; }
        // x-axis label zone height (angle/title compensated) +36 px space
        double zoneH = EstimateXLabelZoneHeight(layout);
        var (x, anchorX) = (position ?? "center").ToLowerInvariant() switch {
            "left" => (0d, "left"),
            "right" => (1d, "right"),
            _ => (0.5d, "center"),
        };
        var anns = layout["annotations"]?.AsArray();
        if (anns == null) { anns = new JsonArray(); layout["annotations"] = anns; }
        anns.Add(new JsonObject {
            ["text"] = text,
            ["xref"] = "paper",
            ["yref"] = "paper",
            ["x"] = x,
            ["y"] = 0,
            ["xanchor"] = anchorX,
            ["yanchor"] = "top",
            ["yshift"] = -(zoneH + 10),
            ["showarrow"] = false,
            ["font"] = new JsonObject { ["size"] = 11, ["color"] = "#555555" }
        });

        var margin = layout["margin"]?.AsObject();
        if (margin == null) { margin = new JsonObject(); layout["margin"] = margin; }
        double needB = zoneH + 36;
        double curB = (margin["b"] as JsonValue) is { } mv && mv.TryGetValue<double>(out var cur) ? cur : 0;
        // The margin is only ever raised, never lowered, so a larger margin set by the caller is
        // kept. Repeated captions all reuse the same zoneH, so they overlap instead of stacking.
        if (curB < needB) margin["b"] = needB;
    }

    /// <summary> Reserved zone for x-labels+title: longest string over
    /// category arrays (traces[0].x) × font × |sin| of the tick angle,
    /// compensated when the angle is bent. </summary>
    private double EstimateXLabelZoneHeight(JsonObject layout) {
        int maxLen = 0;
        var data = _root["data"]?.AsArray();
        if (data != null && data.Count > 0
            && data[0] is JsonObject first
            && first["x"] is JsonArray xs) {
            foreach (var n in xs) {
                // Label length is measured from the first trace's x values only. Numbers count by
                // their text form, and a null counts as 0.
                int len = (n?.ToString() ?? string.Empty).Length;
                if (len > maxLen) maxLen = len;
            }
        }
        double angle = 0;
        var xaxis = layout["xaxis"]?.AsObject();
        if (xaxis?["tickangle"] is JsonValue tv && tv.TryGetValue<double>(out var ang)) angle = ang;
        var title = xaxis?["title"];
        bool hasTitle = !string.IsNullOrWhiteSpace((title as JsonObject)?["text"]?.ToString()
                                                    ?? title?.ToString());
        // 6.5 px is taken as the average character width, so a 20-character label gives w = 130.
        double w = maxLen * 6.5;
        // For angles within ±1°, labels are treated as horizontal with a fixed 16 px. For example,
        // at -45° with w = 130 the zone is 130·0.707+12 ≈ 104 px.
        double zone = Math.Abs(angle) > 1
            ? w * Math.Abs(Math.Sin(angle * Math.PI / 180)) + 12
            : 16;
        if (hasTitle) zone += 18;
        // The zone is clamped to [18, 200] px, so very long rotated labels cannot push the margin
        // past 200 + 36.
        return Math.Min(Math.Max(zone, 18), 200);
    }

    /// <summary> Significance bracket: bracket path between two categories
    /// with a label above it (yanchor=bottom).</summary>
    public void AddSignificanceBracket(string xFrom, string xTo, double y,
                                       string label, string color = "#303030") {
        var layout = EnsureLayout();
        var shapes = layout["shapes"]?.AsArray();
        if (shapes == null) { shapes = new JsonArray(); layout["shapes"] = shapes; }
        // Leg height is in y-axis data units, not pixels, so it looks different depending on the
        // axis scale.
        const double ly = 0.03; // height of the bracket's legs
        shapes.Add(new JsonObject {
            ["type"] = "path",
            ["path"] = $"M {JsonString(xFrom)} {(y - ly).ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                       $"L {JsonString(xFrom)} {y.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                       $"L {JsonString(xTo)} {y.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                       $"L {JsonString(xTo)} {(y - ly).ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            ["xref"] = "x", ["yref"] = "y",
            ["line"] = new JsonObject {
                ["color"] = color,
                ["width"] = 1.2
            }
        });
        var anns = layout["annotations"]?.AsArray();
        if (anns == null) { anns = new JsonArray(); layout["annotations"] = anns; }
        anns.Add(new JsonObject {
            ["x"] = BracketMidpoint(xFrom, xTo) is double mid ? JsonValue.Create(mid) : JsonValue.Create(xFrom),
            ["y"] = y, ["xref"] = "x", ["yref"] = "y",
            ["text"] = label,
            ["showarrow"] = false,
            ["yanchor"] = "bottom",
            ["xanchor"] = "center",
            ["ax"] = 0, ["ay"] = 0,
            ["font"] = new JsonObject { ["size"] = 12, ["color"] = color }
        });
    }

    /// <summary>Axis position halfway between two x values: numeric values are averaged unless
    /// the x axis is a category axis; categories use their index in the axis' categoryarray,
    /// then in order of first appearance. Null when not found.</summary>
    private double? BracketMidpoint(string a, string b) {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var xaxis = _root["layout"]?["xaxis"] as JsonObject;
        if ((xaxis?["type"] as JsonValue)?.ToString() != "category"
            && double.TryParse(a, System.Globalization.NumberStyles.Float, inv, out var na)
            && double.TryParse(b, System.Globalization.NumberStyles.Float, inv, out var nb))
            return (na + nb) / 2;
        var sources = new List<JsonArray>();
        if (xaxis?["categoryarray"] is JsonArray order) sources.Add(order);
        if (_root["data"] is JsonArray data)
            foreach (var tr in data)
                if (tr is JsonObject o && o["x"] is JsonArray xs) sources.Add(xs);
        var cats = new List<string>();
        foreach (var src in sources)
            foreach (var v in src) {
                var s = v?.ToString();
                if (s != null && !cats.Contains(s)) cats.Add(s);
            }
        int ia = cats.IndexOf(a), ib = cats.IndexOf(b);
        return ia >= 0 && ib >= 0 ? (ia + ib) / 2.0 : null;
    }

    // ==============================================================
    //  VIOLIN / BOX
    // ==============================================================

    public void ConvertBoxToViolin(bool includeBoxInside, bool showMeanLine) {
        var data = _root["data"]?.AsArray();
        if (data == null) return;
        foreach (var n in data) {
            if (n is not JsonObject t) continue;
            // The cast reads a missing type as null, so such a trace is skipped. Traces whose type
            // is set to something other than a string would make the cast throw.
            if ((string)t["type"] != "box") continue;
            t["type"] = "violin";
            if (includeBoxInside) t["box"] = new JsonObject { ["visible"] = true };
            else t.Remove("box");
            if (showMeanLine) t["meanline"] = new JsonObject { ["visible"] = true };
            else t.Remove("meanline");
            // the box-only mean setting does not apply to violins
            t.Remove("boxmean");
        }
    }

    /// <summary> Raw points overlaid over the shape: jitter + size. Colors come
    /// from the trace layer; only position and size here.</summary>
    public void EnablePointsOverlay(double jitter = 0.3, int pointSize = 4) {
        var data = _root["data"]?.AsArray();
        if (data == null) return;
        foreach (var n in data) {
            if (n is not JsonObject t) continue;
            var type = (string)t["type"];
            if (type != "box" && type != "violin") continue;
            // Box and violin name the "show all points" option differently, so it is written per
            // type.
            if (type == "box") t["boxpoints"] = "all";
            else t["points"] = "all";
            t["jitter"] = jitter;
            // pointpos 0 centers the jittered points on the shape rather than to one side.
            t["pointpos"] = 0;
            var marker = t["marker"]?.AsObject();
            if (marker == null) { marker = new JsonObject(); t["marker"] = marker; }
            // Only size is overwritten; an existing marker color or opacity is kept.
            marker["size"] = pointSize;
        }
    }

    // ==============================================================
    //  OVERLAY TRACES
    // ==============================================================

    /// <summary>
    /// Appends overlay traces (fit line, CI band, scores, loadings) after the
    /// existing series. Fragment format: JSON object per trace (no wrapper);
    /// invalid or non-object fragments are skipped.
    /// </summary>
    public void AddOverlayTraces(IEnumerable<string> traceJsonFragments) {
        if (traceJsonFragments == null) return;
        var data = _root["data"]?.AsArray();
        if (data == null) { data = new JsonArray(); _root["data"] = data; }
        foreach (var frag in traceJsonFragments) {
            if (string.IsNullOrWhiteSpace(frag)) continue;
            JsonNode node;
            // A parse failure is swallowed, so one bad fragment never stops the rest from being
            // added.
            try { node = JsonNode.Parse(frag); } catch { continue; }
            // The clone is stored, not the parsed node itself, and only objects get in; arrays and
            // scalars are dropped.
            if (node is JsonObject) data.Add(node.DeepClone());
        }
    }

    /// <summary>Free anchored text, paper coords (significance labels,
    /// PCA loading names).</summary>
    public void AddPaperAnnotation(string text, double xPaper, double yPaper,
                                   string color = "#222") {
        var anns = EnsureAnnotations();
        anns.Add(new JsonObject {
            ["xref"] = "paper", ["yref"] = "paper",
            ["x"] = xPaper, ["y"] = yPaper,
            ["xanchor"] = "left", ["yanchor"] = "top",
            ["showarrow"] = false,
            ["text"] = text,
            ["bgcolor"] = "rgba(255,255,255,0.85)",
            ["bordercolor"] = "#888", ["borderwidth"] = 1, ["borderpad"] = 4,
            ["font"] = new JsonObject { ["size"] = 11, ["color"] = color }
        });
    }

    /// <summary>OLS line per numeric trace. Works on all plot types — only
    /// traces with numeric x and y and at least two points are eligible.</summary>
    public IReadOnlyList<LinearFitResult> AppendLinearFitPerNumericTrace(
        string defaultColor = "#C64141", bool withConfidenceBand = false,
        string fitLabel = "Fit") {
        var data = _root["data"]?.AsArray();
        if (data == null) return Array.Empty<LinearFitResult>();

        // collect eligible source traces first (traces list is mutated later)
        var sources = new List<(double[] xs, double[] ys, string name, string color)>();
        foreach (var n in data) {
            if (n is not JsonObject t) continue;
            if (!TryExtractNumericArray(t, "x", out var xs)) continue;
            if (!TryExtractNumericArray(t, "y", out var ys)) continue;
            // Only x needs two points here; ComputeLinearFit still uses the shorter of x and y, so
            // a y array that is too short makes it return null.
            if (xs.Length < 2) continue;
            var c = TryGetString(t["marker"]?["color"]) ?? TryGetString(t["line"]?["color"]);
            sources.Add((xs, ys, TryGetString(t["name"]), c));
        }
        if (sources.Count == 0) return Array.Empty<LinearFitResult>();
        // Labels get the series name only when more than one trace is fitted, so a single fit
        // keeps the plain legend label.
        bool multi = sources.Count > 1;

        var results = new List<LinearFitResult>(sources.Count);
        foreach (var (xs, ys, name, srcColor) in sources) {
            var fit = ComputeLinearFit(xs, ys);
            // A degenerate fit, such as constant x, is skipped silently, so the result list can be
            // shorter than the number of sources.
            if (fit == null) continue;

            string color = srcColor ?? defaultColor;
            string label = multi && !string.IsNullOrEmpty(name)
                ? fitLabel + " · " + name : fitLabel;
            fit = fit with { GroupName = name, GroupColor = color };
            AppendLinearFitTraces(data, fit, color, label, withConfidenceBand);
            results.Add(fit);
        }
        return results;
    }

    private static LinearFitResult? ComputeLinearFit(double[] xs, double[] ys) {
        int n = Math.Min(xs.Length, ys.Length);
        if (n < 2) return null;
        double sx = 0, sy = 0;
        for (int i = 0; i < n; i++) { sx += xs[i]; sy += ys[i]; }
        double mx = sx / n, my = sy / n;
        double sxx = 0, sxy = 0, syy = 0;
        for (int i = 0; i < n; i++) {
            double dx = xs[i] - mx, dy = ys[i] - my;
            sxx += dx * dx; sxy += dx * dy; syy += dy * dy;
        }
        // Sums run over the first n points only. Constant x gives sxx = 0, and the slope would
        // divide by zero.
        if (sxx <= 0) return null; // vertical / constant x has no unique line

        double slope = sxy / sxx;
        double intercept = my - slope * mx;

        // the curve spans the observed x range (min(xs) to max(xs))
        double x0 = xs.Min(), x1 = xs.Max();
        int steps = 80;
        var curveX = new double[steps];
        var curveY = new double[steps];
        for (int i = 0; i < steps; i++) {
            // 80 points are evenly spaced over the range; for x0 = 0 and x1 = 79, the step is 1.
            curveX[i] = x0 + (x1 - x0) * i / (steps - 1);
            curveY[i] = intercept + slope * curveX[i];
        }

        double ssRes = 0;
        for (int i = 0; i < n; i++) {
            double yh = intercept + slope * xs[i];
            ssRes += (ys[i] - yh) * (ys[i] - yh);
        }
        // With constant y, R² is reported as 0 instead of dividing by zero.
        double r2 = syy > 0 ? 1 - ssRes / syy : 0;

        double[] ciLo = null, ciHi = null;
        // The residual SD needs n-2 degrees of freedom, so with exactly two points no band is
        // computed.
        if (n > 2) {
            double sd = Math.Sqrt(ssRes / (n - 2));
            ciLo = new double[steps];
            ciHi = new double[steps];
            for (int i = 0; i < steps; i++) {
                double dx = curveX[i] - mx;
                // This is the standard error of the fitted mean at x. 1.96 is the normal 95%
                // quantile, not a t quantile, so the band is too narrow for small n. For example,
                // with n = 10 at x = mx, half = sd/√10.
                double half = sd * Math.Sqrt(1.0 / n + dx * dx / sxx);
                ciLo[i] = curveY[i] - 1.96 * half;
                ciHi[i] = curveY[i] + 1.96 * half;
            }
        }
        return new LinearFitResult(slope, intercept, r2, curveX, curveY, ciLo, ciHi, null, null);
    }

    private static void AppendLinearFitTraces(JsonArray data, LinearFitResult fit,
                                              string color, string name, bool withCi) {
        // If a band was requested but n = 2, only the line is drawn.
        if (withCi && fit.CiLower != null && fit.CiUpper != null) {
            // upper bound first (fill target), then lower bound filled to it
            // with tonexty
            data.Add(new JsonObject {
                ["type"] = "scatter", ["mode"] = "lines",
                ["x"] = ToJsonArray(fit.CurveX), ["y"] = ToJsonArray(fit.CiUpper),
                ["line"] = new JsonObject {
                    ["width"] = 0, ["color"] = color
                },
                ["showlegend"] = false, ["hoverinfo"] = "skip"
            });
            // tonexty fills toward the trace added just before it. The upper bound must come
            // directly before this one, or the fill would reach another series.
            data.Add(new JsonObject {
                ["type"] = "scatter", ["mode"] = "lines",
                ["x"] = ToJsonArray(fit.CurveX), ["y"] = ToJsonArray(fit.CiLower),
                ["line"] = new JsonObject { ["width"] = 0, ["color"] = color },
                ["fill"] = "tonexty", ["fillcolor"] = HexToRgba(color, 0.18),
                ["showlegend"] = false, ["hoverinfo"] = "skip"
            });
        }
        // The line is added last so that it draws on top of its band.
        data.Add(new JsonObject {
            ["type"] = "scatter", ["mode"] = "lines",
            ["name"] = name, // legend entry and hover label
            ["x"] = ToJsonArray(fit.CurveX), ["y"] = ToJsonArray(fit.CurveY),
            ["line"] = new JsonObject {
                ["color"] = color, ["width"] = 2.5
            }
        });
    }

    private static string HexToRgba(string color, double alpha) {
        // Named colors, rgb() strings and malformed hex values are returned unchanged. In that
        // case the band fill has no alpha and is opaque.
        if (string.IsNullOrEmpty(color) || color[0] != '#') return color;
        string hex = color.Substring(1);
        if (hex.Length == 3)
            hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
        if (hex.Length != 6) return color;
        if (int.TryParse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber,
                         System.Globalization.CultureInfo.InvariantCulture, out var r) &&
            int.TryParse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber,
                         System.Globalization.CultureInfo.InvariantCulture, out var g) &&
            int.TryParse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber,
                         System.Globalization.CultureInfo.InvariantCulture, out var b)) {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "rgba({0},{1},{2},{3})", r, g, b, alpha);
        }
        return color;
    }

    private static JsonArray ToJsonArray(IEnumerable<double> xs)
        => new(xs.Select(v => JsonValue.Create(v)).ToArray());
}
