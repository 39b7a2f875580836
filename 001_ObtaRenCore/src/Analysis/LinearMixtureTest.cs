/*
 * Stores one F-test row: sum of squares, degrees of freedom, mean square, statistic and p-value.
 */
namespace ObtaRen.Core.Analysis;

public sealed record LinearMixtureTest(
    double SumOfSquares,
    int Df,
    double MeanSquare,
    double FStatistic,
    double PValue);
