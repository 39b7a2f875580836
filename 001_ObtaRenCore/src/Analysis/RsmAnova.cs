namespace ObtaRen.Core.Analysis;

/// <summary>
/// ANOVA summary for a response surface model.
/// Contains sums of squares, degrees of freedom, F statistic, and p-value.
/// </summary>
public sealed record RsmAnova(
    double SsRegression,
    int DfRegression,
    double SsResidual,
    int DfResidual,
    double SsTotal,
    int DfTotal,
    double FStatistic,
    double PValue);
