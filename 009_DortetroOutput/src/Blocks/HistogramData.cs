using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>Histogram bins, with the raw values (and their row indices) they were counted from.</summary>
public sealed record HistogramData(
    IReadOnlyList<HistogramBin> Bins,
    IReadOnlyList<double>? RawValues = null,
    IReadOnlyList<int>? RawRowIndices = null) : MiniPlotData;
