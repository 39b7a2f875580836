/*
 * Holds one variable's descriptive statistics, normality-test results, outlier counts and
 * histogram bins as a single positional record, so each variable's results travel together.
 */
using System.Collections.Generic;

namespace Dortetro.Output.Blocks;

/// <summary>
/// The three normality values are nullable and may be absent while every other statistic is always
/// set; Histogram is a list of bin records.
/// </summary>
public sealed record BulkDescriptiveRow(
    string VarName,
    int N,
    double MissingPct,
    double Mean,
    double Median,
    double SD,
    double Min,
    double Q1,
    double Q3,
    double Max,
    double Skewness,
    double Kurtosis,
    double? ShapiroW,
    double? ShapiroP,
    double? AndersonDarlingP,
    int OutliersMild,
    int OutliersExtreme,
    double CoefficientOfVariation,
    double MedianAbsoluteDeviation,
    int UniqueValueCount,
    IReadOnlyList<BulkDescriptiveHistogramBin> Histogram);
