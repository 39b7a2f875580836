/*
 * Immutable descriptive statistics for one group of one variable, including quartiles, shape
 * measures and a histogram of BulkDescriptiveHistogramBin entries.
 */
using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

public sealed record BulkDescriptiveGroupSummary(
    string GroupName,
    int N,
    double Mean,
    double Median,
    double SD,
    double Min,
    double Q1,
    double Q3,
    double Max,
    double Skewness,
    double Kurtosis,
    IReadOnlyList<BulkDescriptiveHistogramBin> Histogram);
