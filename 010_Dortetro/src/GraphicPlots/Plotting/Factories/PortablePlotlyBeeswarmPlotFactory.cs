/*
 * Turns box-style numerical series into a Plotly.js beeswarm spec, working out every point's x
 * position in C# before the spec is sent to the client. Assemble is the shared core: it picks
 * series colors, computes the padded y range and the titles, builds the layout, and adds one
 * marker trace per series. Build and BuildPlotlySpec both call Assemble, attach the row mapping
 * and enable brush selection on the same spec object. Build then serializes it and packages axes,
 * series metadata and the mapping. Within each trace, a point's x is the category argument, plus
 * the series' slot offset from the overlap map, plus either hash jitter (scattergl) or a resolved
 * swarm offset (scatter).
 */
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable Plotly.JS beeswarm factory. Point positions are computed
/// server-side (hash-based jitter for WebGL, swarm resolution for SVG)
/// without any server-side rendering dependency.
/// </summary>
public sealed class PortablePlotlyBeeswarmPlotFactory : IPlotSpecFactory
{
    /// <summary>
    /// Pixel scale for the SVG swarm path. Each subgroup's y spread is mapped onto this many
    /// pixels, and one x-axis unit is taken as this many pixels, so swarm offsets are divided by it
    /// to get back to axis units.
    /// </summary>
    private const double DefaultPixelsPerUnit = 100.0;
    /// <summary>
    /// Compared against the point count over all series, so one choice covers every trace: at or
    /// above it, all traces become scattergl with hash jitter, and below it all use swarm
    /// resolution.
    /// </summary>
    private const int WebGlPointThreshold = 5000;

    public PlotTypes PlotType => PlotTypes.Beeswarm;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);

        // The mapping walks the same series, subgroups and values in the same order as the trace
        // loops, so each point's customdata position lines up with a row set here.
        var rowMapping = BuildRowMapping(assembled.DataSeries);

        // Embed row-index mapping for click-through brushing inside the spec
        // JSON before it is serialized.
        assembled.Spec.InjectFromRowMapping(rowMapping);
        // Brush selection is enabled after the mapping is injected, and both steps mutate the spec
        // before ToJson, so the serialized JSON includes both.
        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);

        var specJson = assembled.Spec.ToJson();

        // The x limits are 0 and the series count from ComputeAxisRange, not the category
        // arguments; the y limits are the padded data range.
        var axes = new PlotSpecAxes(
            assembled.XTitle, assembled.YTitle, assembled.PlotTitle,
            assembled.Range.XMin, assembled.Range.XMax,
            assembled.Range.YMin, assembled.Range.YMax);

        var seriesMetadata = BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors);

        return new PlotSpec(
            PlotType: PlotTypes.Beeswarm,
            PlotlyJson: specJson,
            Axes: axes,
            Series: seriesMetadata,
            RowMapping: rowMapping,
            ColorScheme: context.ColorScheme
        );
    }

    /// <summary>
    /// Runs the same steps as Build but returns the live spec object, with no JSON string, axes
    /// record or series metadata.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);

        // Inject row-mapping metadata for click-through brushing.
        var rowMapping = BuildRowMapping(assembled.DataSeries);
        assembled.Spec.InjectFromRowMapping(rowMapping);

        BrushSelectionHelper.EnableBrushSelection(assembled.Spec);

        return assembled.Spec;
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetBoxNumericalSeries();
        var palette = context.ColorScheme.SeriesColors;

        // Resolve colors: cycle through palette, falling back to steel blue.
        var resolvedColors = new Dortetro.Output.Media.RgbColor[dataSeries.Count];
        for (int i = 0; i < dataSeries.Count; i++)
        {
            // Colors cycle through the palette by series index: with 3 palette colors, series 4
            // gets palette[1]. An empty palette gives every series RGB(70,130,180).
            resolvedColors[i] = palette.Count > 0
                ? palette[i % palette.Count]
                : Dortetro.Output.Media.RgbColor.FromRgb(70, 130, 180);
        }

        // Compute axis range from all data.
        var range = ComputeAxisRange(dataSeries);

        // Resolve titles.
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        // Beeswarm parameters.
        var opts = context.Beeswarm ?? new BeeswarmOptions(6.0, 0.8, 0.0, 1.0, "circle");

        // Build layout.
        var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);

        var spec = new PlotlySpec { Layout = layout };

        // Build per-series traces with pre-computed jitter.
        var overlapMap = BuildOverlapMap(dataSeries);
        // Values in empty or null subgroups count as zero. For example, 4999 points in total keep
        // SVG scatter traces, and 5000 switches every trace to WebGL.
        var totalPoints = CountTotalPoints(dataSeries);
        bool useWebGl = totalPoints >= WebGlPointThreshold;

        for (int si = 0; si < dataSeries.Count; si++)
        {
            var trace = BuildBeeswarmTrace(
                dataSeries[si], si, resolvedColors[si], opts,
                context.CategoricalXLabels, overlapMap, useWebGl);
            // A series with no subgroups, or with only empty ones, yields null and gets no trace.
            // In that case spec.Data holds fewer traces than DataSeries has series.
            if (trace is not null) spec.Data.Add(trace);
        }

        return new AssembledSpec(
            Spec: spec,
            DataSeries: dataSeries,
            ResolvedColors: resolvedColors,
            Range: range,
            XTitle: xTitle,
            YTitle: yTitle,
            PlotTitle: plotTitle
        );
    }

    // ── Range computation ──────────────────────────────────────────────

    private static AxisRange ComputeAxisRange(IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        // Values are pooled across all series and subgroups, so every series shares one y range.
        var yValues = dataSeries
            .SelectMany(s => s.SubGroups ?? Array.Empty<BoxSubGroup>())
            .Where(sg => sg.Values != null && sg.Values.Count > 0)
            .SelectMany(sg => sg.Values)
            .ToList();

        // With no values at all, both axes fall back to 0..1.
        if (yValues.Count == 0) return new AxisRange(0, 1, 0, 1);

        double max = yValues.Max();
        double min = yValues.Min();
        double range = max - min;
        // A spread of zero is widened to 1 so the padding below is non-zero. For example, values
        // all equal to 5 give 4.95..5.05, while values from 2 to 12 (spread 10) give 1.5..12.5.
        if (range == 0) range = 1;

        // 5% padding on each side.
        max += range * 0.05;
        min -= range * 0.05;

        return new AxisRange(
            XMin: 0, XMax: dataSeries.Count,
            YMin: min, YMax: max);
    }

    // ── Title resolution ───────────────────────────────────────────────

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        // Null titles become empty strings, and BuildLayout treats an empty title as absent.
        var (xTitle, yTitle, plotTitle) = context.DataSource.GetAxisTitles();
        return (xTitle ?? "", yTitle ?? "", plotTitle ?? "");
    }

    // ── Layout construction ────────────────────────────────────────────

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        AxisRange range,
        string xTitle,
        string yTitle,
        string plotTitle)
    {
        var scheme = context.ColorScheme;
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        // Only the y range is pinned, to the padded data range; the x range is left to Plotly.
        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin(),

            XAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(xTitle) ? null : new PlotlyTitle { Text = xTitle },
                ShowLine = true,
                ShowGrid = false,
                ZeroLine = false,
            },
            YAxis = new PlotlyAxis
            {
                Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                ShowLine = true,
                ShowGrid = true,
                Range = new List<double> { range.YMin, range.YMax },
            },
        };

        // Position category labels at the data's "argument" positions.
        // Without explicit tickvals, Plotly puts ticks at 0,1,2,... which
        // may not line up with the data arguments.
        if (context.CategoricalXLabels is { Count: > 0 } labels)
        {
            // Tick values and tick texts are filled from the same pairs in the dictionary's
            // enumeration order, so the two lists stay index-aligned.
            layout.XAxis.TickVals = new List<double>();
            layout.XAxis.TickText = new List<string>();
            foreach (var kvp in labels)
            {
                layout.XAxis.TickVals.Add(kvp.Key);
                layout.XAxis.TickText.Add(kvp.Value);
            }
        }

        // The plot title is set only when non-empty, in the scheme's header color.
        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor) }
            };
        }

        // The legend title is dropped when empty, while the legend itself is always present with a
        // translucent white background.
        layout.Legend = new PlotlyLegend
        {
            Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
        };

        return layout;
    }

    // ── Data computation ───────────────────────────────────────────────

    private static int CountTotalPoints(IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        int total = 0;
        foreach (var series in dataSeries)
        {
            if (series.SubGroups is null) continue;
            foreach (var sg in series.SubGroups)
                total += sg.Values?.Count ?? 0;
        }
        return total;
    }

    /// <summary>
    /// Maps each distinct argument to how many series have a subgroup there, and gives each such
    /// series a slot index in series order. For example, if series 0 and 2 both have a subgroup at
    /// argument 1, then map[1] = (2, {0:0, 2:1}). A subgroup counts even when its values are empty.
    /// </summary>
    private static Dictionary<double, (int SeriesAtArg, Dictionary<int, int> SeriesOffsets)> BuildOverlapMap(
        IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        var map = new Dictionary<double, (int SeriesAtArg, Dictionary<int, int> SeriesOffsets)>();
        for (int si = 0; si < dataSeries.Count; si++)
        {
            var series = dataSeries[si];
            if (series.SubGroups is null) continue;

            foreach (var sg in series.SubGroups)
            {
                if (!map.TryGetValue(sg.Argument, out var entry))
                {
                    // The entry is a value tuple, so the incremented count is written back as a
                    // new tuple below. The offsets dictionary is a shared reference, so the
                    // assignment into it persists without a write-back.
                    entry = (0, new Dictionary<int, int>());
                    map[sg.Argument] = entry;
                }
                var offsets = entry.SeriesOffsets;
                // If one series has two subgroups at the same argument, the second overwrites its
                // slot index and the count still rises by two.
                offsets[si] = entry.SeriesAtArg;
                map[sg.Argument] = (entry.SeriesAtArg + 1, offsets);
            }
        }
        return map;
    }

    // ── Trace building (with jitter) ───────────────────────────────────

    /// <summary>
    /// Builds a Plotly scatter trace for one series, with pre-computed
    /// X offsets that replicate the beeswarm layout. The offsets are
    /// computed server-side: from the <see cref="SwarmJitter"/> hash for
    /// WebGL traces, and by swarm resolution for SVG traces.
    /// </summary>
    private static PlotlyTrace? BuildBeeswarmTrace(
        BoxNumericalSeries series,
        int seriesIndex,
        Dortetro.Output.Media.RgbColor color,
        BeeswarmOptions opts,
        IReadOnlyDictionary<int, string>? categoricalLabels,
        Dictionary<double, (int SeriesAtArg, Dictionary<int, int> SeriesOffsets)> seriesAtArg,
        bool useWebGl)
    {
        if (series.SubGroups is null) return null;

        var x = new List<double>();
        var y = new List<double>();
        var text = new List<string>();
        var customData = new List<int>();

        // The marker size is a diameter, so radius is half of it. The collision radius scales the
        // full marker size by the options factor.
        double radius = opts.MarkerSize / 2.0;
        double collisionRadius = opts.MarkerSize * opts.CollisionRadius;

        foreach (var sg in series.SubGroups)
        {
            if (sg.Values is null || sg.Values.Count == 0) continue;

            string catLabel = ResolveCategoryLabel(sg.Argument, categoricalLabels);

            // Get this subgroup's within-argument series offset
            int seriesCount = 1;
            int sOffset = 0;
            // An argument missing from the map is treated as holding one series in slot 0.
            if (seriesAtArg.TryGetValue(sg.Argument, out var meta))
            {
                seriesCount = meta.SeriesAtArg;
                meta.SeriesOffsets.TryGetValue(seriesIndex, out sOffset);
            }

            double arg = sg.Argument;
            double halfOffset;
            double slotHalfWidth;
            if (seriesCount > 1)
            {
                // Series sharing an argument split a 0.8-wide band centered on it. For example,
                // with 3 series at argument 2, the slot width is about 0.2667 and the left edge is
                // 1.6. Slot 0 is then centered at about 1.733 and slot 1 at 2.0, each with a
                // half-width of about 0.133.
                double maxWidth = 0.8;
                double slotWidth = maxWidth / seriesCount;
                double seriesWidth = slotWidth;
                double leftEdge = arg - maxWidth / 2.0;
                double seriesSlotStart = leftEdge + sOffset * slotWidth;
                halfOffset = (seriesSlotStart + seriesWidth / 2.0) - arg;
                slotHalfWidth = seriesWidth / 2.0;
            }
            else
            {
                // A lone series is centered on its argument and gets the whole 0.8 band.
                halfOffset = 0.0;
                slotHalfWidth = 0.4;
            }

            var categoryOffset = arg + halfOffset;
            var ys = sg.Values;
            var rowIndices = sg.SourceRowIndices;

            if (useWebGl)
            {
                // WebGL: apply deterministic per-point X jitter (hash-based,
                // not physics-based). At WebGL scale (>= 5000 points) swarm
                // resolution would be too slow, so hash-based jitter is used
                // to create visual separation while keeping the render instant.
                double localHalf = slotHalfWidth / 0.4;
                // localHalf scales the jitter to the slot: it is 1 for a lone series and about
                // 0.333 when three series share the argument. The jitter is keyed on the point's
                // source row index when there is one, and otherwise on its position i within the
                // subgroup.
                for (int i = 0; i < ys.Count; i++)
                {
                    int rowIdx = rowIndices is not null && i < rowIndices.Count ? rowIndices[i] : -1;
                    int jitterIndex = rowIdx >= 0 ? rowIdx : i;
                    var xOffset = SwarmJitter.Offset(jitterIndex) * localHalf;
                    x.Add(categoryOffset + xOffset);
                    y.Add(ys[i]);
                    text.Add(FormattableString.Invariant(
                        $"<b>{catLabel}</b><br>Value: {ys[i]:G6}<br>Obs: {i + 1}"));
                    // Points with no usable source row carry -1 in customdata.
                    customData.Add(rowIdx);
                }
            }
            else
            {
                // SVG: compute real swarm positions server-side and emit them
                // directly. The maximum swarm half-width is the slot half-width
                // in pixels so the resolver packs points into the available
                // horizontal lane width.
                double yMin = ys.Min();
                // Each subgroup is scaled on its own onto 0..100 pixels. For example, values
                // 10..30 give 5 px per unit, so 20 maps to 50 px. A spread below 1e-12 is treated
                // as 1 so the scale stays finite.
                double yRange = ys.Max() - yMin;
                if (yRange < 1e-12) yRange = 1.0;
                double yScale = DefaultPixelsPerUnit / yRange;
                var yPixels = ys.Select(v => (Value: v, Pixel: (v - yMin) * yScale)).ToList();

                double clientMaxSwarmRadius = collisionRadius;
                // The swarm may spread as wide as the slot half-width in pixels; the lone-series
                // half-width of 0.4 gives 40 px.
                double clientMaxSwarmHalf = slotHalfWidth * DefaultPixelsPerUnit;

                // The center passed is 0.0, so the returned x values are pixel offsets from the
                // category center and not absolute positions.
                var swarmed = PortableBeeswarmSwarmResolver.ResolveSwarm(
                    yPixels,
                    0.0,
                    radius,
                    clientMaxSwarmRadius,
                    clientMaxSwarmHalf);

                // The swarmed result is paired by index with ys and rowIndices. A swarm offset of
                // 20 px becomes 0.2 axis units added to the category position.
                for (int i = 0; i < swarmed.Count; i++)
                {
                    var swarmPx = swarmed[i].Item1; // pixels relative to category center
                    var xPos = categoryOffset + (swarmPx / DefaultPixelsPerUnit);
                    x.Add(xPos);
                    y.Add(ys[i]);
                    text.Add(FormattableString.Invariant(
                        $"<b>{catLabel}</b><br>Value: {ys[i]:G6}<br>Obs: {i + 1}"));
                    var rowIdx = rowIndices is not null && i < rowIndices.Count ? rowIndices[i] : -1;
                    customData.Add(rowIdx);
                }
            }
        }

        // A series whose subgroups were all empty produces no points and therefore no trace.
        if (x.Count == 0) return null;

        var colorCss = PlotlyColorFormatter.ToCss(color);
        // An unnamed series gets a 1-based name, so index 2 becomes "Series 3".
        var name = series.Name ?? $"Series {seriesIndex + 1}";

        // Border width and marker options come straight from BeeswarmOptions; the border line uses
        // the fill color and is omitted when its thickness is zero or less.
        var trace = new PlotlyTrace
        {
            Type = useWebGl ? "scattergl" : "scatter",
            Mode = "markers",
            Name = name,
            X = x,
            Y = y,
            Text = text,
            CustomData = customData,
            Marker = new PlotlyMarker
            {
                Size = opts.MarkerSize,
                Color = colorCss,
                Opacity = opts.MarkerOpacity,
                Symbol = opts.MarkerSymbol,
                Line = opts.MarkerBorderThickness > 0.0
                    ? new PlotlyMarkerLine { Color = colorCss, Width = opts.MarkerBorderThickness }
                    : null,
            },
            HoverTemplate = "%{text}<extra>%{fullData.name}</extra>",
        };

        return trace;
    }

    // ── Helpers ────────────────────────────────────────────────────────

    private static string ResolveCategoryLabel(double argument, IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        // NaN and infinite arguments are caught before the int cast below.
        if (double.IsNaN(argument) || double.IsInfinity(argument))
            return "Group ?";

        // The cast truncates, so argument 2.7 looks up label key 2. If there is no label, the raw
        // value is printed, giving "Group 2.7".
        int categoryIndex = (int)argument;
        if (categoricalLabels is not null && categoricalLabels.TryGetValue(categoryIndex, out var label))
            return label;

        return "Group " + argument.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // ── Artifact registry metadata ─────────────────────────────────────

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BoxNumericalSeries> dataSeries,
        Dortetro.Output.Media.RgbColor[] colors)
    {
        // Metadata is produced for every series in DataSeries, including those that got no trace.
        var list = new List<PlotSpecSeries>(dataSeries.Count);
        for (int i = 0; i < dataSeries.Count; i++)
            list.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        return list;
    }

    /// <summary>
    /// Produces one list per series with one row set per value, in trace point order. Subgroups
    /// with null values add no entries, while empty ones add nothing because they have no values.
    /// </summary>
    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BoxNumericalSeries> dataSeries)
    {
        // Build per-series lists of per-point row sets.
        var points = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (var series in dataSeries)
        {
            var seriesPoints = new List<IReadOnlyList<int>>();
            if (series.SubGroups is not null)
            {
                foreach (var sg in series.SubGroups)
                {
                    if (sg.Values is not null)
                    {
                        for (int i = 0; i < sg.Values.Count; i++)
                        {
                            var rowSet = new List<int>();
                            // A row set holds the source row index only when it exists and is
                            // non-negative; otherwise it stays empty.
                            if (sg.SourceRowIndices is not null && i < sg.SourceRowIndices.Count && sg.SourceRowIndices[i] >= 0)
                                rowSet.Add(sg.SourceRowIndices[i]);
                            seriesPoints.Add(rowSet);
                        }
                    }
                }
            }
            points.Add(seriesPoints);
        }
        return new PlotSpecRowMapping(points);
    }

    // ── Internal records ───────────────────────────────────────────────

    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BoxNumericalSeries> DataSeries,
        Dortetro.Output.Media.RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    /// <summary>
    /// Holds the axis limits from ComputeAxisRange: x is 0 to the series count, and y is the padded
    /// value range.
    /// </summary>
    private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);
}
