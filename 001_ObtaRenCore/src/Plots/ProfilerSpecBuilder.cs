using System.Globalization;
using System.Text.Json.Nodes;
using ObtaRen.Core.Analysis;
using Dortetro.GraphicPlots.Plotly.Models;

namespace ObtaRen.Core.Plots;

/// <summary>
/// Builds the JMP-style prediction profiler as a plotly spec.
///
/// The profiler layout is not part of the plotly spec model, so layers beyond the model — the
/// current-value crosshair, the shared response axis, the factor labels and the title — are patched
/// in raw on the serialized document, with the same reasoning as <see cref="ResponseSurfaceSpecBuilder"/>.
/// </summary>
public static class ProfilerSpecBuilder
{
    private const string CurveColor = "rgb(30,102,192)";
    private const string BandColor = "rgba(30,102,192,0.16)";
    private const string MarkerColor = "rgb(198,40,40)";

    private const double PanelGap = 0.28; // horizontal gap between adjacent boxes, in box widths

    /// <summary>
    /// One subplot per factor on a shared response axis. Traces carry their axis names directly
    /// (x, x2, x3, …; y for all), so no custom sub-spec type is needed. The crosshair lines, the
    /// band and the current-value readout live here, not in the app.
    /// </summary>
    public static string Build(IProfilerSource profiler, IReadOnlyList<string> factorNames,
        string responseName, int points = 41)
    {
        ArgumentNullException.ThrowIfNull(profiler);
        var count = profiler.FactorCount;
        // Domain divides by the factor count, so zero factors would give an infinite box width.
        if (count < 1)
        {
            throw new ArgumentException("A profiler needs at least one factor.", nameof(profiler));
        }

        // Compute every trace once: the shared y-axis needs the global response range over all
        // factors, and the panels then reuse the traces as-is.
        var traces = new List<ProfilerTrace>(count);
        // Extremes start at the opposite infinities, so any finite trace value replaces them on
        // the first comparison.
        double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        for (var f = 0; f < count; f++)
        {
            var trace = profiler.Trace(f, points);
            traces.Add(trace);
            if (trace.YMin < yMin)
            {
                yMin = trace.YMin;
            }
            if (trace.YMax > yMax)
            {
                yMax = trace.YMax;
            }
        }

        // If no range is finite or the range is flat, the axis becomes one unit tall starting at
        // the finite minimum, or at 0; for example, a constant response of 5 gives 5 to 6.
        if (!double.IsFinite(yMin) || !double.IsFinite(yMax) || yMax - yMin < 1e-12)
        {
            yMin = double.IsFinite(yMin) ? yMin : 0;
            yMax = yMin + 1;
        }
        // a little head-room so the band is not clipped at the plot edge
        var padding = (yMax - yMin) * 0.05;
        yMin -= padding;
        yMax += padding;

        // ── all traces ───────────────────────────────────────────
        var spec = new PlotlySpec();
        spec.Layout.ShowLegend = false;
        for (var f = 0; f < count; f++)
        {
            AddPanel(spec, traces[f], f, count);
        }

        // ── patch the raw JSON: axis positions, shapes, labels, title ──
        var root = JsonNode.Parse(spec.ToJson())!.AsObject();
        var layout = root["layout"]!.AsObject();

        // one shared response axis for all panels
        var yaxis = new JsonObject
        {
            ["title"] = responseName,
            ["range"] = new JsonArray((JsonNode)yMin, yMax),
            ["anchor"] = "x",
            ["zeroline"] = false,
        };
        layout["yaxis"] = yaxis;

        var shapes = new JsonArray();
        var annotations = new JsonArray();

        for (var f = 0; f < count; f++)
        {
            // Missing or too few names fall back to F1, F2 and so on, counted from one.
            var name = factorNames is not null && f < factorNames.Count ? factorNames[f] : $"F{f + 1}";
            layout[AxisKey(f)] = XAxisObject(traces[f], f, count, name);

            // the current-value crosshair: a vertical and a horizontal line
            shapes.Add(Line(Ref(f), "y", traces[f].CurrentX, traces[f].CurrentX, yMin, yMax));
            // The horizontal line stays inside this factor's own x range at the current predicted
            // value.
            shapes.Add(Line(Ref(f), "y", traces[f].XMin, traces[f].XMax, traces[f].CurrentY, traces[f].CurrentY));

            // The readout sits centred under its own box in paper coordinates below the plot; the
            // bottom margin of 46 leaves room for it.
            annotations.Add(new JsonObject
            {
                ["text"] = string.Create(CultureInfo.InvariantCulture, $"{name} = {traces[f].CurrentLabel}"),
                ["xref"] = $"{Ref(f)} domain",
                ["yref"] = "paper",
                ["x"] = 0.5,
                ["y"] = -0.16,
                ["xanchor"] = "center",
                ["yanchor"] = "top",
                ["showarrow"] = false,
                ["font"] = new JsonObject { ["size"] = 11 },
            });
        }

        layout["shapes"] = shapes;
        layout["annotations"] = annotations;
        layout["margin"] = new JsonObject { ["l"] = 58, ["r"] = 10, ["t"] = 28, ["b"] = 46 };
        layout["title"] = new JsonObject { ["text"] = string.Create(CultureInfo.InvariantCulture, $"{responseName}: {profiler.CurrentHeadline}"), ["x"] = 0.0, ["xanchor"] = "left",
                                           ["font"] = new JsonObject { ["size"] = 13 } };
        layout["hovermode"] = "x";

        // This assumes the serialized spec always contains a config object; without one the
        // null-forgiving access throws.
        root["config"]!.AsObject()["readOnly"] = true;
        // panning the box would only desynchronise the crosshair
        layout["dragmode"] = false;

        return root.ToJsonString();
    }

    // axis references: x, x2, x3 … in trace data, xaxis / xaxis2 … in the layout keys
    internal static string Ref(int index) => index == 0 ? "x" : $"x{index + 1}";
    internal static string AxisKey(int index) => index == 0 ? "xaxis" : $"xaxis{index + 1}";

    // equal boxes side by side, with a gap measured as a fraction of the box width.
    internal static (double Left, double Right) Domain(int index, int count)
    {
        // With three factors each slot is 1/3 wide and the gap is 0.28/3, so box 0 covers about
        // 0.047 to 0.287.
        var width = 1.0 / count;
        // A single panel gets no gap and fills the full width.
        var gap = count > 1 ? PanelGap * width : 0;
        var left = index * width + gap / 2;
        var right = (index + 1) * width - gap / 2;
        // Clamping keeps the domain within 0 to 1, which plotly requires.
        return (Math.Clamp(left, 0, 1), Math.Clamp(right, 0, 1));
    }

    private static void AddPanel(PlotlySpec spec, ProfilerTrace trace, int index, int count)
    {
        var xref = Ref(index);
        var xs = trace.X.ToList();

        // the band, behind the prediction
        if (trace.HasInterval)
        {
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter", Mode = "lines",
                X = xs, Y = trace.YLower.ToList(),
                Line = new PlotlyLine { Color = "rgba(0,0,0,0)", Width = 0 },
                HoverInfo = "skip", ShowLegend = false, XAxis = xref, YAxis = "y",
            });
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter", Mode = "lines",
                X = xs, Y = trace.YUpper.ToList(),
                Fill = "tonexty", FillColor = BandColor,
                Line = new PlotlyLine { Color = "rgba(0,0,0,0)", Width = 0 },
                HoverInfo = "skip", ShowLegend = false, XAxis = xref, YAxis = "y",
            });
        }

        // the prediction — carries the factor index, so a click maps back without any guesswork
        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter", Mode = trace.IsDiscrete ? "markers" : "lines",
            X = xs, Y = trace.Y.ToList(),
            Line = new PlotlyLine { Color = CurveColor, Width = 2 },
            Marker = new PlotlyMarker { Color = CurveColor, Size = 7 },
            CustomData = trace.X.Select(_ => new List<double> { index }).ToList(),
            HoverTemplate = "%{x:.4g} → %{y:.4g}<extra></extra>",
            ShowLegend = false, XAxis = xref, YAxis = "y",
        });

        // the current-value marker, on top
        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter", Mode = "markers",
            X = new List<double> { trace.CurrentX },
            Y = new List<double> { trace.CurrentY },
            Marker = new PlotlyMarker { Color = MarkerColor, Size = 9, Line = new PlotlyMarkerLine { Color = "white", Width = 1.5 } },
            CustomData = new List<List<double>> { new List<double> { index } },
            HoverInfo = "skip",
            ShowLegend = false, XAxis = xref, YAxis = "y",
        });
    }

    private static JsonObject XAxisObject(ProfilerTrace trace, int index, int count, string name)
    {
        var (left, right) = Domain(index, count);
        var axis = new JsonObject
        {
            ["domain"] = new JsonArray((JsonNode)left, right),
            ["anchor"] = "y",
            ["range"] = new JsonArray((JsonNode)trace.XMin, trace.XMax),
            ["zeroline"] = false,
            ["tickfont"] = new JsonObject { ["size"] = 10 },
        };
        // categorical axes: one tick per level, otherwise plotly places its own ticks between levels.
        if (trace.IsDiscrete && trace.XTicks.Count > 0)
        {
            axis["tickmode"] = "array";
            // Item1 supplies the tick positions and Item2 their texts, so both come from the same
            // list and stay paired.
            axis["tickvals"] = new JsonArray(trace.XTicks.Select(t => (JsonNode)t.Item1).ToArray());
            axis["ticktext"] = new JsonArray(trace.XTicks.Select(t => (JsonNode)t.Item2).ToArray());
        }
        return axis;
    }

    // a dashed line shape in the data coordinates of the given axes
    private static JsonObject Line(string xRef, string yRef, double x0, double x1, double y0, double y1) =>
        new()
        {
            ["type"] = "line", ["xref"] = xRef, ["yref"] = yRef,
            ["x0"] = x0, ["x1"] = x1, ["y0"] = y0, ["y1"] = y1,
            ["line"] = new JsonObject { ["color"] = MarkerColor, ["width"] = 1, ["dash"] = "dash" },
            ["layer"] = "above",
        };
}
