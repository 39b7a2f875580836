/*
 * Immutable records hold display settings for box, violin and beeswarm plots, with a default for
 * every field.
 */
namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Box defaults: notched boxes with mean line and all points shown, and zero gap.
/// </summary>
public sealed record BoxOptions(
    bool ShowMeanLine = true,
    bool ShowAllPoints = true,
    bool Notched = true,
    double BoxGap = 0);

public sealed record ViolinOptions(
    bool ShowInnerBox = false,
    bool ShowMeanMarker = true,
    bool ShowScatterPoints = false,
    double JitterAmount = 0.3,
    double ViolinWidth = 0,
    double ViolinOpacity = 0.8,
    int ScatterMarkerSize = 4,
    double ScatterOpacity = 0.5);

public sealed record BeeswarmOptions(
    double MarkerSize = 6,
    double MarkerOpacity = 0.8,
    double MarkerBorderThickness = 0,
    double CollisionRadius = 1,
    string MarkerSymbol = "circle");
