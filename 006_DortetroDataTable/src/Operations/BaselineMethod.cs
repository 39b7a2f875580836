namespace Dortetro.DataTable.Operations;

/// <summary>How <see cref="BaselineOperation"/> takes the baseline of a column and applies it.</summary>
public enum BaselineMethod
{
    SubtractFirst,
    SubtractLast,
    SubtractMin,
    SubtractMax,
    SubtractMean,
    SubtractMedian,
    SubtractMeanFirstN,
    SubtractCustom,
    PercentOfFirst,
    PercentOfLast,
    PercentOfMax,
}
