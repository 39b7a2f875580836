using System.Collections.Generic;
using System.Text.Json;
using Dortetro.ColorSchemes.Core;
using Dortetro.DataTableJson.Core;
using Dortetro.GraphicPlots.Enums;
using Dortetro.Output.Core;
using Dortetro.PlotSettings.Core;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// One record per pie/doughnut slice. <see cref="SourceRowIndices"/> lists the rows
/// behind a slice.
/// </summary>
public sealed record PieSlice(
    string Label,
    double Value,
    IReadOnlyList<int>? SourceRowIndices = null);
