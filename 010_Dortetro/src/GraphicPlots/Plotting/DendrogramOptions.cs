/*
 * Immutable record of dendrogram display settings; every parameter has a default, and CutDistance
 * stays null unless a value is given.
 */
namespace Dortetro.GraphicPlots.Plotting;

public sealed record DendrogramOptions(
    bool Horizontal = false,
    double LineThickness = 1.5,
    string LineColorHex = "#333333",
    double LabelAngle = 90,
    bool ShowLabels = true,
    double? CutDistance = null,
    bool ShowCutLine = true);
