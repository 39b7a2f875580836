using Dortetro.Output.Media;
using System.Collections.Generic;
using System.Text.Json;

namespace Dortetro.GraphicPlots.Plotting;

// -- Holding result from color scheme lookup/merge ----------------------------
/// <summary>Full color scheme specification.</summary>
public sealed record ColorSchemeSpec(
    string Id,
    string DisplayName,
    RgbColor HeaderColor,
    RgbColor LegendColor,
    RgbColor PaneColor,
    IReadOnlyList<RgbColor> SeriesColors
);
