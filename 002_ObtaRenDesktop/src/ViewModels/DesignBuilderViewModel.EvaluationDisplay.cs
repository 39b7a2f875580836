using System.Collections.ObjectModel;
using System.Globalization;
using ObtaRen.Core.Desirability;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// What the evaluation tab shows beside each fit: the transform chosen per response, every
/// response's prediction at the profiler's settings and the runs' influence on the shown fit.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>The transform chosen for a response in the evaluation; the others take <see cref="SelectedTransform"/>.</summary>
    private readonly Dictionary<string, TransformChoice> _transformChoices = new();

    /// <summary>The predictions of the evaluated responses at the profiler's settings.</summary>
    public ObservableCollection<PredictionRowVm> ProfilerPredictions { get; } = new();

    private TransformChoice TransformChoiceOf(string response)
        => _transformChoices.TryGetValue(response, out var choice) ? choice : SelectedTransform;

    /// <summary>Predicts every evaluated response, back-transformed, at the profiler's coded point.</summary>
    private void RebuildProfilerPredictions()
    {
        ProfilerPredictions.Clear();
        if (Profiler is not { } profiler) return;
        var ci = CultureInfo.CurrentCulture;
        var point = profiler.Current.ToArray();
        string Value(double v) => double.IsFinite(v) ? v.ToString("0.####", ci) : "—";
        foreach (var response in AnalysisResponses.Where(r => r.FactorCount == point.Length))
        {
            IIntervalResponsePredictor? predictor = response.Fit is { } fit ? new RsmResponsePredictor(fit, response.Transform)
                : response.Glm is { } glm ? new GlmResponsePredictor(glm) : null;
            if (predictor is null) continue;
            var p = predictor.PredictNaturalWithIntervals(point);
            string desirability;
            try
            {
                desirability = DesirabilityFunctions.FromResponse(DesirabilityGoal(response)).Evaluate(p.Fit).ToString("0.###", ci);
            }
            catch (ObtaRen.Core.Localization.CoreUserException)
            {
                desirability = "—";
            }
            ProfilerPredictions.Add(new PredictionRowVm(response.Name, Value(p.Fit),
                string.Format(ci, Loc.T("Eval.Pred.Ci"), Value(p.CiLower), Value(p.CiUpper)),
                string.Format(ci, Loc.T("Eval.Pred.Pi"), Value(p.PiLower), Value(p.PiUpper)),
                string.Format(ci, Loc.T("Eval.Pred.D"), desirability)));
        }
    }

    /// <summary>The leverage (limit 2p/n) and Cook's distance (limit 1) of each analysed run of a least-squares or REML fit.</summary>
    private static IReadOnlyList<DiagnosticPanel>? InfluencePanels(AnalysisResponseVm response)
    {
        if (response.Fit is not { } fit) return null;
        var diagnostics = fit.Diagnostics;
        int n = diagnostics.Leverage.Length;
        double[] runs = response.RunNumbers.Count == n
            ? response.RunNumbers.Select(r => (double)r).ToArray()
            : Enumerable.Range(1, n).Select(r => (double)r).ToArray();
        string run = Loc.T("Table.Run"), leverage = Loc.T("Diag.Leverage"), cooks = Loc.T("Diag.Cooks");
        return
        [
            new DiagnosticPanel(response.Name + " — " + leverage, run, leverage, runs, diagnostics.Leverage, 2.0 * fit.Coefficients.Count / n),
            new DiagnosticPanel(response.Name + " — " + cooks, run, cooks, runs, diagnostics.CooksDistance, 1.0),
        ];
    }
}
