/*
 * Builds a Plotly scatter chart with one marker trace per numeric series from the data source,
 * plus optional regression curves, equation annotations and a 95% confidence band. Assemble does
 * the shared work: it reads the series, gives each a palette colour, computes padded axis ranges,
 * resolves titles and builds the layout and traces. Build and BuildPlotlySpec then both inject
 * per-point source row indexes and enable brush selection. Build also wraps the result as JSON
 * with axis and series metadata. BuildRowMapping must drop exactly the points and series that
 * BuildScatterTrace drops, so that the mapping lines up with the marker traces.
 */
using Dortetro.Output.Media;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.GraphicPlots.Plotting.Regression;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearRegression;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable PlotlySpec factory for scatter point plots.
/// </summary>
public sealed class PortablePlotlyScatterPointsFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.ScatterPoints;

    /// <summary>
    /// Builds a <see cref="PlotSpec"/> from the supplied context.
    /// </summary>
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Each call runs Assemble again, so the data source is read afresh and nothing is cached
        // between Build and BuildPlotlySpec.
        AssembledSpec assembled = Assemble(context);
        // The mapping is built from the raw series rather than from the spec, so it depends on
        // BuildRowMapping filtering points the same way BuildScatterTrace does.
        PlotSpecRowMapping rowMapping = BuildRowMapping(assembled.DataSeries);

        // Inject per-point source row index into customdata[0] for selection feedback.
        PlotlySpecCustomDataExtensions.InjectFromRowMapping(assembled.Spec, rowMapping);

        // Additive selection overlay; does not touch traces that don't
        // opt into brush selection.
        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);

        // The series metadata covers every data series, including empty ones that produced no
        // trace. The row mapping lists only series that kept at least one point.
        return new PlotSpec(
            PlotType: PlotTypes.ScatterPoints,
            PlotlyJson: assembled.Spec.ToJson(),
            Axes: new PlotSpecAxes(
                XAxisTitle: assembled.XTitle,
                YAxisTitle: assembled.YTitle,
                PlotTitle: assembled.PlotTitle,
                XMin: assembled.Range.XMin,
                XMax: assembled.Range.XMax,
                YMin: assembled.Range.YMin,
                YMax: assembled.Range.YMax),
            Series: BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors),
            RowMapping: rowMapping,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Builds the raw <see cref="PlotlySpec"/> model without the JSON/axes/rowMapping
    /// wrapping that <see cref="Build(PlotSpecContext)"/> applies. Suitable for
    /// exporters (HTML, PNG, SVG) that want the structured form directly.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        // Runs the same steps as Build in the same order, but returns the mutable model instead of
        // serialising it.
        ArgumentNullException.ThrowIfNull(context);
        AssembledSpec assembled = Assemble(context);
        PlotSpecRowMapping rowMapping = BuildRowMapping(assembled.DataSeries);
        PlotlySpecCustomDataExtensions.InjectFromRowMapping(assembled.Spec, rowMapping);
        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);
        return assembled.Spec;
    }

    /// <summary>
    /// Shared pre-wrap assembly used by both <see cref="Build(PlotSpecContext)"/>
    /// and <see cref="BuildPlotlySpec"/>. Doesn't inject row mapping or call
    /// brush-selection wiring — the two public methods differ in how they'd
    /// like to wrap up the result.
    /// </summary>
    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        // Colours are resolved for every series, even one that later yields no trace. Index i
        // therefore stays aligned with dataSeries[i] in BuildSeriesMetadata.
        IReadOnlyList<ScatterPointSeries> dataSeries = context.DataSource.GetScatterNumericalSeries(-1);
        var palette = context.ColorScheme.SeriesColors;
        RgbColor[] resolvedColors = new RgbColor[dataSeries.Count];
        // The palette is cycled by index. With 3 colours and 5 series, series 3 gets palette[0]
        // and series 4 gets palette[1]. An empty palette gives every series the same fixed
        // fallback colour.
        for (int i = 0; i < dataSeries.Count; i++)
            resolvedColors[i] = palette.Count > 0
                ? palette[i % palette.Count]
                : RgbColor.FromRgb(70, 130, 180);

        AxisRange range = ComputeAxisRange(dataSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        PlotlyLayout layout = BuildLayout(context, range, xTitle, yTitle, plotTitle: plotTitle);
        PlotlySpec spec = new PlotlySpec { Layout = layout };

        // A null trace (no finite points) is skipped, so spec.Data can hold fewer marker traces
        // than there are series. Their order still follows the source order.
        for (int i = 0; i < dataSeries.Count; i++)
        {
            PlotlyTrace? trace = BuildScatterTrace(dataSeries[i], resolvedColors[i]);
            if (trace is not null)
                spec.Data.Add(trace);
        }

        // Optional scatter regression curve overlay.
        ScatterRegressionOptions? regression = context.ScatterRegression;
        // Regression traces are appended after all marker traces, so marker traces keep the
        // leading positions in spec.Data.
        if (regression is not null && regression.IsActive)
        {
            AddRegressionOverlay(spec, layout, dataSeries, regression);
        }

        // X-axis date formatting (auto-detect or explicit).
        Plotly.DateAxisHelper.ApplyIfNeeded(spec, context.XAxisFormat);

        return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    private static AxisRange ComputeAxisRange(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        // With no non-empty series the axes default to 0..1 on both sides, with no padding.
        var nonEmpty = dataSeries.Where(s => s.Points is not null && s.Points.Count > 0).ToList();
        if (nonEmpty.Count == 0)
            return new AxisRange(0, 1, 0, 1);

        // Y range covers the error bar extent so the top/bottom of the error
        // bar is never clipped.
        var finiteX = nonEmpty.SelectMany(s => s.Points!).Select(p => p.X).Where(double.IsFinite).ToList();
        double xMax = finiteX.Count > 0 ? finiteX.Max() : double.NaN;
        double xMin = finiteX.Count > 0 ? finiteX.Min() : double.NaN;
        if (double.IsNaN(xMax)) xMax = 1;
        if (double.IsNaN(xMin)) xMin = 0;

        var finiteY = nonEmpty.SelectMany(s => s.Points!).Where(p => double.IsFinite(p.Y)).ToList();
        double yMax = finiteY.Count > 0 ? finiteY.Max(p => double.IsNaN(p.PositiveErrorY) ? p.Y : p.Y + p.PositiveErrorY) : double.NaN;
        double yMin = finiteY.Count > 0 ? finiteY.Min(p => double.IsNaN(p.NegativeErrorY) ? p.Y : p.Y - p.NegativeErrorY) : double.NaN;
        if (double.IsNaN(yMax)) yMax = 1;
        if (double.IsNaN(yMin)) yMin = 0;
        // The Y axis is forced to start at zero or below. For Y values 3..8 with +1 error on the
        // top point, yMin becomes 0 and yMax 9.
        if (yMin > 0) yMin = 0;

        double xRange = xMax - xMin;
        double yRange = yMax - yMin;
        // A zero span would give zero padding. The span falls back to |max|, or to 1 at zero, so
        // all X = 4 gives XMax 4 + 4 × 0.05 = 4.2.
        if (xRange == 0) xRange = Math.Abs(xMax) > 0 ? Math.Abs(xMax) : 1;
        if (yRange == 0) yRange = Math.Abs(yMax) > 0 ? Math.Abs(yMax) : 1;

        // 5% padding on the upper end of each axis
        return new AxisRange(
            xMin,
            xMax + xRange * 0.05,
            yMin,
            yMax + yRange * 0.05);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        (string XTitle, string YTitle, string PlotTitle) userTitles = context.DataSource.GetAxisTitles();
        IReadOnlyList<string> colNames = context.DataSource.GetNamesFromNumericColumns();
        // User titles win when non-empty. Otherwise the first numeric column names the Y axis and
        // the second names the X axis.
        string defaultY = !string.IsNullOrEmpty(userTitles.YTitle) ? userTitles.YTitle
                        : colNames.Count > 0                       ? colNames[0]
                        : "";
        string defaultX = !string.IsNullOrEmpty(userTitles.XTitle) ? userTitles.XTitle
                        : colNames.Count > 1                       ? colNames[1]
                        : "";
        // The default plot title reads "Y vs X": column 0 comes first, then column 1.
        string defaultTitle = !string.IsNullOrEmpty(userTitles.PlotTitle) ? userTitles.PlotTitle
                            : colNames.Count >= 2                          ? colNames[0] + " vs " + colNames[1]
                            : "";
        return (defaultX, defaultY, defaultTitle);
    }

    private static PlotlyLayout BuildLayout(PlotSpecContext context, AxisRange range,
                                            string xTitle, string yTitle, string plotTitle)
    {
        ColorSchemeSpec sch = context.ColorScheme;
        string legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        // The axis ranges are set explicitly from ComputeAxisRange, so regression curves and
        // confidence bands that extend past the data are clipped to them.
        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(sch.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = [range.XMin, range.XMax],
            },
            YAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = [range.YMin, range.YMax],
            },
            Legend = new PlotlyLegend
            {
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(sch.LegendColor) },
                BgColor = "rgba(255,255,255,0.8)",
                Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle }
            },
        };

        // A title object is set only for a non-empty title, so an empty string leaves the layout
        // with no title at all.
        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(sch.HeaderColor) }
            };
        }

        return layout;
    }

    private static PlotlyTrace? BuildScatterTrace(ScatterPointSeries series, RgbColor color)
    {
        // A null return tells Assemble to add no trace for this series.
        if (series.Points is null || series.Points.Count == 0) return null;

        var xs = new List<double>(series.Points.Count);
        var ys = new List<double>(series.Points.Count);
        var hover = new List<string>(series.Points.Count);
        var errPlus = new List<double>();
        var errMinus = new List<double>();
        bool hasError = false;

        foreach (ScatterPoint p in series.Points)
        {
            // Skipped points must match BuildRowMapping's double.IsFinite filter. Otherwise the
            // customdata row indexes shift against the plotted points.
            if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
            if (double.IsNaN(p.Y) || double.IsInfinity(p.Y)) continue;

            xs.Add(p.X);
            ys.Add(p.Y);
            hover.Add(FormattableString.Invariant(
                $"<b>{series.Name}</b><br>X: {p.X:G6}<br>Y: {p.Y:G6}"));

            // Every kept point adds one entry to both error lists, with 0 when it has no positive
            // error. This keeps the lists the same length as xs. A missing negative error mirrors
            // the positive one. A point with only a negative error gets 0 on both sides.
            if (!double.IsNaN(p.PositiveErrorY))
            {
                hasError = true;
                errPlus.Add(p.PositiveErrorY);
                errMinus.Add(double.IsNaN(p.NegativeErrorY) ? p.PositiveErrorY : p.NegativeErrorY);
            }
            else
            {
                errPlus.Add(0);
                errMinus.Add(0);
            }
        }

        // All points were non-finite, so this is treated like an empty series.
        if (xs.Count == 0) return null;

        // Resolve the marker sizes once and apply them to both the static
        // marker style and the per-point selection styling, so the two stay
        // visually consistent.
        MarkerSizes ladder = PointSizing.Resolve(xs.Count, PointPlotKind.Scatter, 7.0);

        // The trace type comes from the kept point count and from whether any error bar exists.
        // The mode is always markers.
        var trace = new PlotlyTrace
        {
            Type = ScatterRenderMode.MarkerTraceType(xs.Count, hasError),
            Mode = "markers",
            Name = series.Name,
            X = xs,
            Y = ys,
            Text = hover,
            HoverTemplate = "%{text}<extra></extra>",
            Marker = new PlotlyMarker
            {
                Color = PlotlyColorFormatter.ToCss(color),
                Size = ladder.Base,
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = ladder.LineWidth }
            }
        };

        // Uses the same size ladder as the base marker above, so selected and unselected points
        // scale together.
        PointSizing.ApplyDensityAwareSelectionStyle(trace, ladder);

        // ErrorY is attached only when at least one point carries a positive error. Otherwise the
        // zero-filled arrays are discarded.
        if (hasError)
        {
            trace.ErrorY = new PlotlyErrorBar
            {
                Type = "data",
                Visible = true,
                Array = errPlus,
                ArrayMinus = errMinus
            };
        }

        return trace;
    }

    private static void AddRegressionOverlay(
        PlotlySpec spec,
        PlotlyLayout layout,
        IReadOnlyList<ScatterPointSeries> dataSeries,
        Plotting.Regression.ScatterRegressionOptions opts)
    {
        string lineColor = PlotlyColorFormatter.ToCss(opts.LineColor);
        // A non-positive thickness falls back to width 2. The colour and width are shared by every
        // series' curve.
        double lineWidth = opts.LineThickness > 0 ? opts.LineThickness : 2.0;

        // Fit one curve per series that has enough finite points; overlay each.
        foreach (ScatterPointSeries ds in dataSeries)
        {
            // Fewer than two raw points cannot define a line. The finite-point filter below then
            // checks the same threshold again.
            if (ds.Points is null || ds.Points.Count < 2) continue;

            ScatterPoint[] pts = [.. ds.Points.Where(p =>
                !double.IsNaN(p.X) && !double.IsInfinity(p.X) &&
                !double.IsNaN(p.Y) && !double.IsInfinity(p.Y))];
            if (pts.Length < 2) continue;

            double[] xs = pts.Select(p => p.X).ToArray();
            double[] ys = pts.Select(p => p.Y).ToArray();

            double[]? coeffs = null; // [b0, b1, ...] polynomial coefficients
            int degree = 1;
            string? equationText = null;

            try
            {
                if (opts.Kind == "Linear")
                {
                    // MathNet's Fit.Line returns (intercept, slope). Storing them as [a, b] puts
                    // them in ascending-power order, as Fit.Polynomial does, so the shared
                    // evaluation loops below work for both. For a = -1.5 and b = 2 the text is "y
                    // = 2x - 1.5".
                    var (a, b) = MathNet.Numerics.Fit.Line(xs, ys);
                    coeffs = [a, b];
                    degree = 1;
                    equationText = FormattableString.Invariant(
                        $"y = {b:G4}x {(a >= 0 ? "+" : "-")} {Math.Abs(a):G4}");
                }
                else if (opts.Kind == "Polynomial")
                {
                    // A degree below 1 falls back to a quadratic.
                    degree = opts.PolynomialDegree < 1 ? 2 : opts.PolynomialDegree;
                    coeffs = MathNet.Numerics.Fit.Polynomial(xs, ys, degree, DirectRegressionMethod.QR);
                    equationText = BuildPolynomialEquation(coeffs);
                }
            }
            catch
            {
                // Degenerate data — skip this series.
                continue;
            }

            // Any Kind other than "Linear" or "Polynomial" leaves coeffs null, so the series gets
            // no overlay.
            if (coeffs is null) continue;

            // Build fine curve across data range
            double xMin = xs.Min();
            double xMax = xs.Max();
            // The data's X span is split into 200 steps: X 0..10 gives a step of 0.05, about 201
            // samples. Accumulated rounding can leave the last sample just short of xMax.
            double step = (xMax - xMin) / 200.0;
            // A zero span (all X equal) gives step 0, which would never advance the loop. The
            // series is skipped, with no equation or band either.
            if (step <= 0) continue;

            var curveX = new List<double>();
            var curveY = new List<double>();
            for (double x = xMin; x <= xMax; x += step)
            {
                curveX.Add(x);
                double yHat = 0;
                // Evaluates the sum of coeffs[k]·x^k, the ascending-power form both fits return.
                for (int k = 0; k < coeffs.Length; k++)
                    yHat += coeffs[k] * Math.Pow(x, k);
                curveY.Add(yHat);
            }

            // Regression curve trace
            spec.Data.Add(new PlotlyTrace
            {
                Type = "scatter",
                Mode = "lines",
                Name = "Regression (" + ds.Name + ")",
                X = curveX,
                Y = curveY,
                ShowLegend = true,
                Line = new PlotlyLine { Color = lineColor, Width = lineWidth, Dash = "solid" },
                HoverInfo = "skip"
            });

            // Equation + R² annotation
            if (opts.ShowEquationRSquared && equationText is not null)
            {
                // R² compares the fitted values at the original data X positions with the observed
                // Y, not with the sampled curve.
                double r2 = MathNet.Numerics.GoodnessOfFit.RSquared(
                    xs.Select(x =>
                    {
                        double yHat = 0;
                        for (int k = 0; k < coeffs.Length; k++)
                            yHat += coeffs[k] * Math.Pow(x, k);
                        return yHat;
                    }).ToArray(),
                    ys);

                layout.Annotations ??= [];
                // The label is placed 5% into the X span, at the highest observed Y of this
                // series.
                layout.Annotations.Add(new PlotlyAnnotation
                {
                    X = xMin + (xMax - xMin) * 0.05,
                    Y = ys.Max(),
                    Text = FormattableString.Invariant($"{equationText}<br>R² = {r2:F4}"),
                    ShowArrow = false,
                    Font = new PlotlyFont { Size = 11, Color = lineColor },
                    BgColor = "rgba(255,255,255,0.8)",
                    BorderColor = lineColor
                });
            }

            // Confidence band (linear only — uses confidence interval formula)
            if (opts.ShowConfidenceBand && opts.Kind == "Linear" && coeffs.Length == 2)
            {
                // Confined to the linear fit, because AddLinearConfidenceBand uses only coeffs[0]
                // and coeffs[1].
                AddLinearConfidenceBand(spec, xs, ys, coeffs, curveX, lineColor);
            }
        }
    }

    private static void AddLinearConfidenceBand(
        PlotlySpec spec,
        double[] xs, double[] ys, double[] coeffs,
        List<double> curveX, string lineColor)
    {
        // Confidence interval half-width: t * sqrt(MSE * (1/n + (x-xbar)^2 / SSxx))
        // Residual standard error is taken from the fitted line.
        int n = xs.Length;
        // With two points the residual degrees of freedom n-2 are zero, so no band is drawn.
        if (n < 3) return;

        double xMean = xs.Average();
        double ssxx = xs.Sum(x => (x - xMean) * (x - xMean));
        // Zero spread in X would divide by zero in the half-width formula.
        if (ssxx <= 0) return;

        var residuals = xs.Zip(ys, (x, y) =>
        {
            double yh = coeffs[0] + coeffs[1] * x;
            return y - yh;
        }).ToArray();

        // Math.Max is only a guard here, since n ≥ 3 already makes n-2 at least 1.
        double mse = residuals.Sum(r => r * r) / Math.Max(n - 2, 1);
        // t-critical at 95% (two-tailed); ~1.96 for n >= 30, Student t otherwise.
        double t = 1.96;
        if (n < 30)
        {
            // Below 30 points the two-tailed 95% Student t quantile is used with n-2 degrees of
            // freedom. For n = 10 that is 8 degrees of freedom, t ≈ 2.306. If the distribution
            // call throws, t falls back to 2.0.
            try { t = StudentT.InvCDF(0, 1, n - 2, 0.975); }
            catch { t = 2.0; }
        }

        var upper = new List<double>();
        var lower = new List<double>();
        foreach (double x in curveX)
        {
            double yh = coeffs[0] + coeffs[1] * x;
            // The half-width is smallest at the mean of X and grows with (x - xMean)², so the band
            // flares towards the ends of the curve.
            double half = t * Math.Sqrt(mse) * Math.Sqrt(1.0 / n + (x - xMean) * (x - xMean) / ssxx);
            upper.Add(yh + half);
            lower.Add(yh - half);
        }

        // Appends hex 30 (48 of 255, about 19% opacity) as an alpha suffix. This only makes sense
        // when the CSS colour is in #rrggbb form.
        string bandColor = lineColor + "30"; // ~19% alpha hex

        // Lower bound (invisible outline, used as base for upper trace fill)
        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            X = curveX,
            Y = lower,
            ShowLegend = false,
            Line = new PlotlyLine { Color = lineColor, Width = 0 },
            HoverInfo = "skip"
        });

        // Upper bound, filled to previous trace
        spec.Data.Add(new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            Name = "95% CI",
            X = curveX,
            Y = upper,
            Fill = "tonexty",
            FillColor = bandColor,
            ShowLegend = false,
            Line = new PlotlyLine { Color = lineColor, Width = 0 },
            HoverInfo = "skip"
        });
    }

    private static string BuildPolynomialEquation(double[] coeffs)
    {
        var terms = new List<string>();
        // Terms run from the highest power down. Coefficients with magnitude below 1e-12 are left
        // out.
        for (int k = coeffs.Length - 1; k >= 0; k--)
        {
            double c = coeffs[k];
            if (Math.Abs(c) < 1e-12) continue;
            string term = k switch
            {
                0 => FormattableString.Invariant($"{c:G4}"),
                1 => FormattableString.Invariant($"{c:G4}x"),
                _ => FormattableString.Invariant($"{c:G4}x^{k}"),
            };
            terms.Add(term);
        }
        // Negative terms are joined with " + " and then tidied. [-3, 2] gives "2x + -3", then "y =
        // 2x - 3". [1, 0, -2] gives "y = -2x^2 + 1". All near-zero coefficients give "y = 0".
        return "y = " + (terms.Count > 0 ? string.Join(" + ", terms).Replace("+ -", "- ") : "0");
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<ScatterPointSeries> dataSeries, RgbColor[] colors)
    {
        // One entry per data series, indexed in parallel with the resolved colours.
        var result = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
            result.Add(new PlotSpecSeries(Name: dataSeries[i].Name, Color: colors[i]));
        return result;
    }

    /// <summary>
    /// Holds one entry per finite point in each series that yields a trace, in source order,
    /// matching the points BuildScatterTrace keeps. A negative SourceRowIndex maps to an empty array, which marks a
    /// point that has no source row.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        var series = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (ScatterPointSeries s in dataSeries)
        {
            var points = new List<IReadOnlyList<int>>(s.Points?.Count ?? 0);
            if (s.Points is not null)
                foreach (ScatterPoint p in s.Points)
                {
                    // The same finiteness test BuildScatterTrace applies point by point, so entry
                    // j is the j-th plotted marker.
                    if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) continue;
                    points.Add(p.SourceRowIndex >= 0 ? new[] { p.SourceRowIndex } : Array.Empty<int>());
                }
            // Series left with no finite points are dropped, just as Assemble adds no trace for
            // them. Series positions then match the order of the marker traces.
            if (points.Count > 0)
                series.Add(points);
        }
        return new PlotSpecRowMapping(series);
    }

    /// <summary>
    /// Carries Assemble's intermediate results, so Build can fill in axes, titles and series
    /// metadata without recomputing them.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<ScatterPointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);
}
