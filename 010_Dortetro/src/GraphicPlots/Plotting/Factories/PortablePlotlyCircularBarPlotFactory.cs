/*
 * Turns the bar series from the data source into a Plotly "barpolar" chart of stacked bars placed
 * clockwise around a circle, one trace per non-empty series. Both Build and BuildPlotlySpec run
 * Assemble, which fetches the series, gives each one a color and builds the layout and traces, and
 * then both inject a row mapping built by the same empty-series rule. Build also serializes the
 * spec and wraps it with axis bounds, per-series metadata and the color scheme. Each call fetches
 * the data again, so nothing is shared between calls.
 */
using System.Globalization;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

public sealed class PortablePlotlyCircularBarPlotFactory : IPlotSpecFactory
{
    public Enums.PlotTypes PlotType => Enums.PlotTypes.CircularBar;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // Row mapping skips series whose trace was skipped for having no points, so its outer
        // index follows trace order.
        var rowMapping = BuildRowMapping(assembled.DataSeries);
        // The mapping must be injected before ToJson below, or the serialized spec would not carry
        // the source-row links for each bar.
        assembled.Spec.InjectFromRowMapping(rowMapping);

        // The X range is fixed at 0 to 1 and not taken from the data, while YMin and YMax come
        // from the options, not from the point values.
        return new PlotSpec(
            Enums.PlotTypes.CircularBar,
            assembled.Spec.ToJson(),
            new PlotSpecAxes(
                XAxisTitle: assembled.XTitle,
                YAxisTitle: assembled.YTitle,
                PlotTitle: assembled.PlotTitle,
                XMin: 0.0,
                XMax: 1.0,
                YMin: assembled.YMin,
                YMax: assembled.YMax),
            BuildSeriesMetadata(assembled.DataSeries, assembled.ResolvedColors),
            RowMapping: rowMapping,
            ColorScheme: context.ColorScheme);
    }

    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var assembled = Assemble(context);
        // This repeats Build's mapping step, so both entry points return a spec with the same
        // injected mapping.
        assembled.Spec.InjectFromRowMapping(BuildRowMapping(assembled.DataSeries));
        return assembled.Spec;
    }

    // ---------------------------------------------------------------
    // Core assembly -- single source of truth for the trace list,
    // layout, and resolved color palette. Build() and BuildPlotlySpec()
    // both delegate here.
    // ---------------------------------------------------------------

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        var dataSeries = context.DataSource.GetBarNumericalSeries();
        var palette = context.ColorScheme.SeriesColors;

        // Colors cycle through the palette by series index: with 3 palette colors and 5 series,
        // the indices are 0, 1, 2, 0, 1. An empty palette gives every series RGB(70,130,180).
        var resolvedColors = new RgbColor[dataSeries.Count];
        for (var i = 0; i < dataSeries.Count; i++)
        {
            resolvedColors[i] = palette.Count > 0
                ? palette[i % palette.Count]
                : RgbColor.FromRgb(70, 130, 180);
        }

        var titles = ResolveTitles(context);
        var (xTitle, yTitle, plotTitle) = (titles.XTitle, titles.YTitle, titles.PlotTitle);

        // When the context carries no circular-bar options, this fixed default record is used, so
        // opts is never null below.
        var opts = context.CircularBar ?? new CircularBarOptions(0.3, 270.0, 5, true, true, true, 1.0, 2.0, 0.0, 1.0);
        var layout = BuildLayout(context, opts, plotTitle);
        var spec = new PlotlySpec { Layout = layout };

        // Traces are added in series order, but a series with no points returns null and is
        // skipped, so spec.Data can hold fewer entries than dataSeries.
        for (var i = 0; i < dataSeries.Count; i++)
        {
            var trace = BuildBarPolarTrace(
                dataSeries[i], resolvedColors[i], opts, context.CategoricalXLabels);
            if (trace != null)
            {
                spec.Data.Add(trace);
            }
        }

        return new AssembledSpec(spec, dataSeries, resolvedColors, opts.YMin, opts.YMax, xTitle, yTitle, plotTitle);
    }

    private static (string XTitle, string YTitle, string PlotTitle) ResolveTitles(PlotSpecContext context)
    {
        var (x, y, t) = context.DataSource.GetAxisTitles();
        // Null titles become empty strings, which lets later code test them with IsNullOrEmpty.
        return (x ?? "", y ?? "", t ?? "");
    }

    private static PlotlyLayout BuildLayout(
        PlotSpecContext context,
        CircularBarOptions opts,
        string plotTitle)
    {
        var scheme = context.ColorScheme;
        var galleryLegendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var radialAxis = new PlotlyRadialAxis
        {
            Visible = opts.ShowGridLines,
            ShowGrid = opts.ShowGridLines,
            GridColor = "#e0e0e0"
        };

        // The radial tick step spreads the range evenly over the grid lines, for example YMin 0,
        // YMax 100 and 5 lines give a DTick of 20. A zero or negative count, or a range that is
        // not positive, leaves DTick unset, which also avoids dividing by zero.
        if (opts.GridLineCount > 0)
        {
            var range = opts.YMax - opts.YMin;
            if (range > 0)
            {
                radialAxis.DTick = range / opts.GridLineCount;
            }
        }

        // BarGap is divided by 100, so an option of 2.0 becomes 0.02. The angular axis runs
        // clockwise from StartAngle, and InnerRadiusFraction sets the size of the empty center
        // hole.
        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(scheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = true,
            BarMode = "stack",
            BarGap = opts.BarGap / 100.0,
            Margin = new PlotlyMargin(),
            Polar = new PlotlyPolarLayout
            {
                RadialAxis = radialAxis,

                AngularAxis = new PlotlyAngularAxis
                {
                    Type = "category",
                    Direction = "clockwise",
                    Rotation = opts.StartAngle,
                    ShowGrid = true,
                    GridColor = "#e0e0e0",
                    ShowTickLabels = opts.ShowCategoryLabels
                },
                Hole = opts.InnerRadiusFraction
            }
        };

        // A title is only added when there is text, so an empty title leaves no title block in the
        // layout.
        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont
                {
                    Color = PlotlyColorFormatter.ToCss(scheme.HeaderColor)
                }
            };
        }

        // The legend is always styled, but it gets a title only when the data source returns a
        // non-empty legend title.
        layout.Legend = new PlotlyLegend
        {
            Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(scheme.LegendColor) },
            BgColor = "rgba(255,255,255,0.8)",
            Title = !string.IsNullOrEmpty(galleryLegendTitle)
                ? new PlotlyTitle { Text = galleryLegendTitle }
                : null
        };

        return layout;
    }

    private static PlotlyTrace? BuildBarPolarTrace(
        BarPointSeries series,
        RgbColor color,
        CircularBarOptions opts,
        IReadOnlyDictionary<int, string>? categoricalLabels)
    {
        // Returning null tells Assemble to skip this series, and BuildRowMapping uses the same
        // test so the two stay aligned.
        if (series.Points == null || series.Points.Count == 0)
        {
            return null;
        }

        var rValues = new List<double>(series.Points.Count);
        var thetaValues = new List<string>(series.Points.Count);

        foreach (var pt in series.Points)
        {
            // Replace NaN and infinity with zero so Plotly can still draw the bar.
            var r = double.IsNaN(pt.Y) || double.IsInfinity(pt.Y) ? 0.0 : pt.Y;
            rValues.Add(r);

            // pt.X holds the category index as a double.
            // Angular axis type="category" requires a string category value.
            string? label = null;
            // pt.X is cast to int for the lookup, which truncates it. With labels {2: "North"}, X
            // = 2.0 gives "North". A missing key or a null dictionary leaves label null, so the
            // fallback gives "Category 2".
            categoricalLabels?.TryGetValue((int)pt.X, out label);
            label ??= "Category " + pt.X.ToString(CultureInfo.InvariantCulture);
            thetaValues.Add(label);
        }

        var cssColor = PlotlyColorFormatter.ToCss(color);

        // The hover shows the category in bold, then r to four decimal places, with the series
        // name in the side box.
        var trace = new PlotlyTrace
        {
            Type = "barpolar",
            Name = series.Name,
            R = rValues,
            Theta = thetaValues,
            Marker = new PlotlyMarker
            {
                Color = cssColor,
                Line = new PlotlyMarkerLine
                {
                    Color = "#ffffff",
                    Width = 0.5
                }
            },
            Opacity = opts.BarOpacity,
            HoverTemplate = "<b>%{theta}</b><br>%{r:.4f}<extra>%{fullData.name}</extra>"
        };

        if (opts.ShowValueLabels)
        {
            // The value labels reuse the cleaned radial values, so a NaN point is shown as 0.
            trace.Text = rValues;
            trace.TextPosition = "outside";
        }

        return trace;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<BarPointSeries> dataSeries, RgbColor[] colors)
    {
        var list = new List<PlotSpecSeries>(dataSeries.Count);

        for (var i = 0; i < dataSeries.Count; i++)
        {
            // There is one metadata entry for every series, including series that got no trace, so
            // these indices follow dataSeries rather than spec.Data.
            list.Add(new PlotSpecSeries(dataSeries[i].Name, colors[i]));
        }

        return list;
    }

    private static PlotSpecRowMapping BuildRowMapping(IReadOnlyList<BarPointSeries> dataSeries)
    {
        // The outer list has one entry per drawn trace and the inner list one entry per point,
        // each holding that point's source rows. For example, points with SourceRowIndex 4 and -1
        // give [[4], []].
        var mapping = new List<IReadOnlyList<IReadOnlyList<int>>>(dataSeries.Count);

        foreach (var series in dataSeries)
        {
            // Series with no points give no trace, so they get no entry either.
            if (series.Points == null || series.Points.Count == 0)
            {
                continue;
            }

            var seriesMap = new List<IReadOnlyList<int>>(series.Points?.Count ?? 0);

            if (series.Points != null)
            {
                foreach (var pt in series.Points)
                {
                    seriesMap.Add(pt.SourceRowIndex >= 0
                        ? new[] { pt.SourceRowIndex }
                        : Array.Empty<int>());
                }
            }

            mapping.Add(seriesMap);
        }

        return new PlotSpecRowMapping(mapping);
    }

    /// <summary>
    /// This carries what Assemble built back to Build, including the full series list and colors
    /// that the metadata needs.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec Spec,
        IReadOnlyList<BarPointSeries> DataSeries,
        RgbColor[] ResolvedColors,
        double YMin,
        double YMax,
        string XTitle,
        string YTitle,
        string PlotTitle);
}
