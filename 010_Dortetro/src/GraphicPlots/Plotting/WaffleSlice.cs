/*
 * Record of a labelled value with optional source row indices, which default to null.
 */
namespace Dortetro.GraphicPlots.Plotting;

public sealed record WaffleSlice(
    string Label,
    double Value,
    IReadOnlyList<int>? SourceRowIndices = null);
