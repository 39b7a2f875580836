using System.Text.Json;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// Options for building a treemap. <see cref="ShowValues"/> appends the value to each tile's
/// label; <see cref="TilePadding"/> sets the gap between adjacent tiles in pixels;
/// <see cref="TileBorderThickness"/> sets the border line width.
/// </summary>
public sealed record TreemapOptions(
    bool ShowLabels = true,
    bool ShowValues = true,
    double TilePadding = 2.0,
    double TileBorderThickness = 1.0);
