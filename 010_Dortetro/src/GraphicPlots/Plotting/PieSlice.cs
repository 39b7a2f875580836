using System.Collections.Generic;
using System.Text.Json;
using Dortetro.GraphicPlots.Enums;

namespace Dortetro.GraphicPlots.Plotting;

/// <summary>
/// One record per pie/doughnut slice. <see cref="SourceRowIndices"/> lists the rows
/// behind a slice.
/// </summary>
public sealed record PieSlice(
    string Label,
    double Value,
    IReadOnlyList<int>? SourceRowIndices = null);
