using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Plots;
using ObtaRen.Core.Simulation;
using ObtaRen.Core.Transforms;
using ObtaRen.Desktop.Controls;
using Dortetro.Output.Documents;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The evaluation of one response: its fit (least squares, REML or GLM), the evaluation text and
/// document, the profiler, the response surface or ternary plot, the residual plots and the
/// robustness (propagation of error) at the profiler's point. Selecting it shows it in the builder.
/// </summary>
public sealed partial class AnalysisResponseVm : ObservableObject
{
    /// <summary>Grid steps of the surfaces per axis.</summary>
    private const int SurfaceResolution = 40;

    public AnalysisResponseVm(string name)
    {
        Name = name;
        ProfilerResponseName = name;
    }

    public string Name { get; }

    [ObservableProperty] private bool _isSelected;

    public RsmModelFit? Fit { get; set; }

    public GlmFit? Glm { get; set; }

    /// <summary>The transform the fit was made on; predictions are shown back-transformed.</summary>
    public ResponseTransform Transform { get; set; } = ResponseTransform.None;

    /// <summary>The transform chosen for this response; a change evaluates again.</summary>
    [ObservableProperty] private TransformChoice _transformChoice;

    public int FactorCount { get; set; }

    public string FitText { get; set; } = string.Empty;

    public OutputDocument? EvalDocument { get; set; }

    public OutputDocument? ModelSelDocument { get; set; }

    public bool HasModelSelDocument => ModelSelDocument is not null;

    public string ProfilerResponseName { get; set; }

    public string EvalRobustnessText { get; set; } = string.Empty;

    public PredictionProfiler? Profiler { get; set; }

    public IReadOnlyList<string>? ProfilerFactorNames { get; set; }

    public IReadOnlyList<Factor> Factors { get; set; } = [];

    public IReadOnlyList<double[]> CodedRuns { get; set; } = [];

    public double[] ObservedValues { get; set; } = [];

    /// <summary>The per-factor control spreads the robustness propagates.</summary>
    public IReadOnlyList<FactorVariation> InputVariation { get; set; } = [];

    // ── Ternary (three-component mixture) ────────────────────────────────────
    public IReadOnlyList<MixtureComponent>? MixtureComponents { get; set; }

    public IReadOnlyList<string>? TernaryComponentNames { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasTernary))]
    private TernarySurfaceData? _ternary;

    public bool HasTernary => Ternary is not null;

    // ── Cartesian surface over two numeric factors ───────────────────────────
    public bool SupportsCartesian { get; set; }

    public int SurfaceXIndex { get; set; }

    public int SurfaceYIndex { get; set; }

    public string CartesianXName { get; set; } = string.Empty;

    public string CartesianYName { get; set; } = string.Empty;

    /// <summary>Back-transformed predictions, [y step, x step], over the two surface factors' coded ranges.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCartesian))]
    private double[,]? _evalSurface;

    public bool HasCartesian => EvalSurface is not null;

    /// <summary>The coded span of the two surface factors, which the surface grid covers.</summary>
    public SurfaceExtent? SurfaceSpan => SupportsCartesian && Factors.Count > Math.Max(SurfaceXIndex, SurfaceYIndex)
        ? new SurfaceExtent(Factors[SurfaceXIndex].CodedMin, Factors[SurfaceXIndex].CodedMax, Factors[SurfaceYIndex].CodedMin, Factors[SurfaceYIndex].CodedMax)
        : null;

    /// <summary>The analysed runs over the surface; a run whose other factors are not at the profiler's setting is off the slice.</summary>
    [ObservableProperty] private IReadOnlyList<SurfaceRunPoint>? _observedPoints;

    /// <summary>The colour range of the surface: its predictions and the observed values together.</summary>
    [ObservableProperty] private double _predMin;

    [ObservableProperty] private double _predMax;

    // ── Residual plots ───────────────────────────────────────────────────────
    public double[]? ResidVsFitX { get; set; }

    public double[]? ResidVsFitY { get; set; }

    public double[]? ResidOrderX { get; set; }

    public double[]? ResidOrderY { get; set; }

    public double[]? QQTheoretical { get; set; }

    public double[]? QQSample { get; set; }

    /// <summary>The run of each sorted QQ sample value.</summary>
    public int[]? QQRows { get; set; }

    public double[]? ResidHistogram { get; set; }

    /// <summary>The one-based run number of each residual (the analysed runs, excluded ones left out).</summary>
    public IReadOnlyList<int> RunNumbers { get; set; } = [];

    /// <summary>The runs clicked in the residual plots, which the exclude buttons leave out.</summary>
    private readonly SortedSet<int> _markedRuns = new();

    public IReadOnlyCollection<int> MarkedRuns => _markedRuns;

    [ObservableProperty] private string? _residVsFitSpecJson;

    [ObservableProperty] private string? _qqSpecJson;

    [ObservableProperty] private string? _residOrderSpecJson;

    [ObservableProperty] private string? _residHistSpecJson;

    /// <summary>The marked runs, or how to mark one.</summary>
    [ObservableProperty] private string _headline = string.Empty;

    /// <summary>The fit's quality in one line.</summary>
    public string FitLine => Fit is { } fit
        ? string.Format(CultureInfo.InvariantCulture, "R² = {0:0.0000} · Adj-R² = {1:0.0000} · RMSE = {2:0.####}",
            fit.RSquared, fit.AdjustedRSquared, fit.RootMeanSquareError)
        : string.Empty;

    /// <summary>Why no power transform (Box-Cox) can be fitted, or null when one can.</summary>
    public string? BoxCoxUnavailable => Fit is null || ObservedValues.All(y => y > 0 && double.IsFinite(y))
        ? null
        : Loc.T("Fit.TransformNeedsPositive");

    /// <summary>The residual plots as specs; marked runs are drawn grey.</summary>
    public void RebuildResidualSpecs()
    {
        string residual = Loc.T("Eval.Doc.Residual");
        ResidVsFitSpecJson = ResidVsFitX is { } fx && ResidVsFitY is { } fy
            ? ResidualSpecBuilder.ScatterJson(fx, fy, RunNumbers, Loc.T("Resid.Fitted"), residual, 0, _markedRuns)
            : null;
        ResidOrderSpecJson = ResidOrderX is { } ox && ResidOrderY is { } oy
            ? ResidualSpecBuilder.ScatterJson(ox, oy, RunNumbers, Loc.T("Resid.RunOrder"), residual, 0, _markedRuns)
            : null;
        QqSpecJson = QQTheoretical is { } qt && QQSample is { } qs && QQRows is { } rows
            ? ResidualSpecBuilder.QqJson(qt, qs, rows.Select(r => r < RunNumbers.Count ? RunNumbers[r] : r + 1).ToList(),
                Loc.T("Resid.NormalQuantile"), Loc.T("Resid.Standardized"), _markedRuns)
            : null;
        ResidHistSpecJson = ResidHistogram is { } h ? ResidualSpecBuilder.HistogramJson(h, residual, Loc.T("Resid.Count")) : null;
        Headline = _markedRuns.Count == 0
            ? Loc.T("Resid.ClickHint")
            : string.Format(CultureInfo.CurrentCulture, Loc.T("Resid.Marked"), string.Join(", ", _markedRuns));
    }

    /// <summary>Marks a run clicked in a residual plot, or unmarks it.</summary>
    [RelayCommand]
    private void ToggleResidualPoint(int runNumber)
    {
        if (!_markedRuns.Remove(runNumber)) _markedRuns.Add(runNumber);
        RebuildResidualSpecs();
        RebuildObservedPoints();
    }

    // ── Effect plots (half-normal, Pareto) ───────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasScreeningPlots))]
    private string? _halfNormalSpecJson;

    [ObservableProperty] private string? _paretoSpecJson;

    public bool HasScreeningPlots => HalfNormalSpecJson is not null;

    private HalfNormalPlotData? _halfNormal;

    private ParetoPlotData? _pareto;

    /// <summary>The effects chosen by clicking the plots; null: the half-normal plot's active effects.</summary>
    private HashSet<string>? _importantEffects;

    /// <summary>The important effects, in the fit's term order.</summary>
    public IReadOnlyList<string> ImportantEffects
    {
        get
        {
            if (Fit is null || _halfNormal is null) return [];
            var chosen = _importantEffects
                ?? _halfNormal.Points.Where(p => p.IsActive).Select(p => p.Label).ToHashSet(StringComparer.Ordinal);
            return Fit.Coefficients.Select(c => c.Term).Where(chosen.Contains).ToList();
        }
    }

    public bool HasImportantEffects => ImportantEffects.Count > 0;

    public string ImportantEffectsCaption => HasImportantEffects
        ? string.Format(CultureInfo.CurrentCulture, Loc.T("Screening.Important"), string.Join(", ", ImportantEffects))
        : Loc.T("Screening.NoneImportant");

    /// <summary>Which scale the Pareto bars and limits are on.</summary>
    public string ScreeningNote => _pareto is null || _halfNormal is null ? string.Empty
        : _pareto.Scale == ParetoScale.Residual
            ? string.Format(CultureInfo.CurrentCulture, Loc.T("Screening.Note.Residual"), _pareto.ResidualDf, _pareto.Alpha)
            : string.Format(CultureInfo.CurrentCulture, Loc.T("Screening.Note.Lenth"), _halfNormal.Scale.MarginOfError);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasInteractionPlot))]
    private string? _interactionSpecJson;

    [ObservableProperty] private string _interactionTitle = string.Empty;

    public bool HasInteractionPlot => InteractionSpecJson is not null;

    [RelayCommand]
    private void ToggleHalfNormalEffect(int index) => ToggleEffect(_halfNormal?.LabelAt(index));

    [RelayCommand]
    private void ToggleParetoEffect(int index) => ToggleEffect(_pareto?.LabelAt(index));

    [RelayCommand]
    private void ResetImportantEffects()
    {
        _importantEffects = null;
        RebuildEffectPlots();
    }

    private void ToggleEffect(string? label)
    {
        if (label is null) return;
        _importantEffects ??= new HashSet<string>(ImportantEffects, StringComparer.Ordinal);
        if (!_importantEffects.Remove(label)) _importantEffects.Add(label);
        RebuildEffectPlots();
    }

    /// <summary>The first two-factor interaction of the model, its second factor traced at −1 and +1.</summary>
    private void RebuildInteractionPlot()
    {
        InteractionSpecJson = null;
        if (Fit is null) return;
        var names = Factors.Select(f => f.Name).ToList();
        foreach (var term in Fit.Coefficients.Select(c => c.Term))
        {
            var parts = term.Split('·');
            int a = parts.Length == 2 ? names.IndexOf(parts[0]) : -1;
            int b = parts.Length == 2 ? names.IndexOf(parts[1]) : -1;
            if (a < 0 || b < 0 || a == b) continue;
            var data = InteractionPlotBuilder.FromFit(Fit, Factors.Count, CurrentPoint(), InteractionAxis.Coded(a, names[a]), b, names[b],
                [new InteractionLevel(-1, "−1"), new InteractionLevel(1, "+1")], Name,
                codedRuns: CodedRuns, observed: ObservedValues.Select(Transform.Forward).ToList());
            InteractionTitle = names[a] + " × " + names[b];
            InteractionSpecJson = InteractionSpecBuilder.BuildJson(data);
            return;
        }
    }

    // ── Robustness (propagation of error) ────────────────────────────────────
    [ObservableProperty] private bool _hasInputVariation;

    /// <summary>The propagated response standard deviation at the profiler's point.</summary>
    [ObservableProperty] private string _poeAtCurrent = string.Empty;

    /// <summary>The propagated standard deviation over the surface factors ([y step, x step]), the others at the profiler's point.</summary>
    [ObservableProperty] private double[,]? _poeSurface;

    [ObservableProperty] private string? _poeSpecJson;

    // ── Mixture trace ────────────────────────────────────────────────────────
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasMixtureTrace))]
    private string? _mixtureTraceSpecJson;

    public bool HasMixtureTrace => MixtureTraceSpecJson is not null;

    /// <summary>The trace curves drawn natively: deviation from the reference blend against the fitted response.</summary>
    [ObservableProperty] private IReadOnlyList<LineSeries>? _mixtureTraceSeries;

    /// <summary>The components by the response range their trace spans, largest first.</summary>
    [ObservableProperty] private IReadOnlyList<TraceRankingRow> _traceRanking = [];

    private static readonly string[] TraceColors = ["#1e66c0", "#d6602a", "#349658", "#9458b4", "#c4a428", "#3ca8be", "#be4878", "#787c84"];

    /// <summary>
    /// The mixture trace from the profiler's blend: each component swept over the range it can
    /// reach, the others rebalanced along <paramref name="direction"/>.
    /// </summary>
    public void RebuildMixtureTrace(MixtureDirection direction)
    {
        if (Fit is null || MixtureBlend.ComponentIndices(Factors).Count < 2) return;
        if (Profiler is { } profiler) profiler.Direction = direction;
        var plot = MixtureTraceBuilder.Build(Fit, Factors, CurrentPoint(), direction);
        MixtureTraceSeries = plot.Curves.Select((c, i) => new LineSeries(c.ComponentName, c.Deviation.ToArray(), c.Response.ToArray(),
            TraceColors[i % TraceColors.Length])).ToList();
        TraceRanking = MixtureTraceSpecBuilder.RankingRows(plot).Select(r => new TraceRankingRow(r.Component, r.DisplayText)).ToList();
        MixtureTraceSpecJson = MixtureTraceSpecBuilder.BuildJson(plot, Name, Loc.T("Trace.Deviation"));
    }

    /// <summary>Samples the fitted blend surface over the simplex of the three components.</summary>
    /// <param name="pseudo">True: the axes run over the pseudo-components (each from its lower bound).</param>
    /// <param name="margin">The constraint margin of a blend (negative outside).</param>
    public void RebuildTernary(bool pseudo, Func<double[], double> margin)
    {
        if (Fit is null || MixtureComponents is not { Count: 3 } parts) return;
        int[] index = parts.Select(p => Factors.ToList().IndexOf(p)).ToArray();
        double lowerSum = parts.Sum(p => p.Lower);
        int r = SurfaceResolution;
        var values = new double[r + 1, r + 1];
        var margins = new double[r + 1, r + 1];
        for (int ct = 0; ct <= r; ct++)
        {
            for (int dk = 0; ct + dk <= r; dk++)
            {
                double[] share = [ct / (double)r, dk / (double)r, (r - ct - dk) / (double)r];
                var point = new double[Factors.Count];
                double bound = double.PositiveInfinity;
                for (int k = 0; k < 3; k++)
                {
                    double x = pseudo ? parts[k].Lower + (1 - lowerSum) * share[k] : share[k];
                    point[index[k]] = x;
                    bound = Math.Min(bound, Math.Min(x - parts[k].Lower, parts[k].Upper - x));
                }
                values[ct, dk] = Transform.Inverse(Fit.Predict(point));
                margins[ct, dk] = Math.Min(bound, margin(point));
            }
        }
        Ternary = new TernarySurfaceData(r, values, margins, pseudo);
    }

    /// <summary>Samples the fitted surface over the two surface factors, the others at the profiler's setting.</summary>
    public void RebuildCartesianSurface()
    {
        if (Fit is null || !SupportsCartesian) return;
        EvalSurface = SurfaceOf(point => Transform.Inverse(Fit.Predict(point)));
        RebuildObservedPoints();
    }

    /// <summary>A value sampled over the two surface factors' coded ranges, the others at the profiler's setting.</summary>
    private double[,] SurfaceOf(Func<double[], double> value)
    {
        var fx = Factors[SurfaceXIndex];
        var fy = Factors[SurfaceYIndex];
        var point = CurrentPoint();
        int r = SurfaceResolution;
        var surface = new double[r + 1, r + 1];
        for (int iy = 0; iy <= r; iy++)
        {
            point[SurfaceYIndex] = fy.CodedMin + (fy.CodedMax - fy.CodedMin) * iy / r;
            for (int ix = 0; ix <= r; ix++)
            {
                point[SurfaceXIndex] = fx.CodedMin + (fx.CodedMax - fx.CodedMin) * ix / r;
                surface[iy, ix] = value(point);
            }
        }
        return surface;
    }

    public void RebuildObservedPoints()
    {
        if (Fit is null || !SupportsCartesian) return;
        var current = CurrentPoint();
        ObservedPoints = CodedRuns.Select((run, i) =>
        {
            int number = i < RunNumbers.Count ? RunNumbers[i] : i + 1;
            bool offSlice = Enumerable.Range(0, Math.Min(run.Length, current.Length))
                .Any(f => f != SurfaceXIndex && f != SurfaceYIndex && Math.Abs(run[f] - current[f]) > 1e-9);
            return new SurfaceRunPoint(number, run[SurfaceXIndex], run[SurfaceYIndex],
                i < ObservedValues.Length ? ObservedValues[i] : double.NaN, Transform.Inverse(Fit.Predict(run)), offSlice, _markedRuns.Contains(number));
        }).ToList();
    }

    /// <summary>The half-normal and Pareto plots of the fit's effects.</summary>
    public void RebuildEffectPlots()
    {
        if (Fit is null) return;
        _pareto = ParetoPlotBuilder.FromFit(Fit, Name) with { Selected = _importantEffects };
        _halfNormal = HalfNormalPlotBuilder.FromFit(Fit, Name, alpha: Fit.Alpha) with { Selected = _importantEffects };
        ParetoSpecJson = ParetoSpecBuilder.BuildJson(_pareto);
        HalfNormalSpecJson = HalfNormalSpecBuilder.BuildJson(_halfNormal);
        OnPropertyChanged(nameof(ImportantEffects));
        OnPropertyChanged(nameof(HasImportantEffects));
        OnPropertyChanged(nameof(ImportantEffectsCaption));
        OnPropertyChanged(nameof(ScreeningNote));
        RebuildInteractionPlot();
    }

    /// <summary>The response spread propagated from the input variation to the profiler's point.</summary>
    public void RebuildRobustnessSpecs()
    {
        if (Fit is null || Factors.Count == 0) return;
        var poe = new PropagationOfError(Fit, Factors, InputVariation) { Direction = Profiler?.Direction ?? default };
        HasInputVariation = poe.HasInputVariation;
        PoeAtCurrent = poe.At(CurrentPoint()).ToString("0.####", CultureInfo.CurrentCulture);
        PoeSurface = poe.HasInputVariation && SupportsCartesian ? SurfaceOf(poe.At) : null;
        PoeSpecJson = PoeSurface is { } surface
            ? ResponseSurfaceSpecBuilder.BuildContourJson(surface, new SurfaceLabels(CartesianXName, CartesianYName, "PoE " + Name), extent: SurfaceSpan)
            : null;
    }

    /// <summary>Sets the colour range to span the shown surface and the observed values.</summary>
    public void UpdateGlobalPredictedRange()
    {
        var values = new List<double>(ObservedValues);
        if (Ternary is { } ternary)
        {
            values.Add(ternary.Min);
            values.Add(ternary.Max);
        }
        if (EvalSurface is { } surface) values.AddRange(surface.Cast<double>());
        var finite = values.Where(double.IsFinite).ToList();
        if (finite.Count == 0) return;
        PredMin = finite.Min();
        PredMax = finite.Max();
    }

    private double[] CurrentPoint()
    {
        var point = new double[Factors.Count];
        if (Profiler is { } profiler)
            for (int i = 0; i < point.Length && i < profiler.Current.Count; i++) point[i] = profiler.Current[i];
        return point;
    }
}
