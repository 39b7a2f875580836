using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dortetro.GraphicPlots.Enums;
using Dortetro.GraphicPlots.Plotly.Models;
using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// Cross-platform waffle-chart factory (<see cref="PlotTypes.WaffleChart"/>) rendering a
/// 10×10 grid as a heatmap. Options come from <see cref="PlotSpecContext.Waffle"/>; when
/// that is null the defaults apply (<c>cornerRadius = 2.0</c>, percentage labels on).
/// </summary>
public sealed class PortablePlotlyWaffleChartFactory : IPlotSpecFactory
{
    /// <summary>
    /// Spec is null when there are no positive slices, so callers must handle a missing Plotly spec
    /// while slices and colors stay valid.
    /// </summary>
    private readonly record struct AssembledSpec(
        PlotlySpec? Spec,
        IReadOnlyList<WaffleSlice> Slices,
        RgbColor[] ResolvedColors,
        string PlotTitle);

    /// <summary>
    /// The grid is always GridSize × GridSize, so allocation always targets 100 cells and the axes
    /// span 0 to 10.
    /// </summary>
    private const int GridSize = 10;

    public PlotTypes PlotType => PlotTypes.WaffleChart;

    public PlotSpec Build(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        AssembledSpec assembled = Assemble(context);

        PlotlySpec? effectiveSpec = assembled.Spec;

        // Without slice data there is no Plotly spec; the serialized spec is then empty.
        return new PlotSpec(
            PlotType: PlotTypes.WaffleChart,
            PlotlyJson: effectiveSpec?.ToJson() ?? string.Empty,
            Axes: new PlotSpecAxes(
                XAxisTitle: string.Empty,
                YAxisTitle: string.Empty,
                PlotTitle: assembled.PlotTitle,
                XMin: 0,
                XMax: GridSize,
                YMin: 0,
                YMax: GridSize),
            Series: BuildSeriesMetadata(assembled.Slices, assembled.ResolvedColors),
            RowMapping: PlotSpecRowMapping.Empty,
            ColorScheme: context.ColorScheme);
    }

    /// <summary>
    /// Returns null when there are no positive slices, despite the non-nullable return type.
    /// </summary>
    public PlotlySpec BuildPlotlySpec(PlotSpecContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        AssembledSpec assembled = Assemble(context);
        return assembled.Spec;
    }

    private static AssembledSpec Assemble(PlotSpecContext context)
    {
        IReadOnlyList<WaffleSlice> allSlices = context.DataSource.GetWaffleSlices();
        // Drop slices without a positive value; otherwise the legend shows entries
        // with no matching cells on the grid.
        IReadOnlyList<WaffleSlice> slices = allSlices.Count == 0
            ? allSlices
            : allSlices.Where(s => s.Value > 0).ToList();

        // Without explicit options the record defaults apply.
        WaffleOptions opts = context.Waffle ?? new WaffleOptions();

        string plotTitle = context.DataSource.GetAxisTitles().Item3 ?? string.Empty;

        IReadOnlyList<RgbColor> scheme = context.ColorScheme.SeriesColors;
        var colors = new RgbColor[slices.Count];
        for (int i = 0; i < slices.Count; i++)
        {
            // Colors cycle through the scheme by index; with an empty scheme every slice falls
            // back to the same gray.
            colors[i] = scheme.Count > 0
                ? scheme[i % scheme.Count]
                : RgbColor.FromRgb(117, 117, 117);
        }

        // No slices or no positive total: return without a Plotly spec.
        double totalValue = 0;
        foreach (WaffleSlice s in slices) totalValue += s.Value;

        if (slices.Count == 0 || totalValue <= 0)
        {
            return new AssembledSpec(
                Spec: null,
                Slices: slices,
                ResolvedColors: colors,
                PlotTitle: plotTitle);
        }

        // The layout is built before annotations, because AddPercentageAnnotations appends to its
        // annotation list.
        PlotlyLayout layout = BuildLayout(context, opts, plotTitle);

        var spec = new PlotlySpec
        {
            Layout = layout,
        };

        // Allocate cells proportionally, then build the 10×10 heatmap matrices.
        int[] cellCounts = AllocateCells(slices, totalValue);
        (double[][] zMatrix, string[][] textMatrix) = BuildMatrices(slices, cellCounts);

        // The heatmap scales z to the indices actually present, so the colorscale covers only
        // the slices from the first to the last one that received cells.
        int firstUsed = Array.FindIndex(cellCounts, c => c > 0);
        int lastUsed = Array.FindLastIndex(cellCounts, c => c > 0);
        List<object[]> colorscale = BuildColorscale(colors[firstUsed..(lastUsed + 1)]);

        var heatmapTrace = new PlotlyTrace
        {
            Type = "heatmap",
            Z = zMatrix,
            X = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 },
            Y = new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 },
            Text = textMatrix,
            HoverInfo = "text",
            ColorScale = colorscale,
            ShowScale = false,
            XGap = opts.SquareGap,
            YGap = opts.SquareGap,
            HoverTemplate = "<b>%{text}</b><extra></extra>",
        };

        // When any slice carries source rows, map each grid cell to the source rows
        // of its slice.
        bool anySliceHasRows = false;
        // A single slice with rows is enough to attach per-cell row data; slices without rows then
        // map to empty arrays.
        for (int i = 0; i < slices.Count; i++)
        {
            IReadOnlyList<int>? cand = slices[i].SourceRowIndices;
            if (cand is { Count: > 0 })
            {
                anySliceHasRows = true;
                break;
            }
        }
        if (anySliceHasRows)
        {
            heatmapTrace.CustomData = BuildWaffleCellRowIndices(slices, zMatrix);
        }

        spec.Data.Add(heatmapTrace);

        if (opts.ShowPercentageLabels)
        {
            AddPercentageAnnotations(layout, slices, totalValue, colors);
        }

        return new AssembledSpec(
            Spec: spec,
            Slices: slices,
            ResolvedColors: colors,
            PlotTitle: plotTitle);
    }

    /// <summary>
    /// Proportional cell allocation with the rounding remainder anchored on the
    /// largest slice.
    /// </summary>
    private static int[] AllocateCells(IReadOnlyList<WaffleSlice> slices, double totalValue)
    {
        int gridSize2 = GridSize * GridSize;
        var exactCounts = new double[slices.Count];
        var roundedCounts = new int[slices.Count];

        for (int i = 0; i < slices.Count; i++)
        {
            // totalValue is positive here, so no division by zero; example: values 3 and 1 give
            // exact counts 75 and 25.
            double proportion = slices[i].Value / totalValue;
            exactCounts[i] = proportion * gridSize2;
            roundedCounts[i] = (int)Math.Round(exactCounts[i]);
        }

        int totalAllocated = 0;
        for (int i = 0; i < roundedCounts.Length; i++) totalAllocated += roundedCounts[i];

        // Independent rounding can miss 100; example: three equal slices round to 33 each, leaving
        // a remainder of 1.
        int remainder = gridSize2 - totalAllocated;
        if (remainder != 0 && roundedCounts.Length > 0)
        {
            // Anchor the rounding remainder on the largest slice so the legend's
            // top entry visually owns the largest block.
            int largestIndex = 0;
            for (int i = 1; i < roundedCounts.Length; i++)
            {
                // Ties keep the earliest index, so the first of several equally large slices
                // absorbs the remainder.
                if (roundedCounts[i] > roundedCounts[largestIndex]) largestIndex = i;
            }
            // A negative remainder shrinks the largest slice instead, keeping the cell total at
            // exactly 100.
            roundedCounts[largestIndex] += remainder;
        }

        return roundedCounts;
    }

    /// <summary>
    /// Fills the grid row by row, assigning each cell its slice index and the
    /// slice label as hover text.
    /// </summary>
    private static (double[][] zMatrix, string[][] textMatrix) BuildMatrices(
        IReadOnlyList<WaffleSlice> slices,
        int[] cellCounts)
    {
        var zMatrix = new double[GridSize][];
        var textMatrix = new string[GridSize][];
        for (int row = 0; row < GridSize; row++)
        {
            zMatrix[row] = new double[GridSize];
            textMatrix[row] = new string[GridSize];
        }

        int currentSlice = 0;
        int cellsFilledInSlice = 0;

        // Cells fill row-major in slice order, so each slice forms one contiguous run across rows.
        for (int row = 0; row < GridSize; row++)
        {
            for (int col = 0; col < GridSize; col++)
            {
                // The while loop skips slices with zero cells, so a later slice is not blocked by
                // an empty one.
                while (currentSlice < cellCounts.Length && cellsFilledInSlice >= cellCounts[currentSlice])
                {
                    currentSlice++;
                    cellsFilledInSlice = 0;
                }

                // Cells left after all counts are used keep z = 0 and null text; with exact
                // allocation there are none.
                if (currentSlice < slices.Count)
                {
                    zMatrix[row][col] = currentSlice;
                    textMatrix[row][col] = slices[currentSlice].Label;
                    cellsFilledInSlice++;
                }
            }
        }

        return (zMatrix, textMatrix);
    }

    /// <summary>
    /// Source-row indices per cell, as an <c>int</c>[][][] in the same 10×10 grid
    /// shape as the heatmap; each cell holds the source rows of its slice.
    /// </summary>
    private static int[][][] BuildWaffleCellRowIndices(IReadOnlyList<WaffleSlice> slices, double[][] zMatrix)
    {
        var perSlice = new int[slices.Count][];
        for (int i = 0; i < slices.Count; i++)
        {
            // Arrays are reused as they are and other lists are copied, so every cell of a slice
            // shares one array.
            perSlice[i] = slices[i].SourceRowIndices is { } indices
                ? (indices as int[] ?? indices.ToArray())
                : Array.Empty<int>();
        }

        var grid = new int[GridSize][][];
        for (int row = 0; row < GridSize; row++)
        {
            grid[row] = new int[GridSize][];
            for (int col = 0; col < GridSize; col++)
            {
                // z values are whole slice indices, so the cast recovers the index exactly.
                int idx = (int)zMatrix[row][col];
                grid[row][col] = (idx >= 0 && idx < perSlice.Length)
                    ? perSlice[idx]
                    : Array.Empty<int>();
            }
        }
        return grid;
    }

    /// <summary>
    /// Heatmap colorscale with one stop per slice color, spaced evenly from 0 to 1.
    /// </summary>
    private static List<object[]> BuildColorscale(RgbColor[] colors)
    {
        int n = colors.Length;
        var colorscale = new List<object[]>();
        for (int i = 0; i < n; i++)
        {
            // With n colors the stops fall at i/(n-1); example: 3 colors give 0, 0.5 and 1,
            // matching z values 0, 1 and 2 once the heatmap scales z to its min and max.
            double position = n > 1 ? (double)i / (n - 1) : 1.0;
            string hex = PlotlyColorFormatter.ToCss(colors[i]);

            // The first color is added at 0.0 and again at its own position, which is also 0.0
            // when n > 1.
            if (i == 0)
                colorscale.Add(new object[] { 0.0, hex });
            if (n > 1)
                colorscale.Add(new object[] { position, hex });
            // One color gets stops at 0 and 1, so the colorscale has the two ends it needs.
            if (i == n - 1 && n == 1)
                colorscale.Add(new object[] { 1.0, hex });
        }
        return colorscale;
    }

    /// <summary>
    /// Adds one percentage annotation per slice to the right of the grid.
    /// </summary>
    private static void AddPercentageAnnotations(PlotlyLayout layout, IReadOnlyList<WaffleSlice> slices, double totalValue, RgbColor[] colors)
    {
        layout.Annotations ??= [];

        // Stack the percentage labels vertically beside the grid.
        int sliceCount = slices.Count;
        for (int i = 0; i < sliceCount; i++)
        {
            // The percentage comes from raw values rather than allocated cells, so a label can
            // differ slightly from the share of cells.
            double percentage = (slices[i].Value / totalValue) * 100.0;
            string label = $"{slices[i].Label}: {percentage.ToString("F1", CultureInfo.InvariantCulture)}%";

            layout.Annotations.Add(new PlotlyAnnotation
            {
                X = GridSize + 1.5,
                Y = sliceCount > 1 ? (GridSize - 1) - (i * ((double)GridSize / sliceCount)) : GridSize / 2.0,
                Text = label,
                ShowArrow = false,
                Font = new PlotlyFont
                {
                    Size = 11,
                    Color = PlotlyColorFormatter.ToCss(colors[i]),
                },
            });
        }
    }

    /// <summary>
    /// Builds the layout with hidden axes, the plot title and the legend title.
    /// </summary>
    private static PlotlyLayout BuildLayout(PlotSpecContext context, WaffleOptions opts, string plotTitle)
    {
        ColorSchemeSpec colorScheme = context.ColorScheme;

        string legendTitle = context.DataSource.GetLegendTitle(context.ColorColumnRefs);

        var layout = new PlotlyLayout
        {
            Template = "plotly_white",
            PlotBgColor = PlotlyColorFormatter.ToCss(colorScheme.PaneColor),
            PaperBgColor = "#ffffff",
            HoverMode = "closest",
            ShowLegend = false,
            Margin = new PlotlyMargin(),
            XAxis = new PlotlyAxis { Visible = false },
            YAxis = new PlotlyAxis { Visible = false },
        };

        if (!string.IsNullOrEmpty(plotTitle))
        {
            layout.Title = new PlotlyTitle
            {
                Text = plotTitle,
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colorScheme.HeaderColor) },
            };
        }

        // The legend block is built only with a non-empty legend title; ShowLegend stays false
        // either way.
        if (!string.IsNullOrEmpty(legendTitle))
        {
            layout.Legend = new PlotlyLegend
            {
                Font = new PlotlyFont { Color = PlotlyColorFormatter.ToCss(colorScheme.LegendColor) },
                BgColor = "rgba(255,255,255,0.8)",
                Title = new PlotlyTitle { Text = legendTitle },
            };
        }

        return layout;
    }

    private static IReadOnlyList<PlotSpecSeries> BuildSeriesMetadata(
        IReadOnlyList<WaffleSlice> slices,
        RgbColor[] colors)
    {
        var series = new List<PlotSpecSeries>(slices.Count);
        for (int i = 0; i < slices.Count; i++)
        {
            series.Add(new PlotSpecSeries(slices[i].Label, colors[i]));
        }
        return series;
    }
}
