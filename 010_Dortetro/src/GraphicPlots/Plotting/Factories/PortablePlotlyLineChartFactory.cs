/*
 * Builds a Plotly line chart from the context's numeric scatter series, either as a full PlotSpec
 * or as the bare PlotlySpec. Both entry points call Assemble, which fetches the series, gives each
 * a palette color, computes axis bounds and titles, builds the layout and one trace per drawable
 * series. They then inject a row mapping built from the same series. That mapping skips exactly
 * the points and series that the trace builder skips, so its outer index follows trace order and
 * its inner index follows point order within a trace.
 */
using System.Globalization;
using Dortetro.DataTable.Enums;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly;
using Dortetro.GraphicPlots.Plotly.Models;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Portable Plotly factory for line / scatter charts used by the browser runtime.
/// </summary>
public sealed class PortablePlotlyLineChartFactory : IPlotSpecFactory
{
    public PlotTypes PlotType => PlotTypes.ChartLine;

    /// <summary>
    /// The spec is serialized only after the row mapping is injected, so the JSON carries it. The X
    /// bounds reach only PlotSpecAxes; the layout itself pins just the Y range.
    /// </summary>
    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);
        var rowMapping = BuildRowMapping(assembled.DataSeries);
        assembled.Spec.InjectFromRowMapping(rowMapping);
        return new PlotSpec(
            PlotType,
            assembled.Spec.ToJson(),
            new PlotSpecAxes(
                assembled.XTitle,
                assembled.YTitle,
                assembled.PlotTitle,
                assembled.Range.XMin,
                assembled.Range.XMax,
                assembled.Range.YMin,
                assembled.Range.YMax),
            BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors),
            rowMapping,
            context.ColorScheme);
    }

    /// <summary>
    /// Runs the same pipeline as Build but skips serialization and metadata; the row mapping is
    /// built and injected here but not returned.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        var assembled = Assemble(context);
        assembled.Spec.InjectFromRowMapping(BuildRowMapping(assembled.DataSeries));
        return assembled.Spec;
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetScatterNumericalSeries(-1);
        var pal = context.ColorScheme.SeriesColors;
        var resolvedColors = new Dortetro.Output.Media.RgbColor[dataSeries.Count];
        for (int s = 0; s < dataSeries.Count; s++)
        {
            // Colors cycle through the palette by series index: with three palette colors, series
            // 3 reuses pal[0] and series 4 uses pal[1]. An empty palette gives every series the
            // same fixed RGB color.
            resolvedColors[s] = pal.Count > 0
                ? pal[s % pal.Count]
                : Dortetro.Output.Media.RgbColor.FromRgb(70, 130, 180);
        }

        var range = ComputeAxisRange(dataSeries);
        var (xTitle, yTitle, plotTitle) = ResolveTitles(context);

        var spec = new PlotlySpec { Layout = BuildLayout(context, range, xTitle, yTitle, plotTitle) };

        // resolvedColors keeps one slot per series even when BuildLineTrace returns null, so color
        // indices follow series indices rather than trace indices.
        for (int s = 0; s < dataSeries.Count; s++)
        {
            var trace = BuildLineTrace(
                dataSeries[s],
                resolvedColors[s],
                context.CategoricalXLabels,
                context.XAxisFormat);
            if (trace != null)
            {
                spec.Data.Add(trace);
            }
        }

        // Applied after the traces have been added.
        DateAxisHelper.ApplyIfNeeded(spec, context.XAxisFormat);

        return new AssembledSpec(spec, dataSeries, resolvedColors, range, xTitle, yTitle, plotTitle);
    }

    private static AxisRange ComputeAxisRange(IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        var nonEmpty = dataSeries.Where(s => s.Points != null && s.Points.Count > 0).ToList();
        // With no points in any series, the result is a 0..1 box on both axes.
        if (nonEmpty.Count == 0)
        {
            return new AxisRange(0d, 1d, 0d, 1d);
        }

        var allPoints = nonEmpty.SelectMany(s => s.Points!).ToList();
        // Include 0 in the Y range so the bottom boundary lines up with the X axis
        // (y=0) instead of cutting the chart below the zero crossing.
        // A non-finite Y is drawn as a gap, so it does not count here.
        double yMax = allPoints.Where(p => double.IsFinite(p.Y)).Select(p => p.Y).DefaultIfEmpty(double.NaN).Max();
        double yMin = allPoints.Where(p => double.IsFinite(p.Y)).Select(p => p.Y).DefaultIfEmpty(double.NaN).Min();
        // NaN here means no series has a finite Y; the fallback 0..1 range is then padded to
        // 0..1.05.
        if (double.IsNaN(yMax)) yMax = 1d;
        if (double.IsNaN(yMin)) yMin = 0d;
        if (yMin > 0) yMin = 0;
        // Worked example: finite Y values from 2 to 10 give yMin 0, yPad 10, yMax 10.5, and yMin
        // stays 0. Values from -4 to 6 give yPad 10, yMax 6.5 and yMin -4.5. Padding below is
        // added only when the minimum is negative, so a zero floor stays exactly on the axis line.
        double yPad = yMax - yMin;
        // When every finite Y is zero the span would be 0; using 1 makes yMax 0.05, so the range
        // is not empty.
        if (yPad == 0) yPad = 1;
        yMax += yPad * 0.05;
        if (yMin < 0) yMin -= yPad * 0.05;

        // Only the minimum filters out NaN X values; either bound that ends up NaN falls back to 1
        // for the maximum or 0 for the minimum.
        double xMax = allPoints.Max(p => p.X);
        double xMin = allPoints.Select(p => p.X).Where(x => !double.IsNaN(x)).DefaultIfEmpty(double.NaN).Min();
        if (double.IsNaN(xMax)) xMax = 1d;
        if (double.IsNaN(xMin)) xMin = 0d;

        return new AxisRange(xMin, xMax, yMin, yMax);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (xFromDs, yFromDs, plotFromDs) = context.DataSource.GetAxisTitles();
        var numericNames = context.DataSource.GetNamesFromNumericColumns();
        var categoricalNames = context.DataSource.GetNamesFromCategoricalColumns();

        // Titles from the data source win. Otherwise Y joins every numeric column name and X takes
        // the first categorical column. Example: with no stored titles, numeric columns A and B
        // and categorical column Month, Y is "A, B", X is "Month" and the plot title becomes "A, B
        // vs Month".
        var yTitle = !string.IsNullOrEmpty(yFromDs)
            ? yFromDs
            : (numericNames.Count > 0 ? string.Join(", ", numericNames) : "");
        var xTitle = !string.IsNullOrEmpty(xFromDs)
            ? xFromDs
            : (categoricalNames.Count > 0 ? categoricalNames[0] : "");
        // An X title alone never becomes the plot title; with no Y title the plot title is empty.
        string plotTitle;
        if (!string.IsNullOrEmpty(plotFromDs))
        {
            plotTitle = plotFromDs;
        }
        else if (!string.IsNullOrEmpty(yTitle) && !string.IsNullOrEmpty(xTitle))
        {
            plotTitle = yTitle + " vs " + xTitle;
        }
        else if (!string.IsNullOrEmpty(yTitle))
        {
            plotTitle = yTitle;
        }
        else
        {
            plotTitle = "";
        }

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
        var legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            Margin = new PlotlyMargin()
        };

        // Use the resolved titles, or no title object when empty.
        layout.XAxis = new PlotlyAxis
        {
            Title = !string.IsNullOrEmpty(xTitle) ? new PlotlyTitle { Text = xTitle } : null,
            ShowLine = true,
            ShowGrid = true
        };

        // Only the Y axis gets an explicit range here, taken from the padded bounds of
        // ComputeAxisRange.
        layout.YAxis = new PlotlyAxis
        {
            Title = !string.IsNullOrEmpty(yTitle) ? new PlotlyTitle { Text = yTitle } : null,
            ShowLine = true,
            ShowGrid = true,
            Range = new List<double> { range.YMin, range.YMax }
        };

        // For categorical X-axis, use tickvals and ticktext to map indices to labels
        // Check if this is a categorical axis by checking if labels are provided
        if (context.CategoricalXLabels is { Count: > 0 } labels)
        {
            // Positions and texts are appended in the dictionary's enumeration order, so
            // TickVals[i] and TickText[i] stay paired.
            layout.XAxis.TickVals = new List<double>();
            layout.XAxis.TickText = new List<string>();

            foreach (var kvp in labels)
            {
                layout.XAxis.TickVals.Add(kvp.Key);
                layout.XAxis.TickText.Add(kvp.Value);
            }
        }

        // Add plot title if provided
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
            BgColor = "rgba(255,255,255,0.8)" // Semi-transparent white background
        };

        return layout;
    }

    private static PlotlyTrace? BuildLineTrace(
        ScatterPointSeries series,
        Dortetro.Output.Media.RgbColor color,
        IReadOnlyDictionary<int, string>? categoricalLabels,
        NumericFormat xFormat)
    {
        // Returning null makes Assemble skip the series; BuildRowMapping drops a series under the
        // same conditions, so the two stay aligned.
        if (series.Points == null || series.Points.Count == 0)
        {
            return null;
        }

        var xValues = new List<double>(series.Points.Count);
        var yValues = new List<double?>(series.Points.Count);
        var hoverTexts = new List<string>(series.Points.Count);

        bool xIsDate = DateAxisHelper.IsDateLike(xFormat);

        foreach (var p in series.Points)
        {
            // A non-finite X cannot be placed on the axis. The point is dropped from X, Y and
            // hover text alike, and BuildRowMapping drops it too.
            if (double.IsNaN(p.X) || double.IsInfinity(p.X))
            {
                continue;
            }
            // A missing Y keeps its X slot with a null value, so the hover
            // tooltip still fires for that cell.
            bool isNullY = double.IsNaN(p.Y) || double.IsInfinity(p.Y);

            xValues.Add(p.X);
            yValues.Add(isNullY ? null : p.Y);

            // Resolve the X-axis label for the hover text:
            //   Date-time formats  → X is an OLE automation date, shown as a day.
            //   Otherwise          → X is looked up in CategoricalXLabels,
            //                        falling back to "Category <x>".
            string xDisplay;
            if (xIsDate)
            {
                try
                {
                    // FromOADate throws for values outside the OLE date range; the catch then
                    // shows the raw number in G6 form.
                    var dt = DateTime.FromOADate(p.X);
                    xDisplay = dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
                catch
                {
                    xDisplay = p.X.ToString("G6", CultureInfo.InvariantCulture);
                }
            }
            else
            {
                string? catLabel = null;
                if (categoricalLabels != null)
                {
                    // The cast truncates toward zero, so an X of 2.7 looks up label key 2; a
                    // missing key leaves catLabel null.
                    categoricalLabels.TryGetValue((int)p.X, out catLabel);
                }
                xDisplay = catLabel ?? "Category " + p.X.ToString(CultureInfo.InvariantCulture);
            }

            // Null-Y hover calls out the missing value explicitly.
            hoverTexts.Add(isNullY
                ? $"<b>{series.Name}</b><br>{xDisplay}: (no data)"
                : FormattableString.Invariant($"<b>{series.Name}</b><br>{xDisplay}: {p.Y:G6}"));
        }

        // When every X is non-finite there is nothing to draw, so the series yields no trace.
        if (xValues.Count == 0) return null;

        var colorCss = PlotlyColorFormatter.ToCss(color);

        // The hover template shows only the prebuilt Text for each point, and the empty extra tag
        // hides Plotly's secondary trace-name box. Marker and line share one color so the points
        // match their line.
        var trace = new PlotlyTrace
        {
            Type = "scatter",
            Mode = "lines+markers", // Connect points with lines
            Name = series.Name,
            X = xValues,
            Y = yValues,
            Text = hoverTexts,
            HoverTemplate = "%{text}<extra></extra>",
            Marker = new PlotlyMarker
            {
                Color = colorCss,
                Size = 5
            },
            Line = new PlotlyLine
            {
                Color = colorCss,
                Width = 2
            }
        };

        return trace;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<ScatterPointSeries> dataSeries,
        Dortetro.Output.Media.RgbColor[] colors)
    {
        // Unlike the traces and the row mapping, the metadata keeps one entry for every series,
        // including series with nothing to draw, indexed the same way as colors.
        var list = new List<PlotSpecSeries>(dataSeries.Count);
        for (int s = 0; s < dataSeries.Count; s++)
        {
            list.Add(new PlotSpecSeries(dataSeries[s].Name, colors[s]));
        }

        return list;
    }

    private static PlotSpecRowMapping BuildRowMapping(
        IReadOnlyList<ScatterPointSeries> dataSeries)
    {
        var rows = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);
        foreach (var series in dataSeries)
        {
            // There is one entry per point the trace draws; points whose X was skipped in the
            // trace are skipped here too. The list order follows Points.
            var seriesRows = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);
            if (series.Points != null)
            {
                foreach (var point in series.Points)
                {
                    if (double.IsNaN(point.X) || double.IsInfinity(point.X))
                    {
                        continue;
                    }

                    // A negative SourceRowIndex marks a point with no source row and maps to an
                    // empty array; otherwise each point maps to exactly one row.
                    seriesRows.Add(point.SourceRowIndex >= 0
                        ? new[] { point.SourceRowIndex }
                        : Array.Empty<int>());
                }
            }

            // Series without a trace add no entry, so the outer list stays aligned with the traces.
            if (seriesRows.Count > 0)
            {
                // The inner list has the same length as the trace's X list, because both skip the
                // same points.
                rows.Add(seriesRows);
            }
        }

        return new PlotSpecRowMapping(rows);
    }

    /// <summary>
    /// Internal result of the lifted layout + traces pipeline.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<ScatterPointSeries> DataSeries,
        Dortetro.Output.Media.RgbColor[] ResolvedColors,
        AxisRange Range,
        string XTitle,
        string YTitle,
        string PlotTitle);

    /// <summary>
    /// Holds the padded Y bounds and the unpadded X data bounds from ComputeAxisRange.
    /// </summary>
    private readonly record struct AxisRange(
        double XMin,
        double XMax,
        double YMin,
        double YMax);
}
