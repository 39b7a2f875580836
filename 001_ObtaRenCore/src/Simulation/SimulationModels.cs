/*
 * Immutable records describing simulation inputs, namely each factor's coded nominal value, spread
 * and distribution kind, alongside outputs such as per-response statistics with histogram bins and
 * an overall defect rate.
 */
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Simulation;

public sealed record FactorVariation(
    string FactorName,
    double NominalCoded,
    double Spread,
    InputDistribution Kind);

public sealed record ResponseSimStats(
    string Response,
    double Mean,
    double Sd,
    double P05,
    double Median,
    double P95,
    double DefectRate,
    double Cpk);

public sealed record ResponseSimDetail(
    ResponseSimStats Stats,
    double[] BinCenters,
    double[] BinCounts,
    double Min,
    double Max);

/// <summary>
/// ResidualSd is optional and is null when a caller omits it.
/// </summary>
public sealed record FittedResponse(
    RsmModelFit Fit,
    Response Response,
    double? ResidualSd = null);

public sealed record SimulationOutcome(
    IReadOnlyList<ResponseSimDetail> Responses,
    double OverallDefectRate);
