using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Plots;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;
using ObtaRen.Core.Transforms;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// What the optimization shows beside the optimum: the ramps and desirability plots at the
/// settings, the operating window of each factor, the Pareto front of the goals, the robust
/// optimum's comparison and the mixture trace's direction.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>Grid steps of the desirability surfaces per axis.</summary>
    private const int DesirabilityResolution = 41;

    /// <summary>The share of the optimum's desirability that bounds a factor's operating window.</summary>
    private const double SensitivityShare = 0.9;

    /// <summary>The desirability at the shown settings (the optimum, a Pareto solution or a dragged ramp).</summary>
    private DesirabilityProfiler? _desirabilityProfiler;

    /// <summary>The ramps of every factor and response at the shown settings.</summary>
    [ObservableProperty] private RampsSolution? _ramps;

    /// <summary>The directions a mixture trace can move a component along.</summary>
    public IReadOnlyList<MixtureDirection> TraceDirections { get; } = Enum.GetValues<MixtureDirection>();

    /// <summary>A new direction redraws every response's mixture trace.</summary>
    partial void OnTraceDirectionChanged(MixtureDirection value)
    {
        foreach (var response in AnalysisResponses) response.RebuildMixtureTrace(value);
    }

    /// <summary>
    /// The optimum in view: the settings move there, the ramps and desirability plots show it and
    /// each factor's operating window is measured around it.
    /// </summary>
    private void ShowOptimum(IReadOnlyList<DesirabilityResponse> responses, IReadOnlyList<Factor> factors, IReadOnlyList<double> coded)
    {
        ShowSettings(responses, factors, coded);
        var profiler = _desirabilityProfiler!;
        DesirabilityTraces = DesirabilityPlots(profiler, responses, factors);
        SensitivityText = Sensitivity(profiler, factors);
        HasSensitivity = true;
    }

    /// <summary>Moves the settings to <paramref name="coded"/> and shows the ramps there.</summary>
    private void ShowSettings(IReadOnlyList<DesirabilityResponse> responses, IReadOnlyList<Factor> factors, IReadOnlyList<double> coded)
    {
        _desirabilityProfiler = new DesirabilityProfiler(responses, factors, null, CoreConstraints(factors), coded);
        Ramps = _desirabilityProfiler.Ramps();
        MoveSettingsTo(_desirabilityProfiler.Current);
    }

    /// <summary>Every response's profiler to <paramref name="coded"/>: its surface, robustness and the setting rows follow.</summary>
    private void MoveSettingsTo(IReadOnlyList<double> coded)
    {
        foreach (var response in AnalysisResponses)
        {
            if (response.Profiler is not { } profiler) continue;
            for (int i = 0; i < coded.Count && i < profiler.FactorCount; i++) profiler.SetFactor(i, coded[i]);
            response.RebuildCartesianSurface();
            response.RebuildRobustnessSpecs();
        }
        if (PrimaryResponse is { } primary) EvalSurface = primary.EvalSurface;
        ProfilerRevision++;
        RebuildProfilerSettings();
    }

    /// <summary>A factor dragged in the ramps: the settings move with it.</summary>
    [RelayCommand]
    private void RampsFactorChanged(ProfilerFactorChange change)
    {
        if (_desirabilityProfiler is not { } profiler) return;
        var factor = BuildFactorList()[change.Factor];
        // The ramps track runs over −1..+1; the factor's own coded range may differ.
        profiler.SetFactor(change.Factor, factor.CodedMin + (change.CodedValue + 1) / 2 * (factor.CodedMax - factor.CodedMin));
        Ramps = profiler.Ramps();
        MoveSettingsTo(profiler.Current);
    }

    /// <summary>The overall and each response's desirability over the surface factors, the others at the settings.</summary>
    private static IReadOnlyList<DesirabilityTrace>? DesirabilityPlots(DesirabilityProfiler profiler, IReadOnlyList<DesirabilityResponse> responses, IReadOnlyList<Factor> factors)
    {
        // The surface factors of the evaluation: the first two numeric ones.
        var axes = Enumerable.Range(0, factors.Count)
            .Where(i => factors[i].Type is FactorType.Continuous or FactorType.DiscreteNumeric or FactorType.EnvironmentalVariable).Take(2).ToList();
        if (axes.Count < 2) return null;
        int x = axes[0], y = axes[1];
        var at = profiler.Current;
        var individual = profiler.CurrentIndividual();
        var plots = new List<DesirabilityTrace> { Plot(Loc.T("Opt.OverallD"), profiler.OverallSurface(x, y, DesirabilityResolution), profiler.CurrentDesirability) };
        for (int r = 0; r < responses.Count; r++)
        {
            string name = responses[r].Response.Name;
            plots.Add(Plot(name, profiler.ResponseSurface(r, x, y, DesirabilityResolution), individual[name]));
        }
        return plots;

        DesirabilityTrace Plot(string name, double[,] surface, double atOptimum)
        {
            var fx = factors[x];
            var fy = factors[y];
            int n = DesirabilityResolution;
            int row = (int)Math.Round((at[y] - fy.CodedMin) / (fy.CodedMax - fy.CodedMin) * (n - 1));
            var optimum = new[] { new SurfaceRunPoint(0, at[x], at[y], atOptimum, atOptimum, false, true) };
            var labels = new SurfaceLabels(fx.Name, fy.Name, name);
            return new DesirabilityTrace(name,
                Enumerable.Range(0, n).Select(i => fx.CodedMin + (fx.CodedMax - fx.CodedMin) * i / (n - 1)).ToArray(),
                Enumerable.Range(0, n).Select(i => surface[row, i]).ToArray(),
                atOptimum)
            {
                Surface = surface,
                OptimumPoint = optimum,
                ContourSpecJson = ResponseSurfaceSpecBuilder.BuildContourJson(surface, labels, optimum, 0, 1),
                Surface3DSpecJson = ResponseSurfaceSpecBuilder.BuildSurface3DJson(surface, labels, optimum, 0, 1),
            };
        }
    }

    /// <summary>
    /// Each factor's operating window: the settings around the optimum, the others held there,
    /// where the overall desirability stays at least <see cref="SensitivityShare"/> of the optimum's.
    /// </summary>
    private static string Sensitivity(DesirabilityProfiler profiler, IReadOnlyList<Factor> factors)
    {
        var ci = CultureInfo.CurrentCulture;
        double best = profiler.CurrentDesirability;
        var text = new StringBuilder();
        text.AppendLine(string.Format(ci, Loc.T("Opt.Sensitivity"), SensitivityShare * 100, best));
        for (int i = 0; i < factors.Count; i++)
        {
            var trace = profiler.Trace(i);
            int at = Enumerable.Range(0, trace.X.Length).MinBy(k => Math.Abs(trace.X[k] - trace.CurrentX));
            int lo = at, hi = at;
            while (lo > 0 && trace.Y[lo - 1] >= SensitivityShare * best) lo--;
            while (hi < trace.X.Length - 1 && trace.Y[hi + 1] >= SensitivityShare * best) hi++;
            text.AppendLine($"  {factors[i].Name}: {Natural(trace.X[lo])} … {Natural(trace.X[hi])}");

            string Natural(double coded) => factors[i].ToNatural(coded) is double d ? d.ToString("0.####", ci) : factors[i].ToNatural(coded).ToString() ?? string.Empty;
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>The settings no other setting beats on every response's goal at once, best overall desirability first.</summary>
    [RelayCommand]
    private void ComputePareto()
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
        if (factors.Any(f => f is MixtureComponent))
        {
            StatusMessage = Loc.T("Msg.ParetoMixture");
            StatusIsError = true;
            return;
        }
        try
        {
            var responses = DesirabilityResponses(evaluated);
            var front = new ParetoFrontier().Compute(responses, factors, CoreConstraints(factors));
            var ci = CultureInfo.CurrentCulture;
            _paretoResponses = responses;
            ParetoRows = front.Solutions.Select((s, i) => new ParetoSolutionRow(i + 1,
                s.OverallDesirability.ToString("0.###", ci),
                string.Join("  ", s.Natural.Select(n => $"{n.Key} = {(n.Value is double d ? d.ToString("0.####", ci) : n.Value)}")),
                string.Join("  ", s.PredictedResponses.Select(p => $"{p.Key} = {p.Value.ToString("0.####", ci)}")),
                s)).ToList();
            HasPareto = ParetoRows.Count > 0;
            StatusIsError = false;
            StatusMessage = string.Format(ci, Loc.T("Msg.Pareto"), ParetoRows.Count, front.FeasibleCount);
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Optimize);
        }
    }

    /// <summary>The goals the Pareto front was computed on.</summary>
    private IReadOnlyList<DesirabilityResponse>? _paretoResponses;

    /// <summary>A picked Pareto solution moves the settings there.</summary>
    partial void OnSelectedParetoRowChanged(ParetoSolutionRow? value)
    {
        if (value is null || _paretoResponses is not { } responses) return;
        ShowSettings(responses, BuildFactorList(), value.Solution.Coded);
    }

    /// <summary>
    /// A minimized propagated spread (PoE) beside each least-squares response, with the
    /// simulator's per-factor spreads or, where none is set there, the robust spread for every
    /// factor. A spread that is the same everywhere cannot be traded and is left out.
    /// </summary>
    private List<(AnalysisResponseVm Source, DesirabilityResponse Goal)> PoeResponses(IEnumerable<AnalysisResponseVm> evaluated, IReadOnlyList<Factor> factors)
    {
        var variation = SimulatorVariation();
        if (!variation.Any(v => v.Spread > 0))
            variation = factors.Select(f => new FactorVariation(f.Name, 0, RobustOptSpread, InputDistribution.Normal)).ToList();
        var list = new List<(AnalysisResponseVm, DesirabilityResponse)>();
        foreach (var response in evaluated)
        {
            if (response.Fit is not { } fit) continue;
            var poe = new PropagationOfError(fit, factors, variation) { Direction = TraceDirection };
            var atRuns = response.CodedRuns.Select(poe.At).ToList();
            if (atRuns.Count == 0 || !(atRuns.Max() - atRuns.Min() > 1e-9)) continue;
            list.Add((response, new DesirabilityResponse(new PoeResponsePredictor(poe),
                new Response(PoeName(response.Name), Goal.Minimize) { LowerBound = atRuns.Min(), UpperBound = atRuns.Max() })));
        }
        return list;
    }

    private static string PoeName(string response) => "PoE(" + response + ")";

    /// <summary>The nominal and the robust optimum side by side: settings, overall desirability of the goals, predictions and spreads.</summary>
    private static OutputDocument BuildRobustDocument(OptimizationResult nominal, OptimizationResult robust, IReadOnlyList<DesirabilityResponse> goals,
        IReadOnlyList<(AnalysisResponseVm Source, DesirabilityResponse Goal)> poe, IReadOnlyList<Factor> factors)
    {
        var ci = CultureInfo.CurrentCulture;
        string F(double v) => v.ToString("0.####", ci);
        string Setting(OptimizationResult r, int i) => factors[i].ToNatural(r.BestCoded[i]) is double d ? F(d) : factors[i].ToNatural(r.BestCoded[i]).ToString() ?? string.Empty;
        var builder = new OutputDocumentBuilder(Loc.T("Opt.Robust.Title"));
        builder.Group(Loc.T("Opt.Robust.Title"), level: 1, useCard: false, configure: g =>
        {
            if (poe.Count == 0) g.Text(Loc.T("Opt.Robust.NoPoe"));
            foreach (var (source, goal) in poe.Where(p => p.Source.Transform.Name != ResponseTransform.None.Name))
                g.Text(goal.Response.Name + ": " + string.Format(ci, Loc.T("Eval.Robust.Scale"), source.Transform.Name));
            g.TableHeader(new[] { string.Empty, Loc.T("Opt.Robust.Nominal"), Loc.T("Opt.Robust.Robust") });
            // The overall desirability of the goals alone, as the desirability profiler measures it.
            string Overall(OptimizationResult r) => new DesirabilityProfiler(goals, factors, initial: r.BestCoded).CurrentDesirability.ToString("0.###", ci);
            g.TableRow(null, new object[] { Loc.T("Opt.OverallD"), Overall(nominal), Overall(robust) });
            for (int i = 0; i < factors.Count; i++)
                g.TableRow(null, new object[] { factors[i].Name, Setting(nominal, i), Setting(robust, i) });
            foreach (var goal in goals)
                g.TableRow(null, new object[] { goal.Response.Name, F(goal.Predictor.PredictNatural(nominal.BestCoded)), F(goal.Predictor.PredictNatural(robust.BestCoded)) });
            foreach (var (_, goal) in poe)
                g.TableRow(null, new object[] { goal.Response.Name, F(goal.Predictor.PredictNatural(nominal.BestCoded)), F(goal.Predictor.PredictNatural(robust.BestCoded)) });
        }, blockId: "robust-optimum");
        return builder.Build();
    }

    /// <summary>What the optimum of earlier fits showed goes with it.</summary>
    private void ClearOptimizationSurface()
    {
        _desirabilityProfiler = null;
        _paretoResponses = null;
        Ramps = null;
        DesirabilityTraces = null;
        SensitivityText = string.Empty;
        HasSensitivity = false;
        SelectedParetoRow = null;
        ParetoRows = null;
        HasPareto = false;
        RobustDocument = null;
        HasRobustResult = false;
    }
}
