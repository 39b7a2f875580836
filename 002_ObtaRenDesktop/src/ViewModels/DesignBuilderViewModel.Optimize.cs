using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Responses;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The optimize job: the evaluated responses are combined by their goals into one overall
/// desirability, and the factor settings that maximize it are shown and kept for the report.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>Finds the settings that best meet the responses' goals, on the fits of the last evaluation.</summary>
    [RelayCommand]
    private void Optimize()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute)) return;
        var factors = BuildFactorList();
        var evaluated = AnalysisResponses.Where(r => r.Fit is not null || r.Glm is not null).ToList();
        if (factors.Count == 0 || evaluated.Count == 0)
        {
            StatusMessage = Loc.T("Msg.OptimizeNoFit");
            StatusIsError = true;
            return;
        }
        bool isMixture = factors.All(f => f is MixtureComponent);
        if (!isMixture && factors.Any(f => f is MixtureComponent))
        {
            StatusMessage = Loc.T("Msg.OptimizeMixedMixture");
            StatusIsError = true;
            return;
        }
        try
        {
            var responses = DesirabilityResponses(evaluated);
            OptimizationResult result;
            if (RobustOptimize)
            {
                // The nominal optimum first, then the one that also keeps each response's
                // propagated spread low (a minimized PoE goal beside each response).
                var nominal = RunOptimizer(responses, factors, 0);
                var poe = PoeResponses(evaluated, factors);
                responses = [.. responses, .. poe.Select(p => p.Goal)];
                result = RunOptimizer(responses, factors, RobustOptSpread);
                RobustDocument = BuildRobustDocument(nominal, result, responses.Take(evaluated.Count).ToList(), poe, factors);
                HasRobustResult = true;
            }
            else
            {
                result = RunOptimizer(responses, factors, 0);
                RobustDocument = null;
                HasRobustResult = false;
            }

            _analysis.LastOptimizationResult = result;
            _analysis.LastOptimizationFits = evaluated.Where(r => r.Fit is not null).Select(r => (r.Name, r.Fit!)).ToList();
            OptimizeResultsText = OptimizeText(result, factors);
            HasOptimizeResult = true;
            if (!isMixture) ShowOptimum(responses, factors, result.BestCoded);
            StatusIsError = false;
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.Optimized"), result.OverallDesirability);
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Optimize);
        }
    }

    /// <summary>Each evaluated response with its predictor and goal.</summary>
    private List<DesirabilityResponse> DesirabilityResponses(IEnumerable<AnalysisResponseVm> evaluated)
        => evaluated.Select(r => new DesirabilityResponse(
            r.Fit is { } fit ? new RsmResponsePredictor(fit, r.Transform) : new GlmResponsePredictor(r.Glm!),
            DesirabilityGoal(r))).ToList();

    /// <summary>The desirability optimum: mixture components through the mixture optimizer, process factors through the general one.</summary>
    private OptimizationResult RunOptimizer(IReadOnlyList<DesirabilityResponse> responses, IReadOnlyList<Factor> factors, double spread)
        => factors.All(f => f is MixtureComponent)
            ? new MixtureDesirabilityOptimizer().Optimize(responses, factors.Cast<MixtureComponent>().ToList(),
                new MixtureDesirabilityOptions { RobustSpread = spread })
            : new DesirabilityOptimizer().Optimize(responses, factors, CoreConstraints(factors),
                new DesirabilityOptions { RobustSpread = spread });

    /// <summary>
    /// The response with the goal, bounds, importance and weights of its project spec. An unset
    /// bound is taken from the observed range, so the desirability runs from the worst to the best
    /// value measured.
    /// </summary>
    private Response DesirabilityGoal(AnalysisResponseVm response)
    {
        ResponseSpec spec = _project.Responses.FirstOrDefault(s => s.Name == response.Name) ?? new ResponseSpec(response.Name, nameof(Goal.Maximize));
        var observed = response.ObservedValues.Where(double.IsFinite).ToList();
        return new Response(response.Name, Enum.TryParse<Goal>(spec.Goal, out var goal) ? goal : Goal.Maximize)
        {
            TargetValue = spec.Target,
            LowerBound = spec.Lower ?? (observed.Count > 0 ? observed.Min() : double.NaN),
            UpperBound = spec.Upper ?? (observed.Count > 0 ? observed.Max() : double.NaN),
            Importance = spec.Importance,
            WeightS = spec.WeightS,
            WeightT = spec.WeightT,
        };
    }

    /// <summary>The optimum as text: the overall desirability, each setting in natural units, each response's prediction.</summary>
    private static string OptimizeText(OptimizationResult result, IReadOnlyList<Factor> factors)
    {
        var ci = CultureInfo.CurrentCulture;
        var text = new StringBuilder();
        text.AppendLine(string.Format(ci, Loc.T("Opt.Overall"), result.OverallDesirability));
        for (int i = 0; i < factors.Count && i < result.BestCoded.Count; i++)
        {
            object natural = factors[i].ToNatural(result.BestCoded[i]);
            text.AppendLine($"  {factors[i].Name} = {(natural is double d ? d.ToString("0.####", ci) : natural)}");
        }
        foreach (var (name, value) in result.PredictedResponses)
        {
            double d = result.IndividualDesirabilities.TryGetValue(name, out var di) ? di : double.NaN;
            text.AppendLine(string.Format(ci, Loc.T("Opt.Prediction"), name, value, d));
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>The optimum found on earlier fits does not outlive them.</summary>
    private void ClearOptimization()
    {
        _analysis.LastOptimizationResult = null;
        _analysis.LastOptimizationFits = null;
        OptimizeResultsText = string.Empty;
        HasOptimizeResult = false;
        ClearOptimizationSurface();
    }
}
