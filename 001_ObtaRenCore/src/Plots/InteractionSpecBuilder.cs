using System.Globalization;
using Dortetro.GraphicPlots.Plotly.Models;

namespace ObtaRen.Core.Plots;

/// <summary>
/// Renders an <see cref="InteractionPlotData"/> into a <see cref="PlotlySpec"/>. It draws one line per
/// traced level over the swept factor. Each line gets a shaded band between the interval's two bounds.
/// The band is made of two traces that share the line's legend group, and it is drawn only when every
/// point of that line carries an interval. The line itself is always drawn.
/// </summary>
public static class InteractionSpecBuilder
{
    /// <summary>Line and band colours, cycled once per level.</summary>
    private static readonly string[] LevelColors =
    [
        "rgb(30,102,192)",
        "rgb(191,31,31)",
        "rgb(26,140,86)",
        "rgb(240,146,42)",
        "rgb(120,70,170)",
        "rgb(80,90,100)",
    ];

    /// <summary>Builds the finished, titled spec.</summary>
    public static PlotlySpec Build(InteractionPlotData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var spec = new PlotlySpec();
        for (var i = 0; i < data.Traces.Count; i++)
        {
            AddLine(spec, data, data.Traces[i], i);
        }

        spec.Layout.ShowLegend = true;
        spec.Layout.Legend = new PlotlyLegend
        {
            Title = new PlotlyTitle { Text = data.TraceName },
            Font = new PlotlyFont { Size = 11 },
        };
        spec.Layout.XAxis = new PlotlyAxis
        {
            Title = new PlotlyTitle { Text = data.XAxis.Name },
            Range = [data.XAxis.Low, data.XAxis.High],
            ZeroLine = false,
        };
        spec.Layout.YAxis = new PlotlyAxis { Title = new PlotlyTitle { Text = data.ResponseName }, ZeroLine = false };
        return spec;
    }

    /// <summary>
    /// Builds the spec and serialises it to JSON, in the form
    /// <see cref="ResponseSurfaceSpecBuilder.AsOutputJson"/> produces.
    /// </summary>
    public static string BuildJson(InteractionPlotData data)
    {
        return ResponseSurfaceSpecBuilder.AsOutputJson(Build(data).ToJson());
    }

    /// <summary>The line colour of a traced level, chosen by its position among the traced levels.</summary>
    internal static string Color(int index) => LevelColors[Math.Max(0, index) % LevelColors.Length];

    private static void AddLine(PlotlySpec spec, InteractionPlotData data, InteractionTrace trace, int index)
    {
        var color = Color(index);
        var x = trace.Points.Select(p => p.X).ToList();
        // Only lines where every point has an interval get a band. A line with no points gets none
        // either.
        if (trace.Points.Count > 0 && trace.Points.All(p => p.HasInterval))
        {
            // The band: the lower bound draws invisibly, the upper one fills down to it.
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "lines",
                X = x,
                Y = trace.Points.Select(p => p.CiLower).ToList(),
                Line = new PlotlyLine { Color = "rgba(0,0,0,0)", Width = 0 },
                HoverInfo = "skip",
                ShowLegend = false,
                LegendGroup = trace.Level.Label,
            });
            // "tonexty" fills down to the trace added just before it. The lower-bound trace must
            // therefore come immediately before this one.
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "lines",
                X = x,
                Y = trace.Points.Select(p => p.CiUpper).ToList(),
                Fill = "tonexty",
                FillColor = Translucent(color),
                Line = new PlotlyLine { Color = "rgba(0,0,0,0)", Width = 0 },
                HoverInfo = "skip",
                ShowLegend = false,
                LegendGroup = trace.Level.Label,
            });
        }

        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            Name = trace.Level.Label,
            X = x,
            Y = trace.Points.Select(p => p.Fit).ToList(),
            Line = new PlotlyLine { Color = color, Width = 2 },
            LegendGroup = trace.Level.Label,
            HoverTemplate =
                $"{data.TraceName} = {trace.Level.Label}<br>{data.XAxis.Name} = %{{x:.4g}}<br>{data.ResponseName} = %{{y:.4g}}<extra></extra>",
            ShowLegend = true,
        });
        // On-slice runs are added first, then the hollow off-slice runs, each as its own marker
        // trace. A trace is skipped when it has no runs.
        AddObservations(spec, data, trace, color, offSlice: false);
        AddObservations(spec, data, trace, color, offSlice: true);
    }

    /// <summary>
    /// Adds the runs measured at a trace's level, each placed at the swept coordinate it was run at.
    /// The runs go into one marker trace per call. Runs on the held slice are filled with the line's
    /// colour, and runs off it are drawn hollow.
    /// </summary>
    private static void AddObservations(
        PlotlySpec spec, InteractionPlotData data, InteractionTrace trace, string color, bool offSlice)
    {
        var observations = trace.Observations.Where(o => o.OffSlice == offSlice).ToList();
        if (observations.Count == 0)
        {
            return;
        }

        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter",
            Mode = "markers",
            Name = trace.Level.Label,
            X = observations.Select(o => o.X).ToList(),
            Y = observations.Select(o => o.Observed).ToList(),
            Marker = new PlotlyMarker
            {
                Color = offSlice ? "rgba(0,0,0,0)" : color,
                Size = 8,
                Line = new PlotlyMarkerLine { Color = color, Width = offSlice ? 1.5 : 1.0 },
            },
            CustomData = observations.Select(o => new List<double> { o.RunNumber - 1, o.RunNumber }).ToList(),
            HoverTemplate = string.Create(CultureInfo.InvariantCulture,
                $"#%{{customdata[1]}}{(offSlice ? " (nicht auf diesem Schnitt)" : string.Empty)}<br>{data.ResponseName} = %{{y:.4g}}<extra></extra>"),
            LegendGroup = trace.Level.Label,
            ShowLegend = false,
        });
    }

    /// <summary>The same colour at 14% opacity, used for the band that sits under its line.</summary>
    private static string Translucent(string rgb)
    {
        // For example "rgb(30,102,192)" becomes "rgba(30,102,192,0.14)". Any other format is
        // returned unchanged, so the band is then opaque.
        return rgb.StartsWith("rgb(", StringComparison.Ordinal)
            ? $"rgba({rgb.AsSpan(4, rgb.Length - 5)},0.14)"
            : rgb;
    }
}
