using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.GraphicPlots.Enums;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Builds scatter-plot-matrix specifications from a <c>SplomData</c> payload.
/// The factory emits Plotly <c>splom</c> traces whose dimensions list every
/// column of the dataframe: one trace for plain data, one trace per category
/// when category labels are supplied. <see cref="Build"/> wraps the canonical
/// <see cref="PlotlySpec"/> and the matching row mapping in a <c>PlotSpec</c>.
/// </summary>
public sealed class PortablePlotlyScatterPlotMatrixFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.ScatterPlotMatrix;

    /// <inheritdoc cref="IPlotSpecFactory.Build"/>
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // The mapping is built from the same SplomData used for the traces, so trace order and
        // point order line up with BuildSplomTraces.
        var mapping = BuildIdentityRowMapping(assembled.Data);

        // The mapping is injected only when there are points; an empty dataset leaves the spec
        // without row data.
        if (mapping.TraceToRows.Count > 0)
            assembled.Spec.InjectFromRowMapping(mapping);

        return new PlotSpec(
            PlotTypes.ScatterPlotMatrix,
            assembled.Spec.ToJson(),
            new PlotSpecAxes(assembled.XTitle, assembled.YTitle, assembled.PlotTitle, 0, 1, 0, 1),
            BuildSeriesMetadata(assembled.Data),
            mapping,
            context.ColorScheme);
    }

    /// <summary>Direct portable build returning the canonical spec with the row mapping injected.</summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        var mapping = BuildIdentityRowMapping(assembled.Data);
        if (mapping.TraceToRows.Count > 0)
            assembled.Spec.InjectFromRowMapping(mapping);
        return assembled.Spec;
    }

    /// <summary>
    /// Maps every plotted point back to its source row: one list per trace,
    /// one single-element row list per point.
    /// </summary>
    private static PlotSpecRowMapping BuildIdentityRowMapping(SplomData data)
    {
        if (data?.Dimensions is null || data.Dimensions.Count is 0)
            return PlotSpecRowMapping.Empty;

        // Only the first dimension's length sets the dataset size; the other dimensions are
        // assumed to be at least this long.
        int n = data.Dimensions[0].Values?.Count ?? 0;
        if (n is 0) return PlotSpecRowMapping.Empty;

        // Grouped SPLOM (category labels set): one Plotly trace per category.
        // Each point of a trace maps to the source row it was taken from.
        if (IsGroupedShape(data, n))
        {
            var perTraceLists = new List<IReadOnlyList<IReadOnlyList<int>>>();
            foreach (var rowsInGroup in EnumerateGroupRowIndices(data, n))
            {
                var perPoint = new List<IReadOnlyList<int>>(rowsInGroup.Count);
                foreach (int r in rowsInGroup)
                    perPoint.Add(new[] { r });
                perTraceLists.Add(perPoint);
            }
            return new PlotSpecRowMapping(perTraceLists);
        }

        // Flat SPLOM (no colour column): one trace, every point maps to its
        // own source row via a single-element inner list.
        var perPointFlat = new List<IReadOnlyList<int>>(n);
        for (int i = 0; i < n; i++)
            perPointFlat.Add(new[] { i });

        return new PlotSpecRowMapping(new[] { perPointFlat });
    }

    // ---------------------------------------------------------------------
    // Assembly — shared between the two build paths
    // ---------------------------------------------------------------------

    /// <summary>
    /// Grouped-SPLOM detection: when <c>SplomData.CategoryLabels</c> is set
    /// AND covers exactly the dataset, the factory splits the SPLOM into
    /// one Plotly trace per distinct label. Otherwise it falls back to the
    /// single-trace rendering used for no-colour SPLOMs.
    /// </summary>
    private static bool IsGroupedShape(SplomData data, int datasetSize)
    {
        var labels = data?.CategoryLabels;
        return labels is { Count: > 0 } && labels.Count == datasetSize;
    }

    /// <summary>
    /// Partition row indices into one bucket per distinct label, preserving
    /// first-seen category order so the resulting traces (and the row
    /// mapping above) line up.
    /// </summary>
    private static List<List<int>> EnumerateGroupRowIndices(SplomData data, int datasetSize)
    {
        var labels = data.CategoryLabels!;
        var groupIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        var buckets = new List<List<int>>();

        for (int i = 0; i < datasetSize; i++)
        {
            // A null label is merged with the empty-string label into one group.
            string label = labels[i] ?? string.Empty;
            // Groups are numbered in first-seen order, so labels "b","a","b" give buckets [0,2]
            // and [1], with "b" as trace 0.
            if (!groupIndex.TryGetValue(label, out int group))
            {
                group = buckets.Count;
                groupIndex[label] = group;
                buckets.Add(new List<int>());
            }
            buckets[group].Add(i);
        }
        return buckets;
    }

    /// <summary>
    /// Result of the shared assembly path used by both <see cref="Build"/> and
    /// <see cref="BuildPlotlySpec"/>: the canonical <see cref="PlotlySpec"/>,
    /// the source data and the resolved titles.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        SplomData Data,
        string XTitle,
        string YTitle,
        string PlotTitle);

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var data = context.DataSource.GetSplomDimensions();
        // Without options, every display flag is on, marker size is 4 and opacity is 0.6.
        var opts = context.Splom ?? new SplomOptions(true, true, true, true, 4d, 0.6);

        (string xTitle, string yTitle, string plotTitle) = ResolveTitles(context);

        // The size is derived the same way as in BuildIdentityRowMapping so both agree on grouped
        // versus flat.
        int datasetSize = data?.Dimensions is { Count: > 0 } dims
            ? (dims[0].Values?.Count ?? 0)
            : 0;
        bool grouped = IsGroupedShape(data, datasetSize);

        var layout = BuildLayout(context, xTitle, yTitle, plotTitle, grouped);

        var spec = new PlotlySpec { Layout = layout };
        // With no dimensions the spec keeps its layout and has no traces or annotations.
        if (data?.Dimensions is null || data.Dimensions.Count == 0)
            return new AssembledSpec(spec, data, xTitle, yTitle, plotTitle);

        foreach (var t in BuildSplomTraces(data, opts, context.ColorScheme))
            spec.Data.Add(t);

        // Correlation needs at least two dimensions; one dimension has no off-diagonal pair.
        if (opts.ShowCorrelation && data.Dimensions.Count > 1)
            AddCorrelationAnnotations(layout, data.Dimensions);

        return new AssembledSpec(spec, data, xTitle, yTitle, plotTitle);
    }

    /// <summary>Axis titles from the data source; the plot title falls back to a default.</summary>
    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (xTitle, yTitle, plotTitle) = context.DataSource.GetAxisTitles();
        // Axis titles default to empty strings; only the plot title gets a fallback text.
        return (xTitle ?? "", yTitle ?? "", string.IsNullOrEmpty(plotTitle) ? "Scatter Plot Matrix" : plotTitle);
    }

    /// <summary>
    /// Layout with scheme colours; the legend is shown only for grouped SPLOMs.
    /// </summary>
    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        string xTitle,
        string yTitle,
        string plotTitle,
        bool grouped)
    {
        var scheme = context.ColorScheme;
        string legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = grouped,
            Margin = new PlotlyMargin()
        };

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) }
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle }
        };

        return layout;
    }

    /// <summary>
    /// SPLOM trace assembly. When the dataset carries no <c>ColorColumn</c>
    /// (or the column is absent), emits a single flat <c>splom</c> trace
    /// over every dimension — the back-compatible path. When the dataset
    /// does carry categorical labels, partitions rows into one trace per
    /// distinct label and assigns each its single solid colour from the
    /// scheme; legend keys mirror the trace names.
    /// </summary>
    private static List<PlotlyTrace> BuildSplomTraces(
        SplomData data, SplomOptions opts, ColorSchemeSpec scheme)
    {
        // Unlike the mapping path, this reads Values without a null check on the first dimension.
        int datasetSize = data.Dimensions.Count > 0 ? data.Dimensions[0].Values.Count : 0;
        if (datasetSize is 0) return new List<PlotlyTrace>();

        // Ungrouped path — single trace, single-colour fill via marker.color.
        if (!IsGroupedShape(data, datasetSize))
        {
            var dims = MaterialiseDimensions(data.Dimensions, takeAll: true, rowIndices: null);
            var resolved = PointSizing.Resolve(datasetSize, PointPlotKind.Splom, opts.MarkerSize);
            var marker = NewMarker(opts, ResolveSeriesColor(scheme, 0), resolved);
            var trace = NewSplomTrace(dims, marker, opts, name: null, showLegend: null);
            PointSizing.ApplyDensityAwareSelectionStyle(trace, resolved);
            return new List<PlotlyTrace> { trace };
        }

        // Grouped path — one trace per label, colour from the scheme in
        // first-seen-label order.
        var traces = new List<PlotlyTrace>();
        // The palette position advances once per group, so group k takes scheme colour k modulo
        // the palette size.
        int palettePosition = 0;
        foreach (var rowsInGroup in EnumerateGroupRowIndices(data, datasetSize))
        {
            // The first row of each bucket carries the bucket's label, since every row in it
            // shares that label.
            string label = data.CategoryLabels![rowsInGroup[0]] ?? string.Empty;
            var dims = MaterialiseDimensions(data.Dimensions, takeAll: false, rowIndices: rowsInGroup);

            // Point sizing is resolved per group from the group's own row count, so a small
            // category can get larger markers than the full dataset would.
            var resolved = PointSizing.Resolve(rowsInGroup.Count, PointPlotKind.Splom, opts.MarkerSize);
            var color = ResolveSeriesColor(scheme, palettePosition);
            var marker = NewMarker(opts, color, resolved);
            var trace = NewSplomTrace(dims, marker, opts, name: label, showLegend: true);
            PointSizing.ApplyDensityAwareSelectionStyle(trace, resolved);
            traces.Add(trace);
            palettePosition++;
        }
        return traces;
    }

    /// <summary>
    /// Builds the per-dimension value lists. When <paramref name="takeAll"/>
    /// is true, the full source arrays land in the dimension unchanged (the
    /// ungrouped path). Otherwise, each dimension's value list is filtered
    /// to just the supplied row indices so Plotly sees a smaller dataset
    /// whose order matches the per-row mapping.
    /// </summary>
    private static List<PlotlyDimension> MaterialiseDimensions(
        IReadOnlyList<SplomDimension> source,
        bool takeAll,
        IReadOnlyList<int>? rowIndices)
    {
        var dims = new List<PlotlyDimension>(source.Count);
        foreach (var d in source)
        {
            List<double> values;
            if (takeAll || rowIndices is null)
            {
                var srcVals = d.Values;
                // The source list is copied, so later edits to the trace values do not touch the
                // data source.
                values = srcVals is null ? new List<double>() : new List<double>(srcVals);
            }
            else
            {
                values = new List<double>(rowIndices.Count);
                var srcVals = d.Values;
                // Values are taken in bucket order, which matches the per-point row lists in the
                // mapping.
                foreach (int r in rowIndices)
                    values.Add(srcVals[r]);
            }
            dims.Add(new PlotlyDimension { Label = d.Label, Values = values });
        }
        return dims;
    }

    private static PlotlyMarker NewMarker(
        SplomOptions opts,
        RgbColor solidColor,
        MarkerSizes sizes)
    {
        return new PlotlyMarker
        {
            Size = sizes.Base,
            Opacity = opts.MarkerOpacity,
            Line = new PlotlyMarkerLine { Color = "#ffffff", Width = sizes.LineWidth },
            Color = PlotlyColorFormatter.ToCss(solidColor)
        };
    }

    /// <summary>Looks up the scheme colour at <paramref name="index"/>, wrapping if needed.</summary>
    private static RgbColor ResolveSeriesColor(ColorSchemeSpec scheme, int index)
    {
        // An empty palette falls back to a single fixed colour for every series.
        if (scheme.SeriesColors.Count <= 0)
            return RgbColor.FromRgb(70, 130, 180);
        // The modulo wraps past the palette end: with 3 colours, index 4 gives colour 1.
        return scheme.SeriesColors[index % scheme.SeriesColors.Count];
    }

    private static PlotlyTrace NewSplomTrace(
        List<PlotlyDimension> dimensions,
        PlotlyMarker marker,
        SplomOptions opts,
        string? name,
        bool? showLegend)
    {
        return new PlotlyTrace
        {
            Type = "splom",
            Dimensions = dimensions,
            Diagonal = new PlotlyTraceDiagonal<bool>(opts.ShowDiagonal),
            ShowUpperHalf = opts.ShowUpperHalf,
            ShowLowerHalf = opts.ShowLowerHalf,
            Marker = marker,
            Name = name,
            ShowLegend = showLegend
        };
    }

    /// <summary>
    /// Writes one annotation per off-diagonal pair onto the layout. Each
    /// annotation's <c>xref</c>/<c>yref</c> references the matching subplot axes
    /// in Plotly's grid (e.g. <c>x2</c>, <c>y3</c>); SPLOM numbers axes
    /// from <c>x</c>/<c>y</c> for the first dimension and <c>xN</c>/<c>yN</c>
    /// thereafter.
    /// </summary>
    private static void AddCorrelationAnnotations(
        PlotlyLayout layout,
        IReadOnlyList<SplomDimension> dimensions)
    {
        layout.Annotations ??= new List<PlotlyAnnotation>();
        int n = dimensions.Count;

        for (int i = 0; i < n; i++)
        {
            // Only pairs with j greater than i are visited, so each pair gets one annotation.
            for (int j = i + 1; j < n; j++)
            {
                double r = ComputePearsonCorrelation(dimensions[i].Values, dimensions[j].Values);
                // Plotly names the first axis "x" and later ones "x2", "x3"; dimension i (from 0)
                // maps to x{i+1} when i is above 0.
                // The "domain" suffix makes 0.5 the centre of the subplot cell rather than a data value.
                string xRef = i == 0 ? "x domain" : $"x{i + 1} domain";
                // j is always above 0 here, so this always produces the numbered form.
                string yRef = j == 0 ? "y domain" : $"y{j + 1} domain";
                layout.Annotations.Add(new PlotlyAnnotation
                {
                    X = 0.5,
                    Y = 0.5,
                    Text = $"r={r.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)}",
                    ShowArrow = false,
                    Font = new PlotlyFont { Size = 10, Color = "#333333" },
                    XRef = xRef,
                    YRef = yRef
                });
            }
        }
    }

    /// <summary>Pearson correlation of two equal-length value lists, ignoring unmatched tails.</summary>
    private static double ComputePearsonCorrelation(IReadOnlyList<double> x, IReadOnlyList<double> y)
    {
        // Only the shared prefix is used when the lists differ in length.
        int n = Math.Min(x.Count, y.Count);
        // Fewer than two points give no defined correlation, so 0 is shown.
        if (n < 2) return 0;

        double sumX = 0, sumY = 0;
        for (int i = 0; i < n; i++) { sumX += x[i]; sumY += y[i]; }
        double meanX = sumX / n;
        double meanY = sumY / n;

        double numerator = 0, denomX = 0, denomY = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = x[i] - meanX;
            double dy = y[i] - meanY;
            numerator += dx * dy;
            denomX += dx * dx;
            denomY += dy * dy;
        }

        double denom = Math.Sqrt(denomX) * Math.Sqrt(denomY);
        // If either list is constant its spread is zero and 0 is returned instead of dividing by
        // zero.
        return denom > 0 ? numerator / denom : 0;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(SplomData data)
    {
        if (data.Dimensions is not { Count: > 0 })
            return Array.Empty<PlotSpecSeries>();

        var list = new List<PlotSpecSeries>(data.Dimensions.Count);
        // One metadata entry is made per dimension, each with the same fixed colour regardless of
        // the scheme.
        foreach (var d in data.Dimensions)
            list.Add(new PlotSpecSeries(d.Label, RgbColor.FromRgb(70, 130, 180)));
        return list;
    }
}
