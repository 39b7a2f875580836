/*
 * Records that pair each labelled list of values, with optional category labels that default to
 * null.
 */
namespace Dortetro.GraphicPlots.Plotting;

public sealed record SplomDimension(string Label, IReadOnlyList<double> Values);

public sealed record SplomData(
    IReadOnlyList<SplomDimension> Dimensions,
    IReadOnlyList<string>? CategoryLabels = null);
