/*
 * Immutable histogram bin holding its center value and an integer count.
 */
namespace Dortetro.Output.Blocks;

public sealed record BulkDescriptiveHistogramBin(
    double BinCenter,
    int Count);
