using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using Dortetro.Output.Values;
using MathNet.Numerics.Distributions;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Simulation;
using ObtaRen.Core.Transforms;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Help;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The evaluation job: the measured responses of the design table are fitted one by one
/// (<see cref="BuildAnalysisResponse"/>), and the selected response is shown through the builder's
/// evaluation properties (<see cref="UpdateProxyFromResponses"/>).
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>The evaluated responses, one per measured response column.</summary>
    public ObservableCollection<AnalysisResponseVm> AnalysisResponses { get; } = new();

    /// <summary>The runs and responses of the last evaluation.</summary>
    private AnalysisData? _analysisData;

    /// <summary>True: a split-plot design is fitted by least squares instead of REML.</summary>
    [ObservableProperty] private bool _useOlsForSplitPlot;

    /// <summary>The significance level of the fits' intervals and p-value marks.</summary>
    [ObservableProperty] private double _glmAlpha = 0.05;

    /// <summary>The response shown in the builder: the first selected one.</summary>
    private AnalysisResponseVm? PrimaryResponse => AnalysisResponses.FirstOrDefault(r => r.IsSelected);

    /// <summary>The whole plot of each analysed run, or null without a split-plot structure.</summary>
    private int[]? AnalysisBlocks => AnalysedRuns(_design.LastBlocks);

    /// <summary>The sub-plot of each analysed run, or null.</summary>
    private int[]? AnalysisBlocks2 => AnalysedRuns(_design.LastBlocks2);

    /// <summary>The number of groups (blocks or whole plots) of the last design.</summary>
    private int LastGroupCount => _design.LastBlocks is { Length: > 0 } blocks ? blocks.Distinct().Count() : 0;

    /// <summary>The confirmation runs, under the report's name.</summary>
    private IReadOnlyList<ConfirmationRunVm> ConfirmationRunRows => ConfirmationRuns;

    private string StrategyName => LocalizeEnum(_project.Config.Strategy);

    private string ModelDescription => string.IsNullOrWhiteSpace(_project.Config.CustomTerms)
        ? LocalizeEnum(_project.Config.ModelKind)
        : _project.Config.CustomTerms;

    /// <summary>Fits every measured response of the design table and shows the first.</summary>
    [RelayCommand]
    private void Evaluate()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute)) return;
        if (_design.LastDesign?.Design is not { } design)
        {
            StatusMessage = Loc.T("Msg.NoDesign");
            StatusIsError = true;
            return;
        }
        ClearOptimization();
        // The confirmation verdicts of the earlier fits do not carry over either.
        foreach (var run in ConfirmationRuns) run.ClearResult();
        ConfirmationSummaryText = string.Empty;
        try
        {
            var measured = MeasuredData(design);
            var data = AnalysisData.From(design, measured, IsRunExcluded);
            var factors = design.Factors;
            bool isMixture = factors.Any(f => f is MixtureComponent);
            var model = AnalysisModel(factors);
            var coded = CodedRows(data.Design);
            var cellExclusions = _project.CellExclusions ?? [];
            var shown = AnalysisResponses.Where(r => r.IsSelected).Select(r => r.Name).ToList();
            var constraints = CoreConstraints(factors);
            Func<double[], double> ternaryMargin = point => constraints.IsFeasible(point, factors) ? double.PositiveInfinity : -1;

            DetachResponseHandlers();
            AnalysisResponses.Clear();
            _analysisData = data;
            var unmeasured = new List<string>();
            for (int j = 0; j < data.Data.ResponseNames.Count; j++)
            {
                // A response with excluded values is fitted on the runs left after those too.
                string name = data.Data.ResponseNames[j];
                var own = cellExclusions.Any(c => c.ResponseName == name)
                    ? AnalysisData.From(design, measured, i => IsRunExcluded(i) || cellExclusions.Any(c => c.RunIndex == i && c.ResponseName == name))
                    : data;
                if (Enumerable.Range(0, own.Design.RunCount).Any(i => !double.IsFinite(own.Data.Values[i, j])))
                {
                    unmeasured.Add(name);
                    continue;
                }
                var response = BuildAnalysisResponse(own.Data, j, factors, isMixture, model, ReferenceEquals(own, data) ? coded : CodedRows(own.Design), own.Design, ternaryMargin);
                response.RunNumbers = own.Rows.Select(i => i + 1).ToList();
                response.RebuildResidualSpecs();
                response.RebuildObservedPoints();
                response.PropertyChanged += OnAnalysisResponsePropertyChanged;
                AnalysisResponses.Add(response);
            }
            foreach (var response in AnalysisResponses.Where(r => shown.Contains(r.Name))) response.IsSelected = true;
            if (AnalysisResponses.Count > 0 && PrimaryResponse is null) AnalysisResponses[0].IsSelected = true;
            UpdateProxyFromResponses();
            HasEvalResult = AnalysisResponses.Count > 0;
            _evaluatedProjectHash = HasEvalResult ? ResultsHash() : null;
            RebuildManualTerms();
            SyncSimulatorRows(refit: true);
            StatusIsError = !HasEvalResult;
            StatusMessage = unmeasured.Count == 0
                ? string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.Evaluated"), AnalysisResponses.Count)
                : string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.EvaluatedUnmeasured"), AnalysisResponses.Count, string.Join(", ", unmeasured));
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Evaluate);
        }
    }

    private static List<double[]> CodedRows(DesignMatrix design)
        => Enumerable.Range(0, design.RunCount)
            .Select(i => Enumerable.Range(0, design.FactorCount).Select(f => design.Coded[i, f]).ToArray())
            .ToList();

    /// <summary>Leaves the runs marked in a response's residual plots out of the analysis, each with its reason, and evaluates again.</summary>
    [RelayCommand]
    private Task ExcludeRunFromResiduals(AnalysisResponseVm? response) => ExcludeMarkedRunsAsync(response, valueOnly: false);

    /// <summary>Leaves only that response's values of the marked runs out, and evaluates again.</summary>
    [RelayCommand]
    private Task ExcludeValueFromResiduals(AnalysisResponseVm? response) => ExcludeMarkedRunsAsync(response, valueOnly: true);

    private async Task ExcludeMarkedRunsAsync(AnalysisResponseVm? response, bool valueOnly)
    {
        if (response is null || ExclusionReasonPrompt is null) return;
        if (response.MarkedRuns.Count == 0)
        {
            StatusMessage = Loc.T("Resid.ClickHint");
            StatusIsError = false;
            return;
        }
        var runs = (_project.RunExclusions ?? []).ToList();
        var cells = (_project.CellExclusions ?? []).ToList();
        var excluded = new List<int>();
        foreach (int run in response.MarkedRuns.ToList())
        {
            string? reason = await ExclusionReasonPrompt(new ExclusionReasonRequest(run, valueOnly ? response.Name : null));
            if (string.IsNullOrWhiteSpace(reason)) continue;
            int index = run - 1;
            if (valueOnly) cells.Add(new CellExclusionSpec(index, response.Name, reason, DateTime.UtcNow));
            else if (_excludedRuns.Add(index)) runs.Add(new RunExclusionSpec(index, reason, DateTime.UtcNow));
            excluded.Add(run);
        }
        if (excluded.Count == 0) return;
        _project = _project with { RunExclusions = runs, CellExclusions = cells };
        IsDirty = true;
        Evaluate();
        if (!StatusIsError)
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.RunsExcluded"), string.Join(", ", excluded));
    }

    /// <summary>Takes a response's important screening effects as the model's terms and evaluates again.</summary>
    [RelayCommand]
    private void AdoptScreeningSelection(AnalysisResponseVm? response)
    {
        if (response is not { HasImportantEffects: true }) return;
        string terms = string.Join(", ", response.ImportantEffects);
        _project = _project with { Config = _project.Config with { CustomTerms = terms } };
        IsDirty = true;
        Evaluate();
        if (!StatusIsError)
            StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.ScreeningAdopted"), terms);
    }

    /// <summary>The responses typed into the design table, one row per run (NaN where a cell is empty).</summary>
    private SimulatedData MeasuredData(DesignMatrix design)
    {
        TakeTableValues();
        var names = ColumnHeaders.Skip(1 + GroupColumnCount + design.FactorCount).ToList();
        var measured = _project.SimulatedValues ?? [];
        var values = new double[design.RunCount, names.Count];
        for (int i = 0; i < design.RunCount; i++)
            for (int k = 0; k < names.Count; k++)
                values[i, k] = i < measured.Length && k < measured[i].Length ? measured[i][k] ?? double.NaN : double.NaN;
        return new SimulatedData(names, values);
    }

    private static double CellValue(object? cell) => cell switch
    {
        null => double.NaN,
        double d => d,
        string s => double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                     || double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : double.NaN,
        IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
        _ => double.NaN,
    };

    /// <summary>The project's model: its custom terms, the mixture model of a pure mixture, else its standard model kind.</summary>
    private ModelSpec AnalysisModel(IReadOnlyList<Factor> factors)
    {
        var config = _project.Config;
        if (!string.IsNullOrWhiteSpace(config.CustomTerms))
            return ModelSpec.FromTermStrings(factors.Count, factors.Select(f => f.Name).ToList(),
                config.CustomTerms.Split([',', ';', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (IsPureMixture(factors))
            return MixtureModelSpec.Build(factors.Count,
                Enum.TryParse<MixtureModel>(config.MixtureModel, out var mixture) ? mixture : MixtureModel.Linear,
                factors.Select(f => f.Name).ToList());
        return ModelSpec.Standard(factors, Enum.TryParse<RsmModelKind>(config.ModelKind, out var kind) ? kind : RsmModelKind.MainEffects);
    }

    private int[]? AnalysedRuns(int[]? perRun)
    {
        if (perRun is null || _analysisData is not { } data || perRun.Length != data.FullData.Values.GetLength(0)) return null;
        return data.Rows.Select(i => perRun[i]).ToArray();
    }

    partial void DetachAnalysisHandlers() => DetachResponseHandlers();

    partial void OnProfilerChanged(PredictionProfiler? value) => RebuildProfilerSettings();

    /// <summary>The profiler card's rows: each factor's setting (a numeric factor takes a typed natural value), and the predictions there.</summary>
    private void RebuildProfilerSettings()
    {
        RebuildProfilerPredictions();
        ProfilerSettings.Clear();
        if (Profiler is not { } profiler || PrimaryResponse is not { } primary) return;
        for (int i = 0; i < primary.Factors.Count && i < profiler.Current.Count; i++)
        {
            double coded = profiler.Current[i];
            object natural = primary.Factors[i].ToNatural(coded);
            ProfilerSettings.Add(new ProfilerSettingRowVm(i, primary.Factors[i].Name, natural is double d ? d : coded, coded,
                natural is double, CommitProfilerSetting));
        }
    }

    /// <summary>Moves the profiler to a typed natural value and redraws the surface at the new point.</summary>
    private void CommitProfilerSetting(int index, double natural)
    {
        if (Profiler is not { } profiler || PrimaryResponse is not { } primary) return;
        double coded = primary.Factors[index].ToCoded(natural);
        profiler.SetFactor(index, coded);
        ProfilerRevision++;
        ProfilerFactorChanged(new ProfilerFactorChange(index, coded));
    }

    /// <summary>The changeability of each design factor (covariates are not in the design).</summary>
    private IReadOnlyList<Changeability> ActiveChangeabilities()
        => DesignFactorSpecs(_project)
            .Select(f => Enum.TryParse<Changeability>(f.Changeability, out var c) ? c : Changeability.Easy)
            .ToList();

    private static bool IsPureMixture(IReadOnlyList<Factor> factors)
        => factors.Count > 0 && factors.All(f => f is MixtureComponent);

    /// <summary>The factors of the current design, in its column order.</summary>
    private IReadOnlyList<Factor> BuildFactorList() => _design.LastDesign?.Design.Factors ?? [];

    /// <summary>A configuration value (design kind, strategy, model kind) in the user's language.</summary>
    private static string LocalizeEnum(string value)
    {
        foreach (var type in new[] { nameof(DesignKind), nameof(ModelingStrategy), nameof(RsmModelKind), nameof(MixtureModel) })
        {
            string key = $"Enum.{type}.{value}";
            string text = Loc.T(key);
            if (text != key) return text;
        }
        return value;
    }

    /// <summary>The graphics overview has no more columns than evaluated responses.</summary>
    private void RecomputeGraphicLayout()
    {
        if (AnalysisResponses.Count > 0 && GraphicColumns > AnalysisResponses.Count) GraphicColumns = AnalysisResponses.Count;
    }

    /// <summary>The values in ascending order and the index each came from.</summary>
    private static (double[] Sorted, int[] Rows) SortedWithRows(double[] values)
    {
        int[] rows = Enumerable.Range(0, values.Length).OrderBy(i => values[i]).ToArray();
        return (rows.Select(i => values[i]).ToArray(), rows);
    }

    /// <summary>The simulator's per-factor spreads, which the robustness propagates.</summary>
    private IReadOnlyList<FactorVariation> SimulatorVariation()
        => SimulatorRows.Select(r => new FactorVariation(r.Name, r.Nominal, r.Spread, r.Distribution)).ToList();

    /// <summary>
    /// The transform the response is fitted on: the chosen one, or under Auto the Box-Cox power
    /// when its advice recommends one. Transforms need positive responses; without them the fit
    /// stays untransformed and the note says so.
    /// </summary>
    private (ResponseTransform Transform, string Note) ResolveTransform(TransformChoice choice, IReadOnlyList<double[]> coded, double[] observed, ModelSpec model)
    {
        if (choice == TransformChoice.None) return (ResponseTransform.None, string.Empty);
        if (!observed.All(y => y > 0 && double.IsFinite(y)))
        {
            return choice == TransformChoice.Auto
                ? (ResponseTransform.None, string.Empty)
                : (ResponseTransform.None, " · " + Loc.T("Fit.TransformNeedsPositive"));
        }
        ResponseTransform transform;
        string name;
        switch (choice)
        {
            case TransformChoice.Log: transform = ResponseTransform.Log; name = "ln(y)"; break;
            case TransformChoice.Sqrt: transform = ResponseTransform.Sqrt; name = "√y"; break;
            case TransformChoice.Inverse: transform = ResponseTransform.Reciprocal; name = "1/y"; break;
            default:
                var advice = BoxCoxAdvice.From(BoxCoxEstimator.Estimate(coded, observed, model));
                if (choice == TransformChoice.Auto && !advice.Recommended) return (ResponseTransform.None, string.Empty);
                transform = ResponseTransform.BoxCox(advice.SuggestedLambda);
                name = advice.TransformName == "y^λ"
                    ? "y^" + advice.SuggestedLambda.ToString("0.##", CultureInfo.InvariantCulture)
                    : advice.TransformName;
                break;
        }
        return (transform, " · " + string.Format(CultureInfo.CurrentCulture, Loc.T("Fit.TransformNote"), name));
    }

    /// <summary>The evaluation document of a least-squares or REML fit: setup, fit quality, ANOVA with lack of fit, coefficients.</summary>
    private OutputDocument BuildEvalDocument(string responseName, string note, RsmModelFit fit, LackOfFitResult lackOfFit, IReadOnlyList<string>? denominatorLabels)
    {
        var inv = CultureInfo.InvariantCulture;
        var anova = fit.Anova;
        var builder = new OutputDocumentBuilder(Loc.T("Eval.Doc.Title"));
        builder.Group(
            string.Format(inv, Loc.T("Eval.Doc.Group"), responseName),
            level: 1,
            useCard: true,
            configure: g =>
            {
                g.SubSectionHeader(Loc.T("Eval.Doc.SetupSection"));
                g.Param(Loc.T("Eval.Doc.Response"), responseName);
                g.Param(Loc.T("Eval.Doc.Strategy"), StrategyName);
                g.Param(Loc.T("Eval.Doc.Model"), ModelDescription);
                if (note.Length > 0) g.Text(note.TrimStart(' ', '·'));

                g.SubSectionHeader(Loc.T("Eval.Doc.FitQuality"));
                g.Param("R²", fit.RSquared.ToString("0.0000", inv));
                g.ParamHelpId("doe.rsquared");
                g.Param("Adj-R²", fit.AdjustedRSquared.ToString("0.0000", inv));
                g.Param("Pred-R²", fit.PredictedRSquared.ToString("0.0000", inv));
                g.ParamHelpId("doe.rsquared.pred");
                g.Param("RMSE", fit.RootMeanSquareError.ToString("0.0000", inv));

                g.SubSectionHeader(Loc.T("Eval.Doc.Anova"));
                g.TableHeader([Loc.T("Eval.Glm.Source"), Loc.T("Eval.Doc.Df"), Loc.T("Eval.Doc.Ss"), Loc.T("Eval.Doc.Ms"), "F", Loc.T("Eval.Doc.PValue")]);
                g.TableColumnHelpId(5, "doe.pvalue");
                g.TableRow("model", [Loc.T("Eval.Glm.ModelRow"), anova.DfRegression.ToString(inv), anova.SsRegression.ToString("0.####", inv),
                    (anova.SsRegression / anova.DfRegression).ToString("0.####", inv), anova.FStatistic.ToString("0.00", inv), OutputValue.FromPValue(anova.PValue, GlmAlpha)]);
                g.TableRow("residual", [Loc.T("Eval.Doc.Residual"), anova.DfResidual.ToString(inv), anova.SsResidual.ToString("0.####", inv),
                    (anova.SsResidual / anova.DfResidual).ToString("0.####", inv), string.Empty, string.Empty]);
                if (lackOfFit.HasReplicates && lackOfFit.LackOfFitDf > 0)
                {
                    g.TableRow("lack-of-fit", [Loc.T("Eval.Doc.LackOfFit"), lackOfFit.LackOfFitDf.ToString(inv), lackOfFit.LackOfFitSS.ToString("0.####", inv),
                        (lackOfFit.LackOfFitSS / lackOfFit.LackOfFitDf).ToString("0.####", inv), lackOfFit.FStatistic.ToString("0.00", inv), OutputValue.FromPValue(lackOfFit.PValue, GlmAlpha)]);
                    g.TableRowHelpId("doe.lackoffit");
                    g.TableRow("pure-error", [Loc.T("Eval.Doc.PureError"), lackOfFit.PureErrorDf.ToString(inv), lackOfFit.PureErrorSS.ToString("0.####", inv),
                        (lackOfFit.PureErrorSS / lackOfFit.PureErrorDf).ToString("0.####", inv), string.Empty, string.Empty]);
                }
                g.TableRow("total", [Loc.T("Eval.Doc.Total"), anova.DfTotal.ToString(inv), anova.SsTotal.ToString("0.####", inv), string.Empty, string.Empty, string.Empty]);

                g.SubSectionHeader(Loc.T("Eval.Doc.Coefficients"));
                var header = new List<string> { Loc.T("Eval.Doc.Term"), Loc.T("Eval.Doc.Estimate"), Loc.T("Eval.Doc.StdError"), "t", Loc.T("Eval.Doc.PValue") };
                if (denominatorLabels is not null) header.Add(Loc.T("Eval.Doc.Stratum"));
                g.TableHeader(header.ToArray());
                g.TableColumnHelpId(1, "doe.estimate");
                g.TableColumnHelpId(2, "doe.stderr");
                if (denominatorLabels is not null) g.TableColumnHelpId(5, "doe.stratum");
                for (int i = 0; i < fit.Coefficients.Count; i++)
                {
                    var c = fit.Coefficients[i];
                    var row = new List<object?>
                    {
                        c.Term, c.Estimate.ToString("0.0000", inv), c.StdError.ToString("0.0000", inv),
                        c.TStatistic.ToString("0.00", inv), OutputValue.FromPValue(c.PValue, GlmAlpha),
                    };
                    if (denominatorLabels is not null) row.Add(i < denominatorLabels.Count ? denominatorLabels[i] : string.Empty);
                    g.TableRow(c.Term, row.ToArray());
                }
            },
            blockId: "eval-fit",
            helpText: BuildFitHelpText());
        return builder.Build();
    }

    /// <summary>Attaches the fit statistics' interpretations (model p, lack of fit, predicted R², overfit gap) to the fit block.</summary>
    private static void StampInterpretations(OutputDocument document, RsmModelFit fit, LackOfFitResult lackOfFit)
    {
        var group = document.Blocks.OfType<GroupBlock>().FirstOrDefault(b => b.BlockId == "eval-fit");
        if (group is null) return;
        var interpretations = DoeInterpretations.Evaluate(fit.Anova.PValue, lackOfFit.PValue,
            lackOfFit.HasReplicates && lackOfFit.LackOfFitDf > 0, fit.RSquared, fit.PredictedRSquared);
        DoeInterpretationStore.Set(group, interpretations);
    }

    private static string BuildFitHelpText() => DoeHelp.BuildFitHelp();

    /// <summary>The evaluation as text: fit statistics, ANOVA and lack-of-fit tests, coefficients.</summary>
    private string FormatFit(string responseName, string note, RsmModelFit fit, LackOfFitResult lackOfFit)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine(responseName + note);
        sb.AppendLine(string.Format(inv, "R² = {0:0.0000} · Adj-R² = {1:0.0000} · Pred-R² = {2:0.0000} · RMSE = {3:0.####}",
            fit.RSquared, fit.AdjustedRSquared, fit.PredictedRSquared, fit.RootMeanSquareError));
        sb.AppendLine(string.Format(inv, "{0}: F = {1:0.00}, p = {2:0.####}", Loc.T("Eval.Glm.ModelRow"), fit.Anova.FStatistic, fit.Anova.PValue));
        if (lackOfFit.HasReplicates && lackOfFit.LackOfFitDf > 0)
            sb.AppendLine(string.Format(inv, "{0}: F = {1:0.00}, p = {2:0.####}", Loc.T("Eval.Doc.LackOfFit"), lackOfFit.FStatistic, lackOfFit.PValue));
        foreach (var c in fit.Coefficients)
            sb.AppendLine(string.Format(inv, "  {0,-12} {1,12:0.0000}  (p = {2:0.####})", c.Term, c.Estimate, c.PValue));
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// How the factors' control spreads (the simulator's) carry into the response at the design
    /// centre, by propagation of error on the fitted scale.
    /// </summary>
    private string BuildRobustness(int j, IReadOnlyList<Factor> factors, ResponseTransform transform, RsmModelFit fit)
    {
        var ci = CultureInfo.CurrentCulture;
        string name = _analysisData is { } data && j < data.Data.ResponseNames.Count ? data.Data.ResponseNames[j] : string.Empty;
        var poe = new PropagationOfError(fit, factors, SimulatorVariation());
        if (!poe.HasInputVariation) return string.Format(ci, Loc.T("Eval.Robust.NoVariation"), name);
        string text = string.Format(ci, Loc.T("Eval.Robust.AtCenter"), name, poe.At(new double[factors.Count]), poe.ResidualStandardDeviation);
        return transform.Name == ResponseTransform.None.Name ? text : text + " " + string.Format(ci, Loc.T("Eval.Robust.Scale"), transform.Name);
    }

    /// <summary>The residual plots of a least-squares or REML fit: against fitted and run order, normal QQ, histogram.</summary>
    private static void BuildResidualPlots(AnalysisResponseVm target, RsmModelFit fit)
    {
        var diagnostics = fit.Diagnostics;
        int n = diagnostics.Residuals.Length;
        target.ResidVsFitX = (double[])diagnostics.Fitted.Clone();
        target.ResidVsFitY = (double[])diagnostics.Residuals.Clone();
        target.ResidOrderX = Enumerable.Range(1, n).Select(i => (double)i).ToArray();
        target.ResidOrderY = (double[])diagnostics.Residuals.Clone();
        var (sortedValues, rows) = SortedWithRows(diagnostics.StandardizedResiduals);
        target.QQTheoretical = Enumerable.Range(0, n).Select(i => Normal.InvCDF(0, 1, (i + 0.5) / n)).ToArray();
        target.QQSample = sortedValues;
        target.QQRows = rows;
        target.ResidHistogram = (double[])diagnostics.Residuals.Clone();
    }

    /// <summary>The two-stage analysis of a definitive screening design: the active factors, then the second-order terms among them.</summary>
    private static OutputDocument BuildDsdTwoStageDocument(DsdTwoStageResult result, IReadOnlyList<string> factorNames)
    {
        var inv = CultureInfo.InvariantCulture;
        string Name(int i) => i < factorNames.Count ? factorNames[i] : "X" + (i + 1).ToString(inv);
        var builder = new OutputDocumentBuilder(Loc.T("ModelSel.Dsd.Title"));
        builder.Group(Loc.T("ModelSel.Dsd.Title"), level: 1, useCard: false, configure: g =>
        {
            g.Param(Loc.T("ModelSel.Dsd.Status"), result.Status.ToString());
            g.Param(Loc.T("ModelSel.Dsd.Active"), result.ActiveFactors.Count == 0 ? "—" : string.Join(", ", result.ActiveFactors.Select(Name)));
            g.Param(Loc.T("ModelSel.Dsd.Stage1"), string.Format(inv, "σ² = {0:0.####} (df {1})", result.MainEffectSigmaSquared, result.MainEffectErrorDf));
            g.Param(Loc.T("ModelSel.Dsd.Stage2"), string.Format(inv, "σ² = {0:0.####} (df {1})", result.SecondOrderSigmaSquared, result.SecondOrderErrorDf));
            if (result.SecondOrderTerms.Count == 0) return;
            g.TableHeader([Loc.T("Eval.Doc.Term"), Loc.T("Eval.Doc.Estimate")]);
            for (int k = 0; k < result.SecondOrderTerms.Count; k++)
            {
                var (a, b) = result.SecondOrderTerms[k];
                string term = a == b ? Name(a) + "²" : Name(a) + "·" + Name(b);
                g.TableRow(term, [term, k < result.SecondOrderEstimates.Count ? result.SecondOrderEstimates[k].ToString("0.0000", inv) : string.Empty]);
            }
        }, blockId: "dsd-two-stage");
        return builder.Build();
    }
}
