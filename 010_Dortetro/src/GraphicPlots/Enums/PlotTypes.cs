namespace Dortetro.GraphicPlots.Enums;

/// <summary>
/// Plot types of a graphic plot; each has one <c>IPlotSpecFactory</c> (pie and doughnut share one).
/// </summary>
public enum PlotTypes
{
    AreaChart,
    PlotlyBarPlot,
    BarScatter,
    Beeswarm,
    Box,
    BubblePlot,
    CircularBar,
    Dendrogram,
    Density2D,
    DensityPlot,
    PlotlyForest,
    Heatmap,
    Histogram,
    ChartLine,
    Lollipop,
    ParallelPlot,
    PieChart,
    DoughnutChart,
    Radar,
    RidgelinePlot,
    ScatterGroups,
    ScatterPlotMatrix,
    ScatterPoints,
    PortablePlotlyStackedAreaPlot,
    StackedBars,
    PlotlyStreamPlot,
    Treemap,
    ViolinPlot,
    WaffleChart,
}
