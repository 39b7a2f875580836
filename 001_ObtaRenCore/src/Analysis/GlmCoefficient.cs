namespace ObtaRen.Core.Analysis;

/// <summary>
/// GLM coefficient row.
/// </summary>
/// <param name="Term">Term label.</param>
/// <param name="Estimate">Coefficient estimate.</param>
/// <param name="StdError">Standard error.</param>
/// <param name="ZStatistic">Test statistic.</param>
/// <param name="PValue">P-value.</param>
/// <param name="CiLower">Lower bound of the confidence interval.</param>
/// <param name="CiUpper">Upper bound of the confidence interval.</param>
public sealed record GlmCoefficient(
    string Term,
    double Estimate,
    double StdError,
    double ZStatistic,
    double PValue,
    double CiLower,
    double CiUpper
);
