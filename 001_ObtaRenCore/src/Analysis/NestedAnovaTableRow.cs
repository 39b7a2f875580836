using System.Diagnostics.CodeAnalysis;
using MathNet.Numerics.Statistics;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Represents a single row in the Nested ANOVA table.
/// </summary>
/// <param name="Source">The source of variation (e.g., "Between factor1", "Error").</param>
/// <param name="SumSq">Sum of squares.</param>
/// <param name="Df">Degrees of freedom.</param>
/// <param name="MeanSq">Mean square (SumSq / Df).</param>
/// <param name="FStatistic">F-statistic.</param>
/// <param name="PValue">P-value.</param>
public sealed record NestedAnovaTableRow(
    string Source,
    double SumSq,
    int Df,
    double MeanSq,
    double FStatistic,
    double PValue)
{
}
