namespace ObtaRen.Core.Plots;

using ObtaRen.Core.Analysis;
using global::Dortetro.GraphicPlots.Plotly.Models;
using System.Globalization;

/// <summary>
/// Plotly spec of a mixture trace plot: one curve per component, plotting the deviation
/// from the reference composition against the response, plus a reference marker where
/// the curves meet at zero deviation.
///
/// <para>The per-point component setting travels as <c>customdata</c>, so the hover shows
/// it next to the deviation and the response.</para>
/// </summary>
public static class MixtureTraceSpecBuilder
{
    // One line colour per component, cycling for component counts beyond the palette.
    // Fixed literals keep the output deterministic across runs.
    private static readonly string[] Palette =
    [
        "rgb(30,102,192)",     // blue
        "rgb(214,96,42)",      // orange
        "rgb(52,150,88)",      // green
        "rgb(148,88,180)",     // violet
        "rgb(196,164,40)",     // ochre
        "rgb(60,168,190)",     // teal
        "rgb(190,72,120)",     // pink
        "rgb(120,124,132)",    // grey
    ];

    // Colour of the reference marker at zero deviation. It is drawn as a marker only,
    // on its own trace, so no line trace joins across it.
    private const string ReferenceColor = "rgb(150,160,172)";

    /// <summary>
    /// JSON of the Plotly spec for <paramref name="plot"/>, wrapped as output JSON.
    /// <paramref name="responseName"/> and <paramref name="deviationLabel"/> reach the
    /// axis titles and the hover.
    /// </summary>
    /// <param name="plot">The trace curves to render.</param>
    /// <param name="responseName">Response name for the axis title and hover.</param>
    /// <param name="deviationLabel">Deviation label for the abscissa.</param>
    public static string BuildJson(MixtureTracePlot plot, string responseName,
                                   string deviationLabel)
    {
        ArgumentNullException.ThrowIfNull(plot);

        var spec = new PlotlySpec();
        // Curve order fixes the colour: curve ci takes palette entry ci modulo the palette length,
        // so with eight colours the ninth curve reuses the first.
        for (int ci = 0; ci < plot.Curves.Count; ci++)
        {
            var curve = plot.Curves[ci];
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "lines",
                Name = curve.ComponentName,
                X = curve.Deviation.ToList(),
                Y = curve.Response.ToList(),
                Line = new PlotlyLine
                {
                    Color = Palette[ci % Palette.Length],
                    Width = 2.5,
                },
                CustomData = curve.Setting
                    .Select(s => new List<double> { s })
                    .ToList(),
                HoverTemplate = curve.ComponentName
                              + " = %{customdata[0]:.4g}"
                              + "<br>" + deviationLabel + " = %{x:+.4g}"
                              + "<br>" + responseName + " = %{y:.4g}"
                              + "<extra></extra>",
            });
        }

        // The reference marker takes the response of the first sample at zero deviation,
        // read off the data. Without such a sample no marker is emitted.
        double reference = plot.Curves
            .SelectMany(c => c.Deviation.Select((d, j) => (d, y: c.Response[j])))
            .Where(p => Math.Abs(p.d) < 1e-9)
            .Select(p => p.y)
            .DefaultIfEmpty(double.NaN)
            .First();
        // NaN, the default when no sample lies within 1e-9 of zero deviation, fails this test, so
        // the reference trace is only added when such a sample exists.
        if (double.IsFinite(reference))
        {
            // Added after all curves, so the marker draws on top of them and never takes a palette
            // colour.
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "markers",
                Name = string.Empty,
                ShowLegend = false,
                X = new List<double> { 0.0 },
                Y = new List<double> { reference },
                Marker = new PlotlyMarker
                {
                    Color = ReferenceColor,
                    Size = 10,
                    Line = new PlotlyMarkerLine { Color = "white", Width = 2 },
                },
                HoverTemplate = responseName + " = %{y:.4g}<extra></extra>",
            });
        }

        // The legend names each component.
        spec.Layout.ShowLegend = true;
        // The zero line on the abscissa marks the reference composition, where every curve passes
        // through zero deviation.
        spec.Layout.XAxis = new PlotlyAxis
        {
            Title = new PlotlyTitle { Text = deviationLabel },
            ZeroLine = true,
        };
        // The response has no natural zero here, so a zero line would only clutter the plot.
        spec.Layout.YAxis = new PlotlyAxis
        {
            Title = new PlotlyTitle { Text = responseName },
            ZeroLine = false,
        };

        // Wrapped by the same helper as the response surface spec, so both plot kinds share one
        // output format.
        return ResponseSurfaceSpecBuilder.AsOutputJson(spec.ToJson());
    }

    /// <summary>
    /// The effect range of every curve as given by the effect spans of the plot -
    /// <c>(Component, Range, DisplayText)</c>, with the range formatted for display.
    /// </summary>
    /// <param name="plot">Curves whose effect ranges to list.</param>
    public static IReadOnlyList<(string Component, double Range, string DisplayText)>
        RankingRows(MixtureTracePlot plot)
    {
        ArgumentNullException.ThrowIfNull(plot);
        // Rows come out in the order EffectSpans returns them; the text keeps up to four decimals
        // in invariant culture, so 0.12345 shows as "0.1235" whatever the locale.
        return MixtureTraceBuilder.EffectSpans(plot)
            .Select(s => (s.Component, s.Span, s.Span.ToString("0.####", CultureInfo.InvariantCulture)))
            .ToList();
    }
}
