namespace Dortetro.Output.Blocks;

/// <summary>One histogram bin [Lo, Hi) with its count and, when known, the rows it holds.</summary>
public sealed record HistogramBin(double Lo, double Hi, int Count, int[]? RowIndices = null);
