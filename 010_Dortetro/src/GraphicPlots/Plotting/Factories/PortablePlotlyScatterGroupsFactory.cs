/*
 * Turns the data source's scatter series into a Plotly scatter spec, with one marker trace per
 * series that has at least one point with finite X. Assemble does the shared work for both entry
 * points: it reads the series, gives each a color, computes the axis bounds, builds the layout and
 * adds the traces. Build and BuildPlotlySpec then build a row mapping with the same point filter,
 * inject it into the spec and turn on brush selection. Build also wraps the JSON, axes, per-series
 * metadata and the mapping into a PlotSpec.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.GraphicPlots.Plotting;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories
{
    /// <summary>
    /// Plotly factory for scatter groups.
    /// Emits one <see cref="PlotlyTrace"/> per <see cref="ScatterPointSeries"/>,
    /// with per-point hover, optional error bars and density-aware marker
    /// selection styling.
    /// </summary>
    public sealed class PortablePlotlyScatterGroupsFactory : IPlotSpecFactory
    {
        public PlotTypes PlotType => PlotTypes.ScatterGroups;

        public PlotSpec Build(PlotSpecContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            var assembled = Assemble(context);
            // The row mapping follows the emitted traces, one entry per plotted point, leaving out
            // points whose X keeps them out of a trace and series that yield no trace.
            PlotSpecRowMapping rowMapping = BuildRowMapping(assembled.DataSeries);
            // Injection and brush selection run on the finished spec, after every trace has been
            // added; BuildPlotlySpec repeats these same steps, so changes to one path belong in
            // the other.
            assembled.Spec.InjectFromRowMapping(rowMapping);
            BrushSelectionHelper.EnableBrushSelection(assembled.Spec);

            return new PlotSpec(
                PlotType,
                assembled.Spec.ToJson(),
                new PlotSpecAxes(assembled.XTitle, assembled.YTitle, assembled.PlotTitle,
                                 assembled.Range.XMin, assembled.Range.XMax,
                                 assembled.Range.YMin, assembled.Range.YMax),
                BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors),
                rowMapping,
                context.ColorScheme);
        }

        /// <summary>
        /// Returns the same Plotly spec as Build, with the row mapping and brush selection applied,
        /// but without JSON, axes or series metadata.
        /// </summary>
        public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            var assembled = Assemble(context);
            PlotSpecRowMapping rowMapping = BuildRowMapping(assembled.DataSeries);
            assembled.Spec.InjectFromRowMapping(rowMapping);
            BrushSelectionHelper.EnableBrushSelection(assembled.Spec);
            return assembled.Spec;
        }

        private static AssembledSpec Assemble(PlotSpecContext context)
        {
            // The order of this list fixes the color index, the trace order and the metadata
            // order.
            IReadOnlyList<ScatterPointSeries> dataSeries = context.DataSource.GetScatterNumericalSeries(-1);
            IReadOnlyList<RgbColor> schemeColors = context.ColorScheme.SeriesColors;

            var resolvedColors = new RgbColor[dataSeries.Count];
            for (int i = 0; i < dataSeries.Count; i++)
            {
                // Colors cycle through the scheme: with 3 scheme colors, series index 3 gets
                // scheme color 0. An empty scheme gives every series the same fixed RGB.
                resolvedColors[i] = schemeColors.Count > 0
                    ? schemeColors[i % schemeColors.Count]
                    : RgbColor.FromRgb(70, 130, 180);
            }

            AxisRange range = ComputeAxisRange(dataSeries);
            (string xTitle, string yTitle, string plotTitle) = ResolveTitles(context);

            // When the context has no options, defaults are built from 8 and 1.
            var opts = context.ScatterGroups ?? new ScatterGroupsOptions(8d, 1d);

            PlotlyLayout layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);
            var spec = new PlotlySpec { Layout = layout };

            // This total counts every point, including those later skipped for non-finite X. The
            // same total goes to every trace, so the trace type depends on the size of the whole
            // plot.
            int totalPointCount = 0;
            for (int i = 0; i < dataSeries.Count; i++) totalPointCount += dataSeries[i].Points?.Count ?? 0;

            for (int i = 0; i < dataSeries.Count; i++)
            {
                PlotlyTrace? trace = BuildScatterTrace(
                    dataSeries[i], resolvedColors[i], opts,
                    context.CategoricalXLabels,
                    totalPointCount);
                // Skipped traces make spec.Data shorter than dataSeries, while resolvedColors
                // stays indexed by input position.
                if (trace != null) spec.Data.Add(trace);
            }

            return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
        }

        /// <summary>
        /// Computes axis bounds with +5% padding on the Y axis.
        /// Honours confidence intervals (positive/negative error Y) when
        /// present.
        /// </summary>
        private static AxisRange ComputeAxisRange(IReadOnlyList<ScatterPointSeries> dataSeries)
        {
            var seriesWithPoints = dataSeries.Where(s => s.Points != null && s.Points.Count > 0).ToList();
            if (seriesWithPoints.Count == 0) return new AxisRange(0, 1, 0, 1);

            // Each bound takes the plotted Y plus or minus its error bar. For example, Y = 10 with
            // PositiveErrorY = 2 reaches 12, and a NaN error counts as no bar.
            double yMax = seriesWithPoints.Max(s => s.Points!.Max(p =>
                double.IsNaN(p.PositiveErrorY) ? PlottedY(p.Y) : (PlottedY(p.Y) + p.PositiveErrorY)));
            double yMin = seriesWithPoints.Min(s => s.Points!.Min(p =>
                double.IsNaN(p.NegativeErrorY) ? PlottedY(p.Y) : (PlottedY(p.Y) - p.NegativeErrorY)));

            if (double.IsNaN(yMax)) yMax = 1;
            if (double.IsNaN(yMin)) yMin = 0;
            // The Y axis always reaches down to zero. If every value is positive, yMin is clamped
            // to 0.
            if (yMin > 0) yMin = 0;

            double yRange = yMax - yMin;
            // A flat range, such as all Y equal to 0, becomes 1, so yMax ends at 0.05 instead of
            // collapsing.
            if (yRange == 0) yRange = 1;
            // Padding is 5% of the range on top, and below only when yMin is negative. For yMin =
            // 0 and yMax = 10 the result is 0 to 10.5. For yMin = -4 and yMax = 6 it is -4.5 to
            // 6.5.
            yMax += yRange * 0.05;
            if (yMin < 0) yMin -= yRange * 0.05;

            var allPoints = seriesWithPoints.SelectMany(s => s.Points!).ToList();
            double xMax = allPoints.Max(p => p.X);
            // NaN is filtered here because Enumerable.Min returns NaN if any X is NaN. The Max
            // call above passes over NaN unless every X is NaN. Infinite X values are not filtered
            // here, unlike in trace building. The X bounds reach only PlotSpecAxes, because
            // BuildLayout sets a range on the Y axis alone.
            double xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
            if (double.IsNaN(xMax)) xMax = 1;
            if (double.IsNaN(xMin)) xMin = 0;

            return new AxisRange(xMin, xMax, yMin, yMax);
        }

        /// <summary>
        /// Mirrors the zeroing of Y in BuildScatterTrace, so the axis covers the values that are
        /// actually drawn.
        /// </summary>
        private static double PlottedY(double y)
        {
            return double.IsNaN(y) || double.IsInfinity(y) ? 0 : y;
        }

        private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
        {
            (string? xTitle, string? yTitle, string? plotTitle) = context.DataSource.GetAxisTitles();
            // Null titles become empty strings, and BuildLayout treats an empty title as no title.
            return (xTitle ?? string.Empty, yTitle ?? string.Empty, plotTitle ?? string.Empty);
        }

        private static PlotlyLayout BuildLayout(
            PlotSpecContext context,
            AxisRange range,
            string xTitle,
            string yTitle,
            string plotTitle)
        {
            ColorSchemeSpec scheme = context.ColorScheme;
            // A null or empty legend title leaves the legend without a title.
            string? legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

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
                    ShowGrid = true,
                },
                YAxis = new PlotlyAxis
                {
                    Title = string.IsNullOrEmpty(yTitle) ? null : new PlotlyTitle { Text = yTitle },
                    ShowLine = true,
                    ShowGrid = true,
                    Range = new List<double> { range.YMin, range.YMax },
                },
            };

            // Categorical tick-label remap: TickVals holds the numeric X
            // positions, TickText the matching category labels. Emitted
            // only when the map is non-empty.
            IReadOnlyDictionary<int, string>? cat = context.CategoricalXLabels;
            if (cat != null && cat.Count > 0)
            {
                layout.XAxis.TickVals = new List<double>();
                layout.XAxis.TickText = new List<string>();
                // Ticks follow the dictionary's enumeration order, and integer keys are widened to
                // double positions.
                foreach (var kv in cat)
                {
                    layout.XAxis.TickVals.Add(kv.Key);
                    layout.XAxis.TickText.Add(kv.Value);
                }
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
                Title = string.IsNullOrEmpty(legendTitle) ? null : new PlotlyTitle { Text = legendTitle },
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
                BgColor = "rgba(255,255,255,0.8)",
            };

            return layout;
        }

        /// <summary>
        /// Returns null when the series has no points or none with finite X. Otherwise the returned
        /// trace has X, Y, hover text and error arrays aligned point for point.
        /// </summary>
        private static PlotlyTrace? BuildScatterTrace(
            ScatterPointSeries series,
            RgbColor color,
            ScatterGroupsOptions opts,
            IReadOnlyDictionary<int, string>? categoricalLabels,
            int totalPointCount)
        {
            // Series without points produce no trace. They are still kept in the metadata, which
            // follows the input order.
            if (series.Points == null || series.Points.Count == 0) return null;

            var xs = new List<double>(series.Points.Count);
            var ys = new List<double>(series.Points.Count);
            var hoverTexts = new List<string>(series.Points.Count);
            var pos = new List<double>(series.Points.Count);
            var neg = new List<double>(series.Points.Count);
            bool hasErrors = false;

            foreach (var p in series.Points)
            {
                // This test must stay identical to the one in BuildRowMapping; otherwise the row
                // mapping no longer lines up with the trace points.
                if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
                // A non-finite Y is drawn at 0 and shown as 0 in the hover text.
                double y = double.IsNaN(p.Y) || double.IsInfinity(p.Y) ? 0 : p.Y;
                xs.Add(p.X);
                ys.Add(y);

                // Map X back to its category label; fall back to a
                // "Category <x>" label when no mapping exists.
                string? category = null;
                // The cast truncates toward zero, so X = 2.7 looks up key 2. Without a match the
                // fallback uses the raw X, giving "Category 2.7". With no dictionary, category
                // stays null until the fallback.
                categoricalLabels?.TryGetValue((int)p.X, out category);
                category ??= "Category " + p.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // G6 formats with up to six significant digits, so 1234567.89 shows as
                // 1.23457E+06. The series name is inserted into the markup as is.
                hoverTexts.Add(FormattableString.Invariant($"<b>{series.Name}</b><br>{category}: {y:G6}"));

                // NaN errors become 0 so every point keeps a slot. Only a positive value on either
                // side sets hasErrors.
                double posErr = double.IsNaN(p.PositiveErrorY) ? 0 : p.PositiveErrorY;
                double negErr = double.IsNaN(p.NegativeErrorY) ? 0 : p.NegativeErrorY;
                pos.Add(posErr);
                neg.Add(negErr);
                if (posErr > 0 || negErr > 0) hasErrors = true;
            }

            // When every point was skipped, the series gets no trace, matching BuildRowMapping
            // dropping it.
            if (xs.Count == 0) return null;

            string colorCss = PlotlyColorFormatter.ToCss(color);

            // Size comes from this trace's kept point count, not from the plot total.
            var markerSize = PointSizing.Resolve(xs.Count, PointPlotKind.ScatterGroups, opts.MarkerSize);

            var trace = new PlotlyTrace
            {
                Type = ScatterRenderMode.MarkerTraceType(totalPointCount, hasErrors),
                Mode = "markers",
                Name = series.Name,
                X = xs,
                Y = ys,
                Text = hoverTexts,
                HoverTemplate = "%{text}<extra></extra>",
                Marker = new PlotlyMarker
                {
                    Color = colorCss,
                    Size = markerSize.Base,
                    Opacity = opts.MarkerOpacity,
                    Line = new PlotlyMarkerLine { Color = "#ffffff", Width = markerSize.LineWidth },
                },
            };
            // Runs after Marker is set, since it works on the finished trace together with the
            // resolved size.
            PointSizing.ApplyDensityAwareSelectionStyle(trace, markerSize);

            if (hasErrors)
            {
                // The arrays hold zeros for points without error values, so they stay aligned with
                // X and Y.
                trace.ErrorY = new PlotlyErrorBar
                {
                    Type = "data",
                    Visible = true,
                    Array = pos,
                    ArrayMinus = neg,
                };
            }

            return trace;
        }

        /// <summary>
        /// One entry per input series, including series with no trace, paired with the color at the
        /// same index.
        /// </summary>
        private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
            IReadOnlyList<ScatterPointSeries> dataSeries,
            RgbColor[] colors)
        {
            var list = new List<PlotSpecSeries>(dataSeries.Count);
            for (int i = 0; i < dataSeries.Count; i++)
            {
                list.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
            }
            return list;
        }

        /// <summary>
        /// Builds the per-(series, point) SourceRowIndex layout.
        /// </summary>
        private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<ScatterPointSeries> dataSeries)
        {
            var outer = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
            foreach (var series in dataSeries)
            {
                var inner = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);
                if (series.Points != null)
                {
                    foreach (var point in series.Points)
                    {
                        if (double.IsNaN(point.X) || double.IsInfinity(point.X)) continue;
                        // A negative SourceRowIndex yields an empty entry, which still keeps the
                        // point's position in the list.
                        inner.Add(point.SourceRowIndex >= 0
                            ? new[] { point.SourceRowIndex }
                            : Array.Empty<int>());
                    }
                }
                // Series with no kept points are dropped, so the outer list matches spec.Data
                // entry for entry.
                if (inner.Count > 0) outer.Add(inner);
            }

            return new PlotSpecRowMapping(outer);
        }

        /// <summary>
        /// Carries Assemble's results, so that Build can reuse the series, colors, range and titles
        /// without reading the data source again.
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
}
