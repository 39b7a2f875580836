/*
 * Builds a Plotly violin-plot spec from the box-style numerical series supplied by the context's
 * data source. Assemble does the shared work: it reads the series once, gives each series a color,
 * computes axis ranges and titles, fills in default violin options, and builds the layout plus one
 * violin trace for each series that has values. Build and BuildPlotlySpec both run Assemble,
 * derive a per-sample row mapping from the same series and inject it into the spec. Build then
 * serializes the spec and packages it with axes, series metadata and the mapping, while
 * BuildPlotlySpec returns the unserialized spec object.
 */
using System.Globalization;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable domain-tier Plotly factory for violin plots.
/// Injects FromRow bindings into the generated spec.
/// </summary>
public sealed class PortablePlotlyViolinPlotFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.ViolinPlot;

    /// <summary>
    /// Atomically assembles the <see cref="PlotlySpec"/>, extracts the columnar
    /// metadata, then injects the row mapping. The caller receives a fully
    /// metadata-enriched <see cref="PlotlySpec"/> and a ready-to-cache mapping.
    /// No client re-serialization is needed.
    /// </summary>
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // The mapping is derived from the same series list the traces were built from, so its
        // sample order follows the per-point CustomData order in each trace.
        var rowMapping = BuildRowMapping(assembled.DataSeries);

        // Inject FromRow bindings into the spec before serialization.
        assembled.Spec.InjectFromRowMapping(rowMapping);

        // ToJson runs only after injection, so the serialized JSON already carries the FromRow
        // bindings. The axes record reports the computed numeric ranges, and series metadata pairs
        // each input series with its resolved color by index.
        return new PlotSpec(
            PlotTypes.ViolinPlot,
            assembled.Spec.ToJson(),
            new PlotSpecAxes(
                XAxisTitle: assembled.XTitle,
                YAxisTitle: assembled.YTitle,
                PlotTitle: assembled.PlotTitle,
                XMin: assembled.Range.XMin,
                XMax: assembled.Range.XMax,
                YMin: assembled.Range.YMin,
                YMax: assembled.Range.YMax),
            BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors),
            rowMapping,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Assembles the fully metadata-enriched <see cref="PlotlySpec"/> without
    /// serialising it, so callers can inject further data into the spec object
    /// without a serialize → deserialize round-trip.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        var rowMapping = BuildRowMapping(assembled.DataSeries);
        assembled.Spec.InjectFromRowMapping(rowMapping);

        // Returns the same object Build would serialize, which stays mutable for further
        // injection.
        return assembled.Spec;
    }

    // ------------------------------------------------------------------
    //  Shared assembly
    // ------------------------------------------------------------------

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        // This one list feeds color resolution, range computation, trace building, series metadata
        // and the row mapping, which keeps their indices consistent.
        var dataSeries = context.DataSource.GetBoxNumericalSeries();
        var colors = context.ColorScheme.SeriesColors;
        var resolvedColors = new RgbColor[dataSeries.Count];

        for (var i = 0; i < dataSeries.Count; i++)
        {
            // Palette colors are cycled by series index: with 3 scheme colors and 5 series the
            // indices used are 0, 1, 2, 0, 1. An empty palette gives every series the fixed
            // RGB(70,130,180).
            resolvedColors[i] = colors.Count > 0
                ? colors[i % colors.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        var range = ComputeAxisRange(dataSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        // These defaults apply only when the context carries no violin options. Zero or negative
        // values in any options still hit the fallbacks in BuildViolinTrace.
        var violin = context.Violin ?? new ViolinOptions(
            ShowMeanMarker: false,
            ShowScatterPoints: true,
            ShowInnerBox: false,
            JitterAmount: 0.0,
            ViolinOpacity: 0.8,
            ViolinWidth: 4,
            ScatterOpacity: 0.5);

        var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle, violin);

        var spec = new PlotlySpec { Layout = layout };

        // A series whose BuildViolinTrace result is null adds no trace, so spec.Data can hold
        // fewer traces than there are series.
        for (var i = 0; i < dataSeries.Count; i++)
        {
            var trace = BuildViolinTrace(dataSeries[i], resolvedColors[i], violin, context.CategoricalXLabels);
            if (trace != null)
            {
                spec.Data.Add(trace);
            }
        }

        return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    // ---- Axis helpers ----

    /// <summary>
    /// Computes axis ranges from the numerical data.
    /// X range = 0..number of series. Y range = actual data min/max.
    /// </summary>
    private static AxisRange ComputeAxisRange(IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        // Values from every series are pooled, skipping null sub-group lists and null or empty
        // value lists, so the Y range is shared across all violins.
        var allValues = dataSeries
            .SelectMany(s => s.SubGroups ?? Array.Empty<BoxSubGroup>())
            .Where(sg => sg.Values != null && sg.Values.Count > 0)
            .SelectMany(sg => sg.Values!)
            .ToList();

        if (allValues.Count == 0)
        {
            // With no values at all, both axes fall back to 0..1.
            return new AxisRange(0, 1, 0, 1);
        }

        var yMax = allValues.Max();
        var yMin = allValues.Min();

        // Ensure y-axis includes 0 (standard for violin/box plots).
        // All-positive data gets yMin clamped to 0; mixed/negative keeps actual min.
        if (yMin > 0)
        {
            yMin = 0;
        }
        // Worked example: values 2..10 clamp yMin to 0, so yRange is 10, yMax becomes 10.5 and
        // yMin stays 0. Values -4..6 give yRange 10, yMax 6.5 and yMin -4.5, because only a
        // negative minimum is padded.
        var yRange = yMax - yMin;
        // A zero span only arises when every value is equal and not positive. For all values -3,
        // yRange becomes 1, which gives a range of -3.05..-2.95 instead of a zero-width axis.
        if (yRange == 0)
        {
            yRange = 1;
        }
        yMax += yRange * 0.05;
        if (yMin < 0)
        {
            yMin -= yRange * 0.05;
        }

        // X range: positions 0..n, one per series.
        var xMax = dataSeries.Count;

        // Only the Y range is written into the layout by BuildLayout. The X range is reported only
        // through the returned axes record.
        return new AxisRange(0, xMax, yMin, yMax);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        // Null titles become empty strings, which BuildLayout treats as no title.
        var (xTitle, yTitle, plotTitle) = context.DataSource.GetAxisTitles();

        return (
            xTitle ?? string.Empty,
            yTitle ?? string.Empty,
            plotTitle ?? string.Empty);
    }

    // ---- Layout ----

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle,
        ViolinOptions opts)
    {
        var scheme = context.ColorScheme;
        // The legend title comes from the data source, using the context's color column
        // references.
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        // The plot background follows the scheme's pane color, while the paper background is fixed
        // white.
        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            ViolinMode = "group",
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis
            {
                Title = !string.IsNullOrEmpty(xTitle) ? new PlotlyTitle { Text = xTitle } : null,
                ShowLine = true,
                ShowGrid = true,
            },
            YAxis = new PlotlyAxis
            {
                Title = !string.IsNullOrEmpty(yTitle) ? new PlotlyTitle { Text = yTitle } : null,
                ShowLine = true,
                ShowGrid = true,
                Range = new List<double> { range.YMin, range.YMax },
            },
        };

        var categoricalLabels = context.CategoricalXLabels;
        // When categorical labels exist, the X axis is typed as a category axis so that the string
        // X values of each trace are placed as discrete slots.
        if (categoricalLabels != null && categoricalLabels.Count > 0)
        {
            layout.XAxis.Type = "category";
        }

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) },
            };
        }

        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = !string.IsNullOrEmpty(legendTitle) ? new PlotlyTitle { Text = legendTitle } : null,
        };

        return layout;
    }

    // ---- Trace ----

    private static PlotlyTrace? BuildViolinTrace(
        BoxNumericalSeries series,
        RgbColor color,
        ViolinOptions opts,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        // A series with no sub-groups produces no trace.
        if (series.SubGroups == null || series.SubGroups.Count == 0)
        {
            return null;
        }

        // Flatten all sub-group values into a single array with per-point category labels.
        // Each raw observation is treated as a distinct sample (Plotly computes
        // the KDE across all points in the array). Per-point X labels ensure
        // empty subGroups (non-factor-set combinations) don't shift violins.
        var allValues = new List<double>();
        var allXLabels = new List<string>();
        var allRowIndices = new List<int>();

        foreach (var subGroup in series.SubGroups)
        {
            if (subGroup.Values == null || subGroup.Values.Count == 0)
            {
                continue;
            }

            var categoryLabel = ResolveCategoryLabel(subGroup.Argument, categoricalLabels);
            for (var vi = 0; vi < subGroup.Values.Count; vi++)
            {
                allValues.Add(subGroup.Values[vi]);
                allXLabels.Add(categoryLabel);

                // A missing or too-short SourceRowIndices list yields -1. A value is still added
                // in that case, so CustomData stays one-to-one with Y and X.
                var rowIdx = subGroup.SourceRowIndices != null && vi < subGroup.SourceRowIndices.Count
                    ? subGroup.SourceRowIndices[vi]
                    : -1;
                allRowIndices.Add(rowIdx);
            }
        }

        // This covers series whose sub-groups all had null or empty values.
        if (allValues.Count == 0)
        {
            return null;
        }

        var colorCss = PlotlyColorFormatter.ToCss(color);

        // With scatter points on, every point is drawn with the requested jitter, or 0.3 if it is
        // not positive. With scatter points off, only outliers are drawn and jitter is 0. A
        // BarWidth that is not positive becomes null, and marker size falls back to 4 when the
        // option is not positive.
        var trace = new PlotlyTrace
        {
            Type = "violin",
            Name = series.Name,
            Y = allValues,
            X = allXLabels,
            Points = opts.ShowScatterPoints ? "all" : "outliers",
            Jitter = opts.ShowScatterPoints
                ? (opts.JitterAmount > 0 ? opts.JitterAmount : 0.3)
                : 0.0,
            PointPos = 0.0,
            ScaleMode = "width",
            MeanLine = opts.ShowMeanMarker ? new PlotlyMeanLine { Visible = true } : null,
            Opacity = opts.ViolinOpacity > 0 ? opts.ViolinOpacity : 0.8,
            BarWidth = opts.ViolinWidth > 0 ? opts.ViolinWidth : null,
            Marker = new PlotlyMarker
            {
                Color = colorCss,
                Size = opts.ScatterMarkerSize > 0 ? opts.ScatterMarkerSize : 4,
                Opacity = opts.ScatterOpacity > 0 ? opts.ScatterOpacity : 0.5,
                Line = new PlotlyMarkerLine { Color = "#ffffff", Width = 0.5 },
            },
            Line = new PlotlyLine { Color = colorCss },
            CustomData = allRowIndices,
        };

        // The inner-box option sets the trace's Mean to a visible mean line, independently of the
        // MeanLine set from ShowMeanMarker.
        if (opts.ShowInnerBox)
        {
            trace.Mean = new PlotlyMeanLine { Visible = true };
        }

        return trace;
    }

    private static string ResolveCategoryLabel(double argument, IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        // NaN and infinite arguments cannot be cast to a defined int, so they get a fixed
        // placeholder label.
        if (double.IsNaN(argument) || double.IsInfinity(argument))
        {
            return "Category ?";
        }

        // The cast truncates toward zero. For example, 2.7 becomes 2, so with labels {2: "Low"}
        // the result is "Low", and without an entry for key 2 it is "Category 2".
        var iArg = (int)argument;

        if (categoricalLabels != null && categoricalLabels.TryGetValue(iArg, out var label))
        {
            return label;
        }

        return "Category " + iArg.ToString(CultureInfo.InvariantCulture);
    }

    // ------------------------------------------------------------------
    //  Shared helpers
    // ------------------------------------------------------------------

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BoxNumericalSeries> dataSeries,
        RgbColor[] colors)
    {
        // One entry is created per input series, including series that produced no trace, paired
        // with the resolved color at the same index.
        var series = new List<PlotSpecSeries>(dataSeries.Count);

        for (var i = 0; i < dataSeries.Count; i++)
        {
            series.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        }

        return series;
    }

    /// <summary>
    /// Carries everything one Assemble pass produced, so Build can reuse the series, colors, range
    /// and titles without recomputing them.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BoxNumericalSeries> DataSeries,
        RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);

    /// <summary>
    /// The result holds one list per series and one inner list per sample, each with zero or one
    /// source row.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        // Mirrors the CustomData built in BuildViolinTrace for the zero-refetch default view.
        // Each raw observation is a distinct sample; unknown rows get an empty list.
        var perSeriesMappings = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);

        foreach (var series in dataSeries)
        {
            var sampleRows = new List<IReadOnlyList<int>>();

            // A series with null sub-groups still gets an entry, an empty sample list, so the
            // per-series positions match the input series.
            if (series.SubGroups is not null)
            {
                foreach (var subGroup in series.SubGroups)
                {
                    // Empty value lists need no skip here because the loop below adds nothing for
                    // them. The samples therefore line up with the points BuildViolinTrace
                    // emitted.
                    if (subGroup.Values is null)
                    {
                        continue;
                    }

                    for (var i = 0; i < subGroup.Values.Count; i++)
                    {
                        var partRows = new List<int>();
                        // A missing or negative index gives an empty list where the trace stored
                        // -1. For example, indices [7, -1] with three values map to [[7], [], []].
                        if (subGroup.SourceRowIndices is not null
                            && i < subGroup.SourceRowIndices.Count
                            && subGroup.SourceRowIndices[i] >= 0)
                        {
                            partRows.Add(subGroup.SourceRowIndices[i]);
                        }

                        sampleRows.Add(partRows);
                    }
                }
            }

            perSeriesMappings.Add(sampleRows);
        }

        return new PlotSpecRowMapping(perSeriesMappings);
    }
}
