/*
 * Immutable records carrying analysis results for terms and coefficients.
 */
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Holds one term's F-test result, alongside its label and degrees of freedom.
/// </summary>
public sealed record RsmTermEffect(string Label, ModelTerm Term, int Df, double Effect, double FStatistic, double PValue);

/// <summary>
/// CiLower and CiUpper bound the estimate's confidence interval.
/// </summary>
public sealed record RsmCoefficient(string Term, double Estimate, double StdError, double TStatistic, double PValue, double CiLower, double CiUpper);
