using ObtaRen.Core.Design;

namespace ObtaRen.Core.Optimal;

/// <summary>
/// Represents an optimal split plot design.
/// </summary>
/// <param name="Design">The design matrix containing the design points in actual units.</param>
/// <param name="WholePlot">Zero-based whole plot index for each row.</param>
/// <param name="Subplot">Zero-based subplot index for each row.</param>
/// <param name="Strata">Number of variance strata in the design.</param>
/// <param name="Criterion">The optimality criterion used to select this design.</param>
/// <param name="DEfficiency">The D-efficiency (generalized variance criterion).</param>
/// <param name="LogDetInformation">The log determinant of the information matrix.</param>
/// <param name="AveragePredictionVariance">The average prediction variance across the design space.</param>
/// <param name="WholePlots">Number of whole plots.</param>
/// <param name="RunsPerWholePlot">Nominal number of runs in each whole plot (before catch-up for countability).</param>
/// <param name="SubplotsPerWholePlot">Nominal number of subplots per whole plot (before catch-up for countability).</param>
/// <param name="RunsPerSubplot">Nominal number of runs per subplot (before catch-up for countability).</param>
/// <param name="VarianceRatio">The whole-plot to within-whole-plot variance ratio (σ²w/σ²).</param>
/// <param name="VarianceRatioSubplot">The subplot to within-subplot variance ratio (σ²s/σ²).</param>
/// <param name="Warnings">Any warnings generated during optimization.</param>
public sealed record SplitPlotDesignResult(
    DesignMatrix Design,
    System.Collections.Generic.IReadOnlyList<int> WholePlot,
    System.Collections.Generic.IReadOnlyList<int> Subplot,
    int Strata,
    OptimalityCriterion Criterion,
    double DEfficiency,
    double LogDetInformation,
    double AveragePredictionVariance,
    int WholePlots,
    int RunsPerWholePlot,
    int SubplotsPerWholePlot,
    int RunsPerSubplot,
    double VarianceRatio,
    double VarianceRatioSubplot,
    System.Collections.Generic.IReadOnlyList<string> Warnings
);
