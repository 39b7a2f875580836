/*
 * Builds a Plotly stacked-area (stream) chart specification from a PlotSpecContext. Assemble reads
 * the numeric scatter series, gives each a color, computes the Y range from per-X stack sums,
 * resolves titles, builds the layout and adds one stacked line trace per series that has at least
 * one usable point. Build and BuildPlotlySpec both run Assemble and then inject a row mapping
 * built from the same series. Build also packages the JSON, axes, series metadata and color scheme
 * into a PlotSpec. The row mapping skips exactly the series and points that trace building skips,
 * so mapping positions line up with trace and point positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.Output.Media;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.GraphicPlots.Plotly.Models;

namespace Dortetro.GraphicPlots.Plotting.Factories
{
    /// <summary>
    /// Builds a portable Plotly PlotSpec for a stream plot from a PlotSpecContext.
    /// </summary>
    public sealed class PortablePlotlyStreamPlotFactory : IPlotSpecFactory
    {
        public PlotTypes PlotType => PlotTypes.PlotlyStreamPlot;

        public PlotSpec Build(PlotSpecContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            // The row mapping is injected before ToJson is called, so the serialized JSON already
            // contains it; doing it afterwards would leave the returned JSON without the mapping.
            var a = Assemble(context);
            var rowMapping = BuildRowMapping(a.DataSeries);
            a.Spec.InjectFromRowMapping(rowMapping);

            // Axes reports the full computed range, including the X bounds, although the layout
            // itself only fixes the Y range.
            return new PlotSpec(
                PlotType: PlotTypes.PlotlyStreamPlot,
                PlotlyJson: a.Spec.ToJson(),
                Axes: new PlotSpecAxes(a.XTitle, a.YTitle, a.PlotTitle, a.Range.XMin, a.Range.XMax, a.Range.YMin, a.Range.YMax),
                Series: BuildSeriesMetadata(a.DataSeries, a.ResolvedColors),
                RowMapping: rowMapping,
                ColorScheme: context.ColorScheme,
                Metadata: null);
        }

        /// <summary>
        /// Builds the Plotly spec with the source row mapping injected as custom data.
        /// </summary>
        public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            var a = Assemble(context);
            // Same injection as in Build, written as a static call, but the spec object is
            // returned instead of being serialized.
            PlotlySpecCustomDataExtensions.InjectFromRowMapping(a.Spec, BuildRowMapping(a.DataSeries));
            return a.Spec;
        }

        /// <summary>
        /// Bundles everything one Assemble pass produces, so both public entry points share the
        /// same series, colors, range and titles.
        /// </summary>
        private readonly record struct AssembledSpec(
            PlotlySpec Spec,
            IReadOnlyList<ScatterPointSeries> DataSeries,
            RgbColor[] ResolvedColors,
            AxisRange Range,
            string XTitle,
            string YTitle,
            string PlotTitle);

        /// <summary>
        /// Core spec assembly without row mapping: one Scatter trace per series,
        /// mode="lines", stackgroup="one", groupnorm="percent" in percent mode,
        /// fill with a semi-transparent version of the line color.
        /// </summary>
        private static AssembledSpec Assemble(PlotSpecContext context)
        {
            var dataSeries = context.DataSource.GetScatterNumericalSeries(-1);
            var colors = context.ColorScheme.SeriesColors;

            // Colors are indexed by series position, not trace position, so a series that yields
            // no trace does not shift the colors of later series.
            var resolvedColors = new RgbColor[dataSeries.Count];
            for (int i = 0; i < dataSeries.Count; i++)
            {
                // Scheme colors cycle: with 3 colors and 5 series, series 3 and 4 reuse colors 0
                // and 1. An empty scheme gives every series RGB (70,130,180).
                resolvedColors[i] = colors.Count > 0 ? colors[i % colors.Count] : RgbColor.FromRgb(70, 130, 180);
            }

            // Stream options with defaults: fillOpacity=0.4, percentMode=true
            var opts = context.Stream ?? new StreamOptions(0.4, true);

            // The range depends on PercentMode, which must match the groupnorm set on the traces.
            var range = ComputeAxisRange(dataSeries, opts.PercentMode);
            var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

            var layout = BuildLayout(context, range, xTitle, yTitle, plotTitle);
            var spec = new PlotlySpec { Layout = layout };

            for (int i = 0; i < dataSeries.Count; i++)
            {
                var trace = BuildStreamTrace(dataSeries[i], resolvedColors[i], opts, context.CategoricalXLabels);
                if (trace != null) spec.Data.Add(trace);
            }

            // Applied last, to the fully built spec, according to context.XAxisFormat.
            DateAxisHelper.ApplyIfNeeded(spec, context.XAxisFormat);

            return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
        }

        private readonly record struct AxisRange(double XMin, double XMax, double YMin, double YMax);

        /// <summary>
        /// Computes the axis range: stack sums grouped by X, yMin/yMax from accumulated sums with 5% padding.
        /// </summary>
        private static AxisRange ComputeAxisRange(IReadOnlyList<ScatterPointSeries> dataSeries, bool percentMode)
        {
            // Series with null or empty points are dropped. If none remain, the default 0..1 range
            // is used.
            var all = dataSeries.Where(s => s.Points != null && s.Points.Count > 0).ToList();
            if (all.Count == 0) return new AxisRange(0, 1, 0, 1);

            var xSums = new Dictionary<double, double>();
            double sumMax = 0;
            double sumMin = 0;

            foreach (var s in all)
            {
                foreach (var p in s.Points!)
                {
                    // Points with non-finite X are skipped and non-finite Y counts as 0, the same
                    // rules BuildStreamTrace uses when drawing.
                    if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
                    double v = double.IsNaN(p.Y) || double.IsInfinity(p.Y) ? 0 : p.Y;
                    xSums.TryGetValue(p.X, out var cur);
                    cur += v;
                    xSums[p.X] = cur;
                    // sumMax and sumMin start at 0, so the range always includes zero. They follow
                    // running partial sums, not just final totals: at one X, values 5 then -2 give
                    // running sums 5 and 3, so sumMax is 5.
                    if (cur > sumMax) sumMax = cur;
                    if (cur < sumMin) sumMin = cur;
                }
            }

            // Reached when every point has a non-finite X.
            if (xSums.Count == 0) return new AxisRange(0, 1, 0, 1);

            double xMax = xSums.Keys.Max();
            double xMin = xSums.Keys.Min();

            if (percentMode)
            {
                // Percent mode pins Y to 0..100, because groupnorm "percent" scales each X stack
                // to 100.
                return new AxisRange(xMin, xMax, 0, 100);
            }

            // Padding is 5% of the span. sumMin 0 and sumMax 200 give 0..210. sumMin -50 and
            // sumMax 150 give -60..160. A zero span is treated as 1, so the top becomes sumMax +
            // 0.05.
            double range = sumMax - sumMin;
            if (range == 0) range = 1;
            var yMax = sumMax + range * 0.05;
            var yMin = sumMin < 0 ? sumMin - range * 0.05 : sumMin;

            return new AxisRange(xMin, xMax, yMin, yMax);
        }

        private static (string xTitle, string yTitle, string plotTitle) ResolveTitles(PlotSpecContext context)
        {
            var (axisXTitle, axisYTitle, axisPlotTitle) = context.DataSource.GetAxisTitles();
            var numericColumns = context.DataSource.GetNamesFromNumericColumns();
            var categoricalColumns = context.DataSource.GetNamesFromCategoricalColumns();

            // The Y title falls back to all numeric column names joined with ", ". The X title
            // falls back to the first categorical column name.
            var yTitle = !string.IsNullOrEmpty(axisYTitle) ? axisYTitle
                : numericColumns.Count > 0 ? string.Join(", ", numericColumns)
                : "";

            var xTitle = !string.IsNullOrEmpty(axisXTitle) ? axisXTitle
                : categoricalColumns.Count > 0 ? categoricalColumns[0]
                : "";

            string plotTitle;
            // A title built only from the X axis is never used. With no explicit title and no Y
            // title, the plot title stays empty.
            if (!string.IsNullOrEmpty(axisPlotTitle)) plotTitle = axisPlotTitle;
            else if (!string.IsNullOrEmpty(yTitle) && !string.IsNullOrEmpty(xTitle)) plotTitle = $"{yTitle} vs {xTitle}";
            else if (!string.IsNullOrEmpty(yTitle)) plotTitle = yTitle;
            else plotTitle = "";

            return (xTitle, yTitle, plotTitle);
        }

        private static PlotlyLayout BuildLayout(
            PlotSpecContext context,
            AxisRange range,
            string xTitle,
            string yTitle,
            string plotTitle)
        {
            var scheme = context.ColorScheme;
            // The legend title is derived from the color column references.
            var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

            // Only the Y axis gets an explicit range. The X range is left for Plotly to determine.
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
                    Title = !string.IsNullOrEmpty(xTitle) ? new PlotlyTitle { Text = xTitle } : null,
                    ShowLine = true,
                    ShowGrid = true
                },
                YAxis = new PlotlyAxis
                {
                    Title = !string.IsNullOrEmpty(yTitle) ? new PlotlyTitle { Text = yTitle } : null,
                    ShowLine = true,
                    ShowGrid = true,
                    Range = new List<double> { range.YMin, range.YMax }
                }
            };

            // Categorical labels replace the numeric ticks: each key becomes a tick position and
            // its value the tick text, in the dictionary's enumeration order.
            if (context.CategoricalXLabels is { Count: > 0 } labels)
            {
                layout.XAxis.TickVals = new List<double>();
                layout.XAxis.TickText = new List<string>();
                foreach (var kv in labels)
                {
                    layout.XAxis.TickVals.Add(kv.Key);
                    layout.XAxis.TickText.Add(kv.Value);
                }
            }

            // Empty titles are omitted rather than set to blank text.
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
                Title = !string.IsNullOrEmpty(legendTitle) ? new PlotlyTitle { Text = legendTitle } : null,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
                BgColor = "rgba(255,255,255,0.8)"
            };

            return layout;
        }

        /// <summary>
        /// Creates a single stream trace for one series: line color, fillcolor with fillOpacity,
        /// stackgroup "one", groupnorm ("percent" or none), mode "lines".
        /// </summary>
        private static PlotlyTrace? BuildStreamTrace(
            ScatterPointSeries series,
            RgbColor color,
            StreamOptions opts,
            IReadOnlyDictionary<int, string>? categoricalLabels)
        {
            // A series with no points yields no trace, and Assemble simply does not add it.
            if (series.Points == null || series.Points.Count == 0) return null;

            var xs = new List<double>(series.Points.Count);
            var ys = new List<double>(series.Points.Count);
            var hovertexts = new List<string>(series.Points.Count);

            foreach (var p in series.Points)
            {
                // These skip and zero rules must stay identical to those in ComputeAxisRange and
                // BuildRowMapping, or ranges and row mappings drift from the drawn points.
                if (double.IsNaN(p.X) || double.IsInfinity(p.X)) continue;
                double y = double.IsNaN(p.Y) || double.IsInfinity(p.Y) ? 0 : p.Y;
                xs.Add(p.X);
                ys.Add(y);

                string? label = null;
                // Casting X to int truncates it, so X = 2.7 looks up label key 2. A missing label
                // or a missing dictionary gives "Category 2.7", formatted with the invariant
                // culture.
                categoricalLabels?.TryGetValue((int)p.X, out label);
                label ??= "Category " + p.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The hover value is the Y after replacing non-finite values with 0, printed as
                // G6. For example, 1234567 shows as 1.23457E+06.
                hovertexts.Add(System.FormattableString.Invariant($"<b>{series.Name}</b><br>{label}: {y:G6}"));
            }

            // Every point had a non-finite X, so there is nothing to draw.
            if (xs.Count == 0) return null;

            // The line uses the opaque color, while the fill uses the same color with FillOpacity
            // as alpha (0.4 by default).
            string fillColorStr = PlotlyColorFormatter.ToCss(color);
            string fillColorRgba = PlotlyColorFormatter.ToRgba(color, opts.FillOpacity);

            // The shared stackgroup "one" makes every trace stack on the ones before it.
            // HoverTemplate shows only the prepared text and hides Plotly's secondary trace-name
            // box.
            return new PlotlyTrace
            {
                Type = "scatter",
                Mode = "lines",
                Name = series.Name,
                X = xs,
                Y = ys,
                StackGroup = "one",
                GroupNorm = opts.PercentMode ? "percent" : null,
                FillColor = fillColorRgba,
                Text = hovertexts,
                HoverTemplate = "%{text}<extra></extra>",
                Line = new PlotlyLine
                {
                    Color = fillColorStr,
                    Width = 2
                }
            };
        }

        private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
            IReadOnlyList<ScatterPointSeries> dataSeries, RgbColor[] colors)
        {
            // One metadata entry is created per input series, including series that produced no
            // trace.
            var metadata = new List<PlotSpecSeries>(dataSeries.Count);

            for (int i = 0; i < dataSeries.Count; i++)
            {
                metadata.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
            }

            return metadata;
        }

        /// <summary>
        /// Builds PlotSpecRowMapping where rowMapping[traceIndex][pointIndex] = [SourceRowIndex].
        /// </summary>
        private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<ScatterPointSeries> dataSeries)
        {
            var entries = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);

            foreach (var series in dataSeries)
            {
                // Points and series are skipped exactly as BuildStreamTrace skips them, so entry
                // positions keep matching trace and drawn point positions.
                var seriesMapping = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);

                if (series.Points != null)
                {
                    foreach (var point in series.Points)
                    {
                        if (double.IsNaN(point.X) || double.IsInfinity(point.X)) continue;
                        // A negative SourceRowIndex becomes an empty list, which keeps the point's
                        // position in the mapping without naming a row.
                        seriesMapping.Add(point.SourceRowIndex >= 0
                            ? [point.SourceRowIndex]
                            : Array.Empty<int>());
                    }
                }

                // Series with no usable points are left out, just as BuildStreamTrace returns null
                // for them, so entry indices match trace indices.
                if (seriesMapping.Count > 0) entries.Add(seriesMapping);
            }

            return new PlotSpecRowMapping(entries);
        }
    }
}
