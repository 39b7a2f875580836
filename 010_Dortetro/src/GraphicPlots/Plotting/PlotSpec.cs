using System.Collections.Generic;
using System.Text.Json;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// The language-neutral output of every plot-builder function.
/// </summary>
public sealed record PlotSpec(
    PlotTypes PlotType,
    string PlotlyJson,
    PlotSpecAxes Axes,
    IReadOnlyList<PlotSpecSeries> Series,
    PlotSpecRowMapping RowMapping,
    ColorSchemeSpec ColorScheme,
    IReadOnlyDictionary<string, object?>? Metadata = null);
