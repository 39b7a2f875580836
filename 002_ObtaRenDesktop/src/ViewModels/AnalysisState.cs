using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The builder's last analysis: the shown fit, the definitive-screening two-stage results by
/// response, and the last optimum with the fits it was found on.
/// </summary>
internal sealed class AnalysisState
{
    public RsmModelFit? LastEvalFit { get; set; }

    public Dictionary<string, DsdTwoStageResult> DsdTwoStageResults { get; } = new(StringComparer.Ordinal);

    public OptimizationResult? LastOptimizationResult { get; set; }

    public IReadOnlyList<(string Response, RsmModelFit Fit)>? LastOptimizationFits { get; set; }
}
