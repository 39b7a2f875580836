namespace Dortetro.GraphicPlots.Plotting;

/// <summary>Options for area (filled) chart rendering.</summary>
/// <param name="FillOpacity">Fill opacity 0.0–1.0. Default: 0.4.</param>
/// <param name="FillMode">
/// Plotly fill mode: "tonexty" (fill between series) or "tozeroy" (fill to zero axis).
/// Default: "tozeroy".
/// </param>
public sealed record AreaOptions(
    double FillOpacity = 0.4,
    string FillMode    = "tozeroy");

/// <summary>Options for stacked area chart rendering.</summary>
/// <param name="FillOpacity">Fill opacity 0.0–1.0. Default: 0.4.</param>
public sealed record StackedAreaOptions(
    double FillOpacity = 0.4);

/// <summary>Options for stream (normalised area) chart rendering.</summary>
/// <param name="FillOpacity">Fill opacity 0.0–1.0. Default: 0.4.</param>
/// <param name="PercentMode">
/// When true, normalises values to relative percentages (0–100% per category).
/// Default: true.
/// </param>
public sealed record StreamOptions(
    double FillOpacity = 0.4,
    bool   PercentMode = true);

/// <summary>Options for bar chart rendering.</summary>
/// <param name="HorizontalBars">When true, renders bars horizontally. Default: false.</param>
/// <param name="SortByValue">When true, sorts categories by total descending. Default: false.</param>
/// <param name="ShowValueLabels">When true, displays numeric value labels on bars. Default: false.</param>
/// <param name="BarGap">Gap between bar groups as a fraction 0.0–1.0. Default: 0.0.</param>
public sealed record BarOptions(
    bool   HorizontalBars  = false,
    bool   SortByValue     = false,
    bool   ShowValueLabels = false,
    double BarGap          = 0.0);

/// <summary>Options for stacked bar chart rendering.</summary>
/// <param name="FullStacked">When true, normalises to 100% per category. Default: false.</param>
/// <param name="BarGap">Gap between category groups. Default: 0.0.</param>
public sealed record StackedBarOptions(
    bool   FullStacked = false,
    double BarGap      = 0.0);

/// <summary>Options for circular radial bar chart rendering.</summary>
/// <param name="InnerRadiusFraction">
/// Inner radius as a fraction of the outer radius.
/// Controls the width of the bar ring. Default: 0.3.
/// </param>
/// <param name="StartAngle">Starting angle in degrees (clockwise from top). Default: 270.</param>
/// <param name="GridLineCount">Number of concentric grid rings. Default: 5.</param>
/// <param name="ShowGridLines">When true, renders concentric grid rings. Default: true.</param>
/// <param name="ShowCategoryLabels">When true, renders labels at the bar tips. Default: true.</param>
/// <param name="ShowValueLabels">When true, renders numeric value labels inside the bars. Default: true.</param>
/// <param name="BarOpacity">Bar fill opacity 0.0–1.0. Default: 1.0.</param>
/// <param name="BarGap">Angular gap between bars in degrees. Default: 2.0.</param>
/// <param name="YMin">Minimum radial axis value. Default: 0.0.</param>
/// <param name="YMax">Maximum radial axis value. Default: 1.0.</param>
public sealed record CircularBarOptions(
    double InnerRadiusFraction = 0.3,
    double StartAngle          = 270,
    int    GridLineCount       = 5,
    bool   ShowGridLines       = true,
    bool   ShowCategoryLabels  = true,
    bool   ShowValueLabels     = true,
    double BarOpacity          = 1.0,
    double BarGap              = 2.0,
    double YMin                = 0.0,
    double YMax                = 1.0);

/// <summary>Options for waffle (square grid proportion) chart rendering.</summary>
/// <param name="SquareGap">Gap between squares in pixels. Default: 2.0.</param>
/// <param name="ShowPercentageLabels">When true, shows percentage labels. Default: true.</param>
public sealed record WaffleOptions(
    double SquareGap           = 2.0,
    bool   ShowPercentageLabels = true);
