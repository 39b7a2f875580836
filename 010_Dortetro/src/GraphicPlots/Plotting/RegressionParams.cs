using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting;

// -- Holding Histogram and Density plot parameters -----------------
/// <summary>Options controlling histogram generation.</summary>
public sealed record HistogramOptions(
    int? BinCount = null,
    bool ShowNormalDistribution = false,
    RgbColor? NormalDistributionColor = null
);

/// <summary>Options controlling density plot generation.</summary>
public sealed record DensityPlotOptions(
    double FillOpacity = 0.30, // 30% alpha fill under KDE density curve
    double LineThickness = 2.0,
    int KdePointCount = 200, // number of evaluation points for KDE curve
    bool ShowRugMarks = false, // show individual data points as small ticks below baseline
    double RugMarkHeight = 8.0, // height of rug tick marks in pixels
    double RugMarkOpacity = 0.5 // opacity of rug tick marks
);
