/*
 * Holds one variance component's estimate, percent share, confidence interval and unit count.
 */
namespace ObtaRen.Core.Analysis;

public sealed record NestedVarianceComponent(
    string Name,
    double Variance,
    double StdDev,
    double PercentOfTotal,
    double CiLower,
    double CiUpper,
    int Units);
