using System.Collections.Generic;
using System.Text.Json;
using Dortetro.ColorSchemes.Core;
using Dortetro.DataTableJson.Core;
using Dortetro.GraphicPlots.Enums;
using Dortetro.Output.Core;
using Dortetro.PlotSettings.Core;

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
