using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable histogram factory. Emits a Plotly spec with one
/// <c>type: "bar"</c> trace per series, an explicit
/// <c>barmode: "overlay"</c> layout when the caller has more than one
/// series loaded, and an optional normal-distribution overlay when
/// <see cref="HistogramOptions.ShowNormalDistribution"/> is <c>true</c>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Bin computation.</b> The factory auto-picks a bin count that scales
/// with sample count, or honours <see cref="HistogramOptions.BinCount"/>
/// when the caller passes one. The auto-count heuristic is the
/// Freedman-Diaconis rule: <c>binWidth = 2 * IQR * n^(-1/3)</c>, falling
/// back to Sturges (<c>k = ceil(1 + 3.322 * log10(n))</c>) for samples
/// whose IQR is zero.
/// </para>
/// <para>
/// <b>Overlay barmode.</b> When the caller passes more than one series,
/// the factory emits <c>barmode: "overlay"</c> on the layout. Plotly's
/// overlay barmode draws each trace at its own x positions with the
/// per-trace <c>opacity</c> composing them.
/// </para>
/// <para>
/// <b>Normal-distribution overlay.</b> When
/// <see cref="HistogramOptions.ShowNormalDistribution"/> is <c>true</c>,
/// one <c>type: "scatter"</c> trace is emitted per series carrying
/// <c>mode: "lines"</c>, a dash-styled stroke, and 100 (x, density)
/// points evenly spaced across the sample range widened by 10% on each
/// side. The <c>y</c> values are rescaled to
/// <c>count = density * N * binWidth</c> so the bell curve sits on the
/// same scale as the bars. Series with fewer than 2 samples or zero
/// spread skip the overlay silently.
/// </para>
/// </remarks>
public sealed class PortablePlotlyHistogramFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.Histogram;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));

        AssembledSpec assembled = Assemble(context);

        // The row mapping has one entry per series, including empty series, which get an empty bin
        // list.
        PlotSpecRowMapping rowMapping = BuildRowMapping(
            assembled.DataSeries, assembled.Bins);
        // The row mapping is built from the same bins that produced the bars, so bar and bin
        // indices match.
        assembled.Spec.InjectFromRowMapping(rowMapping);

        PlotSpecAxes axes = new PlotSpecAxes(
            assembled.XTitle,
            assembled.YTitle,
            assembled.PlotTitle,
            assembled.Range.XMin,
            assembled.Range.XMax,
            assembled.Range.YMin,
            assembled.Range.YMax);

        IReadOnlyList<PlotSpecSeries> seriesMetadata =
            BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors);

        return new PlotSpec(
            PlotType: PlotTypes.Histogram,
            PlotlyJson: assembled.Spec.ToJson(),
            Axes: axes,
            Series: seriesMetadata,
            RowMapping: rowMapping,
            ColorScheme: context.ColorScheme,
            Metadata: null);
    }

    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context, nameof(context));

        AssembledSpec assembled = Assemble(context);
        assembled.Spec.InjectFromRowMapping(
            BuildRowMapping(assembled.DataSeries, assembled.Bins));
        return assembled.Spec;
    }

    /// <summary>
    /// Shared spec-assembly pipeline backing
    /// <see cref="Build"/> and <see cref="BuildPlotlySpec"/>. Computes
    /// the per-series bin layout once, constructs the layout object
    /// from the shared axis range, and emits the matching
    /// <c>type: "bar"</c> trace per series (plus optional
    /// <c>type: "scatter"</c> normal-distribution overlay). The
    /// wrapping methods differ only in what they do with the assembled
    /// <see cref="PlotlySpec"/> and metadata.
    /// </summary>
    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        IReadOnlyList<BoxNumericalSeries> dataSeries =
            context.DataSource.GetBoxNumericalSeries();
        IReadOnlyList<RgbColor> seriesColors =
            context.ColorScheme.SeriesColors;

        RgbColor[] resolvedColors = new RgbColor[dataSeries.Count];
        for (int si = 0; si < dataSeries.Count; si++)
        {
            // Series colours cycle through the scheme when there are more series than colours. An
            // empty scheme falls back to a single fixed colour.
            resolvedColors[si] = seriesColors.Count > 0
                ? seriesColors[si % seriesColors.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        // A null Histogram section means default options: automatic bins and no normal overlay.
        HistogramOptions histOptions = context.Histogram
            ?? new HistogramOptions();

        (string xTitle, string yTitle, string plotTitle) =
            ResolveTitles(context);

        // Per-series bin layout. Each entry stores the original samples
        // (needed for the normal overlay) plus the auto-picked bin
        // count + centres + counts that the bar trace consumes.
        List<SeriesBins> bins = new List<SeriesBins>(dataSeries.Count);
        foreach (BoxNumericalSeries series in dataSeries)
        {
            double[] samples = PoolSamples(series);
            bins.Add(BinSamples(samples, histOptions.BinCount));
        }

        AxisRange sharedRange = ComputeAxisRange(bins);
        PlotlyLayout layout = BuildLayout(
            context,
            sharedRange,
            xTitle,
            yTitle,
            plotTitle,
            dataSeries.Count);

        PlotlySpec spec = new PlotlySpec { Layout = layout };

        for (int si = 0; si < dataSeries.Count; si++)
        {
            PlotlyTrace barTrace = BuildBarTrace(
                dataSeries[si],
                bins[si],
                resolvedColors[si],
                dataSeries.Count);
            // BuildBarTrace returns null for empty series. Trace indices in Data then no longer
            // line up with series indices.
            if (barTrace != null)
            {
                spec.Data.Add(barTrace);
            }
        }

        // Normal-distribution overlay: one trace per series that has
        // enough samples to compute mean + std (n >= 2). Only the first
        // one shows in the legend. The colour comes from the options,
        // defaulting to red.
        if (histOptions.ShowNormalDistribution)
        {
            RgbColor normalColor = histOptions.NormalDistributionColor ?? RgbColor.FromRgb(255, 0, 0);
            string normalCss = PlotlyColorFormatter.ToCss(normalColor);

            for (int si = 0; si < dataSeries.Count; si++)
            {
                PlotlyTrace normalTrace = BuildNormalTrace(
                    bins[si], normalCss, showInLegend: si == 0);
                if (normalTrace != null)
                {
                    spec.Data.Add(normalTrace);
                }
            }
        }

        return new AssembledSpec(
            spec,
            dataSeries,
            resolvedColors,
            bins,
            sharedRange,
            xTitle,
            yTitle,
            plotTitle);
    }

    /// <summary>
    /// Computes the shared <c>[xmin, xmax]</c> + <c>[0, ymax]</c> range
    /// across every series's bins. Done up-front so the layout passes a
    /// complete range to the renderer.
    /// </summary>
    private static AxisRange ComputeAxisRange(IReadOnlyList<SeriesBins> bins)
    {
        if (bins.Count == 0)
        {
            return new AxisRange(0.0, 1.0, 0.0, 1.0);
        }

        double minX = double.MaxValue;
        double maxX = double.MinValue;
        double maxY = 0.0;

        foreach (SeriesBins b in bins)
        {
            // Series with no samples have BinCount 0 and placeholder Min and Max values, so they
            // must not widen the shared range.
            if (b.BinCount == 0)
            {
                continue;
            }

            if (b.Min < minX)
            {
                minX = b.Min;
            }

            if (b.Max > maxX)
            {
                maxX = b.Max;
            }

            foreach (double count in b.Counts)
            {
                if (count > maxY)
                {
                    maxY = count;
                }
            }
        }

        // If no series has any bins, minX is never set, so a unit range is returned instead.
        if (minX == double.MaxValue)
        {
            return new AxisRange(0.0, 1.0, 0.0, 1.0);
        }

        // A maximum Y of zero falls back to 1 so the y-axis range is never collapsed.
        if (maxY <= 0.0)
        {
            maxY = 1.0;
        }

        return new AxisRange(minX, maxX, 0.0, maxY);
    }

    /// <summary>
    /// Concatenates every sub-group's non-NaN data values into a single
    /// pooled array.
    /// </summary>
    private static double[] PoolSamples(BoxNumericalSeries series)
    {
        if (series.SubGroups == null)
        {
            // A null SubGroups gives an empty array, and the series then goes down the empty-bin
            // path.
            return Array.Empty<double>();
        }

        List<double> accumulator = new List<double>();
        foreach (BoxSubGroup sg in series.SubGroups)
        {
            if (sg.Values == null)
            {
                continue;
            }

            foreach (double v in sg.Values)
            {
                if (double.IsNaN(v))
                {
                    continue;
                }

                accumulator.Add(v);
            }
        }

        return accumulator.ToArray();
    }

    /// <summary>
    /// Builds the per-series bin layout: min/max range, auto-picked bin
    /// width (or caller-overridden count), per-bin centre, and per-bin
    /// count. Uses the Freedman-Diaconis rule when the caller passes
    /// <c>null</c> for <paramref name="overrideBinCount"/>; falls back
    /// to Sturges when IQR is zero. Bin counts are emitted as explicit
    /// numerical arrays so the JSON carries the snapshot input the
    /// Plotly bar renderer draws deterministically.
    /// </summary>
    private static SeriesBins BinSamples(
        double[] samples,
        int? overrideBinCount)
    {
        // An empty series gets BinCount 0. Every consumer checks this and emits no bars, no curve
        // and no rows for it.
        if (samples == null || samples.Length == 0)
        {
            return new SeriesBins(
                Min: 0.0,
                Max: 1.0,
                BinWidth: 1.0,
                BinCount: 0,
                Centers: Array.Empty<double>(),
                Counts: Array.Empty<double>(),
                RawSamples: samples ?? Array.Empty<double>());
        }

        double min = samples.Min();
        double max = samples.Max();
        // The spread comparison uses a small tolerance, so values that differ only by
        // floating-point noise are also treated as identical.
        if (Math.Abs(max - min) < 1e-10)
        {
            // Degenerate case: every value is identical. Pad the range
            // by half a unit each side so the bar trace has a non-zero
            // bin width and the bin-width calculation avoids a
            // divide-by-zero.
            min -= 0.5;
            max += 0.5;
        }

        int count = samples.Length;
        int binCount;
        if (overrideBinCount.HasValue)
        {
            // A caller-supplied count below 1 is clamped to 1, so binWidth is never a division by
            // zero.
            binCount = overrideBinCount.Value < 1 ? 1 : overrideBinCount.Value;
        }
        else
        {
            // Freedman-Diaconis: binWidth = 2 * IQR * n^(-1/3), turned
            // into a bin count that covers the (max - min) range.
            // Sturges' fallback fires when IQR collapses to zero
            // (e.g. half the samples sit exactly on one value).
            double[] sorted = samples.OrderBy(v => v).ToArray();
            // Quartiles are taken by plain index truncation, without interpolation. For n = 10
            // this picks sorted[2] and sorted[7]. For n = 1 both indices are 0, so the IQR is 0
            // and the Sturges branch runs.
            double q1 = sorted[(int)(count * 0.25)];
            double q3 = sorted[(int)(count * 0.75)];
            double iqr = q3 - q1;

            if (iqr > 0.0)
            {
                // Worked example: with n = 64, IQR = 4 and a range of 20, the width is 2 * 4 / 4 =
                // 2, which gives ceil(10) = 10 bins.
                double fdBinWidth = 2.0 * iqr * Math.Pow(count, -1.0 / 3.0);
                // Round to 6 decimal places before taking the ceiling so
                // floating-point noise doesn't add a spurious extra bin.
                binCount = (int)Math.Ceiling(Math.Round((max - min) / fdBinWidth, 6));
                if (binCount < 1)
                {
                    binCount = 1;
                }
            }
            else
            {
                // Sturges's rule fallback.
                binCount = (int)Math.Ceiling(Math.Round(
                    1.0 + (3.322 * Math.Log10(count)), 6));
                if (binCount < 1)
                {
                    binCount = 1;
                }
            }
        }

        // Every bin has the same width and starts at min. BuildRowMapping recomputes the edges
        // from Min and BinWidth with the same formula, so both must stay in step.
        double binWidth = (max - min) / binCount;
        double[] centers = new double[binCount];
        double[] counts = new double[binCount];

        for (int bi = 0; bi < binCount; bi++)
        {
            double binStart = min + (bi * binWidth);
            double binEnd = binStart + binWidth;
            centers[bi] = binStart + (binWidth / 2.0);

            int binItemCount;
            if (bi == binCount - 1)
            {
                // Inclusive right edge on the final bin so a sample
                // landing EXACTLY on `max` (which a strict [start, end)
                // bin would exclude) actually counts somewhere.
                binItemCount = samples.Count(v => v >= binStart && v <= binEnd);
            }
            else
            {
                // Bins are half-open [start, end). A sample on an interior edge counts in the bin
                // to its right.
                binItemCount = samples.Count(v => v >= binStart && v < binEnd);
            }

            counts[bi] = binItemCount;
        }

        return new SeriesBins(
            min, max, binWidth, binCount, centers, counts, samples);
    }

    private static (string xTitle, string yTitle, string plotTitle) ResolveTitles(
        PlotSpecContext context)
    {
        (string? x, string? y, string? plot) = context.DataSource.GetAxisTitles();
        return (x ?? string.Empty, y ?? string.Empty, plot ?? string.Empty);
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle,
        int seriesCount)
    {
        ColorSchemeSpec scheme = context.ColorScheme;
        string colorTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        PlotlyLayout layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
        };

        // barmode lives ON the layout object — emitting it on each
        // bar trace has no effect because Plotly resolves barmode at
        // layout time. 'overlay' for multi-series, omitted for
        // single-series.
        layout.BarMode = seriesCount > 1 ? "overlay" : null;
        layout.Margin = new PlotlyMargin();

        layout.XAxis = new PlotlyAxis
        {
            Title = !string.IsNullOrEmpty(xTitle)
                ? new PlotlyTitle { Text = xTitle }
                : null,
            ShowLine = true,
            ShowGrid = true,
        };

        layout.YAxis = new PlotlyAxis
        {
            Title = !string.IsNullOrEmpty(yTitle)
                ? new PlotlyTitle { Text = yTitle }
                : null,
            ShowLine = true,
            ShowGrid = true,
            Range = new List<double> { range.YMin, range.YMax * 1.05 },
        };

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont
                {
                    Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor),
                },
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont
            {
                Color = PlotlyColorFormatter.ToCss(scheme.LegendColor),
            },
            Title = !string.IsNullOrEmpty(colorTitle)
                ? new PlotlyTitle { Text = colorTitle }
                : null,
            BgColor = "rgba(255,255,255,0.8)",
        };

        return layout;
    }

    /// <summary>
    /// Builds the per-series bar trace. The trace carries the bin centres
    /// as X, the per-bin counts as Y, and the rounded bin width as the
    /// explicit bar width; multi-series traces get
    /// <c>opacity: 0.7</c> so overlaid bars stay visible.
    /// </summary>
    private static PlotlyTrace? BuildBarTrace(
        BoxNumericalSeries series,
        SeriesBins bins,
        RgbColor color,
        int totalSeriesCount)
    {
        if (bins.BinCount == 0)
        {
            return null;
        }

        List<double> binCenters = new List<double>(bins.BinCount);
        List<double> binCounts = new List<double>(bins.BinCount);
        List<string> text = new List<string>(bins.BinCount);

        // Widths and centres are rounded to 6 significant digits, which keeps floating-point noise
        // out of the JSON and the hover text.
        double roundedBinWidth = RoundToSignificantPlaces(bins.BinWidth, 6);

        for (int bi = 0; bi < bins.BinCount; bi++)
        {
            double roundedCenter = RoundToSignificantPlaces(bins.Centers[bi], 6);
            binCenters.Add(roundedCenter);
            binCounts.Add(bins.Counts[bi]);
            // Invariant formatting keeps the hover text independent of the current culture's
            // decimal separator.
            text.Add(FormattableString.Invariant(
                $"<b>{series.Name}</b><br>Bin: {roundedCenter:G6}<br>Count: {bins.Counts[bi]:G6}"));
        }

        string colorCss = PlotlyColorFormatter.ToCss(color);

        PlotlyTrace trace = new PlotlyTrace
        {
            Type = "bar",
            Name = series.Name,
            X = binCenters,
            Y = binCounts,
            BarWidth = roundedBinWidth,
            Text = text,
            TextPosition = "none",
            HoverTemplate = "%{text}<extra></extra>",
            Marker = new PlotlyMarker
            {
                Color = colorCss,
                Line = new PlotlyMarkerLine
                {
                    Color = "#ffffff",
                    Width = 0.5,
                },
            },
        };

        if (totalSeriesCount > 1)
        {
            // Overlay alpha — bars from each series blend through this
            // opacity to avoid one series fully hiding another.
            trace.Opacity = 0.7;
        }

        return trace;
    }

    /// <summary>
    /// Builds a normal-distribution overlay scatter trace for one
    /// series's bins. Computes mean + sample variance from
    /// <c>bins.RawSamples</c> and emits 100 evenly-spaced points
    /// spanning the sample range widened by 10% on each side, with the
    /// y values rescaled to <c>count = (1 / (σ√(2π))) * exp(-((x - μ)/σ)^2 / 2)
    /// * N * binWidth</c> so the bell curve sits on the same scale as
    /// the bars.
    /// </summary>
    private static PlotlyTrace? BuildNormalTrace(
        SeriesBins bins,
        string colorHex,
        bool showInLegend)
    {
        double[] rawSamples = bins.RawSamples;
        if (rawSamples == null || rawSamples.Length < 2 || bins.BinCount == 0)
        {
            return null;
        }

        double mean = rawSamples.Average();
        // This is sample variance with n - 1 in the denominator. The early return above guarantees
        // n >= 2, so the denominator is never zero.
        double variance = rawSamples.Sum(x => (x - mean) * (x - mean)) /
            (rawSamples.Length - 1);
        double std = Math.Sqrt(variance);
        // When every sample is the same value the standard deviation is about 0, and the pdf would
        // divide by zero. The overlay is skipped instead.
        if (std < 1e-10)
        {
            return null;
        }

        double min = rawSamples.Min();
        double max = rawSamples.Max();
        double range = max - min;
        // Widening the range by 10% on each side lets the curve's tails extend past the outermost
        // bars.
        double normalMin = min - (range * 0.1);
        double normalMax = max + (range * 0.1);

        const int normalPoints = 100;
        // Worked example: with min 0 and max 10, the widened range is -1 to 11. Spread over 99
        // steps, each step is about 0.1212.
        double step = (normalMax - normalMin) / (normalPoints - 1);

        List<double> normalX = new List<double>(normalPoints);
        List<double> normalY = new List<double>(normalPoints);

        // The fallback only runs if BinWidth is not positive. BinSamples always produces a
        // positive width for non-empty samples.
        double effectiveBinWidth = bins.BinWidth > 0.0
            ? bins.BinWidth
            : range / bins.BinCount;
        // Worked example: 200 samples with a bin width of 0.5 give a scale of 100. Multiplying the
        // density by this converts it to expected counts per bar.
        double scale = rawSamples.Length * effectiveBinWidth;

        for (int i = 0; i < normalPoints; i++)
        {
            double x = normalMin + (i * step);
            double z = (x - mean) / std;
            double pdf = Math.Exp(-0.5 * z * z) / (std * Math.Sqrt(2.0 * Math.PI));
            normalX.Add(x);
            normalY.Add(pdf * scale);
        }

        PlotlyTrace trace = new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines",
            Name = "Normal Distribution",
            X = normalX,
            Y = normalY,
            ShowLegend = showInLegend,
            Line = new PlotlyLine
            {
                Color = colorHex,
                Width = 2,
                Dash = "dash",
            },
            HoverTemplate =
                "<b>Normal</b><br>" +
                "Value: %{x:.4f}<br>" +
                "Density: %{y:.2f}<extra></extra>",
        };

        return trace;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BoxNumericalSeries> dataSeries,
        RgbColor[] colors)
    {
        List<PlotSpecSeries> list = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
        {
            // A null series name becomes an empty string in the metadata, while the bar trace
            // keeps it as null.
            list.Add(new PlotSpecSeries(dataSeries[i].Name ?? string.Empty, colors[i]));
        }

        return list;
    }

    /// <summary>
    /// Walks every series's bins, identifies which original samples
    /// landed in each bin, and stores the row indices in
    /// <see cref="PlotSpecRowMapping"/> for chart selection. Uses the
    /// same right-edge inclusion rule the bin counter does — so the
    /// row mapping count for each bin matches the bar height for rows
    /// with a known source index.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(
        IReadOnlyList<BoxNumericalSeries> dataSeries,
        IReadOnlyList<SeriesBins> bins)
    {
        List<IReadOnlyList<IReadOnlyList<int>>> mapping =
            new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);

        for (int si = 0; si < dataSeries.Count; si++)
        {
            SeriesBins seriesBins = bins[si];
            BoxNumericalSeries series = dataSeries[si];
            // A series without bins gets no bar trace, so it gets no entry either.
            if (seriesBins.BinCount == 0)
            {
                continue;
            }

            List<IReadOnlyList<int>> seriesBins_ =
                new List<IReadOnlyList<int>>(seriesBins.BinCount);

            // The NaN filtering here matches PoolSamples, so the pairs line up with the samples
            // that were binned.
            List<(double Value, int RowIdx)> samplePairs =
                new List<(double Value, int RowIdx)>();

            if (series.SubGroups != null)
            {
                foreach (BoxSubGroup sg in series.SubGroups)
                {
                    if (sg.Values == null)
                    {
                        continue;
                    }

                    for (int vi = 0; vi < sg.Values.Count; vi++)
                    {
                        double value = sg.Values[vi];
                        if (double.IsNaN(value))
                        {
                            continue;
                        }

                        // When SourceRowIndices is missing or shorter than Values, the sample gets
                        // -1 and is left out of the mapping.
                        int rowIdx = sg.SourceRowIndices != null && vi < sg.SourceRowIndices.Count
                            ? sg.SourceRowIndices[vi]
                            : -1;
                        samplePairs.Add((value, rowIdx));
                    }
                }
            }

            for (int bi = 0; bi < seriesBins.BinCount; bi++)
            {
                double binStart = seriesBins.Min + (bi * seriesBins.BinWidth);
                double binEnd = binStart + seriesBins.BinWidth;
                bool isLast = bi == seriesBins.BinCount - 1;

                List<int> binRowIndices = new List<int>();
                foreach ((double value, int rowIdx) in samplePairs)
                {
                    // Samples without a source row index (-1) are skipped. In that case the bin's
                    // row list can be shorter than its bar height.
                    if (rowIdx < 0 || value < binStart)
                    {
                        continue;
                    }

                    // This must stay the same as the edge rule in BinSamples. Otherwise a
                    // selection would map to rows that differ from the bars.
                    bool inBin = isLast
                        ? value <= binEnd
                        : value < binEnd;

                    if (inBin)
                    {
                        binRowIndices.Add(rowIdx);
                    }
                }

                seriesBins_.Add(binRowIndices);
            }

            mapping.Add(seriesBins_);
        }

        return new PlotSpecRowMapping(mapping);
    }

    private static double RoundToSignificantPlaces(double value, int significantPlaces)
    {
        // Zero, NaN and infinity return unchanged, because Log10 is not usable for them.
        if (value == 0.0 || double.IsNaN(value) || double.IsInfinity(value))
        {
            return value;
        }

        // Worked example: for 0.0123456789 the exponent is -2 and decimals = 7, which rounds to
        // 0.0123457. Math.Round accepts at most 15 decimals, which is why the upper clamp is
        // there.
        int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)));
        int decimals = significantPlaces - 1 - exponent;
        if (decimals < 0)
        {
            decimals = 0;
        }

        if (decimals > 15)
        {
            decimals = 15;
        }

        return Math.Round(value, decimals);
    }

    /// <summary>
    /// Per-series bin layout the factory shares between the bar trace
    /// builder, the normal-distribution overlay, the layout's axis
    /// range computation, and the row mapping walk. The raw samples
    /// are kept on the instance because the normal overlay needs them
    /// to compute mean and standard deviation.
    /// </summary>
    private readonly record struct SeriesBins(
        double Min,
        double Max,
        double BinWidth,
        int BinCount,
        double[] Centers,
        double[] Counts,
        double[] RawSamples);

    /// <summary>
    /// Shared X/Y range computed once across every series's bins:
    /// <c>[xmin, xmax]</c> over all series and <c>[0, ymax]</c> over
    /// the tallest bin.
    /// </summary>
    private readonly record struct AxisRange(
        double XMin,
        double XMax,
        double YMin,
        double YMax);

    /// <summary>
    /// Outputs of <see cref="Assemble"/>, handed to the two callers
    /// (<see cref="Build"/> and <see cref="BuildPlotlySpec"/>) —
    /// keeping the bin layout off the public surface while still
    /// letting both call sites share the heavy spec assembly.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BoxNumericalSeries> DataSeries,
        RgbColor[] ResolvedColors,
        IReadOnlyList<SeriesBins> Bins,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);
}
