using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using ObtaRen.Core.Design;
using ObtaRen.Core.Evaluation;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The design's own evaluation (efficiencies, VIF, correlation, power per term), the strategy
/// comparison with the candidate designs of each family as variants, and the power curves, all
/// through the core's Evaluation classes on the current design and the project's model.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>The colours of the variants and the power curves, in turn.</summary>
    private static readonly string[] SeriesColors =
        ["#1E66C0", "#D9480F", "#2B8A3E", "#862E9C", "#C92A2A", "#0B7285", "#E67700", "#5C940D", "#364FC7", "#A61E4D"];

    /// <summary>The design of the project, or null with a status message when there is none.</summary>
    private DesignMatrix? CurrentDesign() => _design.LastDesign?.Design ?? NoResult<DesignMatrix>("Msg.NoDesign");

    private static string Number(double value, string format)
        => double.IsFinite(value) ? value.ToString(format, CultureInfo.InvariantCulture) : "—";

    /// <summary>Evaluates the current design for the project's model and shows its document and correlation map.</summary>
    [RelayCommand]
    private void EvaluateDesign()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute) || CurrentDesign() is not { } design) return;
        try
        {
            var model = AnalysisModel(design.Factors);
            var diagnostics = DesignEvaluator.Evaluate(design, model);
            var powers = DesignEvaluationExtras.PerEffectPower(design, model, EffectSignalToNoise, EffectPowerAlpha);
            EvaluationCorrelationLabels = diagnostics.CorrelationLabels;
            EvaluationCorrelation = diagnostics.CorrelationMatrix;
            var builder = new OutputDocumentBuilder(Loc.T("DesignEval.Doc.Title"));
            builder.Group(Loc.T("DesignEval.Doc.Title"), level: 1, useCard: false, blockId: "design-eval", configure: g =>
            {
                g.Param(Loc.T("DesignEval.Model"), ModelDescription);
                g.Param(Loc.T("DesignEval.Runs"), diagnostics.Runs);
                g.Param(Loc.T("DesignEval.Parameters"), diagnostics.Parameters);
                g.Param(Loc.T("DesignEval.DEff"), Number(diagnostics.DEfficiency, "0.0") + " %");
                g.Param(Loc.T("DesignEval.AEff"), Number(diagnostics.AEfficiency, "0.0") + " %");
                g.Param(Loc.T("DesignEval.GEff"), Number(diagnostics.GEfficiency, "0.0") + " %");
                g.Param(Loc.T("DesignEval.Condition"), Number(diagnostics.ConditionNumber, "0.###"));
                g.SubSectionHeader(string.Format(CultureInfo.CurrentCulture, Loc.T("DesignEval.Terms"), EffectSignalToNoise, EffectPowerAlpha));
                g.TableHeader(Loc.T("Eval.Doc.Term"), "VIF", Loc.T("DesignEval.RelVar"), Loc.T("DesignEval.Power"));
                foreach (var p in powers)
                    g.TableRow(p.Label, p.Label, Number(diagnostics.Vif.TryGetValue(p.Label, out var vif) ? vif : double.NaN, "0.###"),
                        Number(p.RelativeVariance, "0.####"), Number(p.Power, "0.###"));
                foreach (var warning in diagnostics.Warnings) g.Text(warning);
            });
            EvaluationDocument = builder.Build();
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Evaluate);
        }
    }

    /// <summary>
    /// Compares the direct and the sequential strategy for the project's factors, and lists the
    /// screening and response-surface designs of each family as variants with their efficiencies.
    /// </summary>
    [RelayCommand]
    private void CompareStrategies()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute)) return;
        try
        {
            var factors = CoreFactors();
            int k = factors.Count;
            StrategyFactorCount = k;
            StrategyMaxActive = k;
            HasStrategyFactors = k >= 2;
            if (!HasStrategyFactors)
            {
                StatusMessage = Loc.T("Strategy.NeedsFactors");
                StatusIsError = true;
                return;
            }
            if (StrategyActiveFactors < 1 || StrategyActiveFactors > k) StrategyActiveFactors = StrategyComparison.DefaultActiveFactors(k);
            var result = StrategyComparison.Compare(k, _project.Responses.Count, new StrategyComparisonOptions
            {
                ActiveFactors = StrategyActiveFactors,
                Screening = StrategyScreeningDesign ?? default,
                Rsm = StrategyRsmDesign ?? default,
                ValidationRuns = StrategyValidationRuns,
                CenterPoints = StrategyCenterPoints,
                ContinuousAxes = factors.Count(f => f.Type == FactorType.Continuous),
                CategoricalLevelProduct = factors.OfType<CategoricalFactor>().Aggregate(1, (product, f) => product * Math.Max(1, f.Levels.Count)),
            });
            StrategyComparisonDocument = StrategyDocument(result);
            StrategyScreeningVariants = Variants(DesignFamilyCatalog.ScreeningCandidates(k, StrategyCenterPoints), factors);
            StrategyRsmVariants = Variants(DesignFamilyCatalog.RsmCandidates(k, StrategyCenterPoints), factors);
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Evaluate);
        }
    }

    private static OutputDocument StrategyDocument(StrategyComparisonResult result)
    {
        var builder = new OutputDocumentBuilder(Loc.T("Strategy.Title"));
        builder.Group(Loc.T("Strategy.Title"), level: 1, useCard: false, blockId: "strategy", configure: g =>
        {
            g.Param(Loc.T("Strategy.ActiveFactors"), string.Format(CultureInfo.CurrentCulture, "{0} / {1}", result.ActiveFactors, result.FactorCount));
            g.TableHeader(Loc.T("Strategy.Doc.Path"), Loc.T("Strategy.Doc.Phase"), Loc.T("DesignEval.Runs"), Loc.T("DesignEval.Parameters"));
            foreach (var path in new[] { result.Direct, result.Sequential })
            {
                foreach (var phase in path.Phases)
                    g.TableRow(phase.Key, Loc.T(path.Key), Loc.T(phase.Key), phase.Runs, string.Empty);
                g.TableRow(path.Key, Loc.T(path.Key), Loc.T("Strategy.Doc.Total"), path.TotalRuns, path.ModelParameters);
            }
            g.Text(string.Format(CultureInfo.CurrentCulture,
                Loc.T(result.SequentialWins ? "Strategy.Doc.SequentialSaves" : "Strategy.Doc.DirectSaves"), Math.Abs(result.Savings)));
        });
        return builder.Build();
    }

    /// <summary>
    /// The candidates as variants: each evaluated for its own model (efficiencies, fraction of
    /// design space, prediction-variance profiles, lack-of-fit and pure-error df). A candidate
    /// carries its design, in the project's factors, only when they are all continuous.
    /// </summary>
    private static List<DesignEvaluationVariant> Variants(IReadOnlyList<DesignCandidate> candidates, IReadOnlyList<Factor> factors)
    {
        bool applicable = factors.All(f => f.Type == FactorType.Continuous);
        var variants = new List<DesignEvaluationVariant>();
        foreach (var candidate in candidates)
        {
            var design = applicable ? new DesignMatrix(factors, candidate.Design.Coded, candidate.Design.RunKinds) : candidate.Design;
            var model = ModelSpec.Standard(design.Factors, candidate.ModelKind);
            var diagnostics = DesignEvaluator.Evaluate(design, model);
            int distinct = Enumerable.Range(0, design.RunCount)
                .Select(i => string.Join(";", Enumerable.Range(0, design.FactorCount).Select(j => Math.Round(design.Coded[i, j], 9).ToString("R", CultureInfo.InvariantCulture))))
                .Distinct().Count();
            variants.Add(new DesignEvaluationVariant
            {
                Label = candidate.Detail.Length > 0 ? Loc.T(candidate.LabelKey) + " " + candidate.Detail : Loc.T(candidate.LabelKey),
                ColorHex = SeriesColors[variants.Count % SeriesColors.Length],
                Kind = KindOf(candidate.LabelKey),
                Runs = design.RunCount,
                DEfficiency = diagnostics.DEfficiency,
                AEfficiency = diagnostics.AEfficiency,
                GEfficiency = diagnostics.GEfficiency,
                LackOfFitDf = Math.Max(0, distinct - model.ParameterCount),
                PureErrorDf = design.RunCount - distinct,
                Design = applicable ? design : null,
                FdsFraction = diagnostics.FractionOfDesignSpace.Fraction.ToArray(),
                FdsSpv = diagnostics.FractionOfDesignSpace.ScaledPredictionVariance.ToArray(),
                PvProfiles = DesignEvaluationExtras.PredictionVarianceProfiles(design, model)
                    .Select(p => (p.Factor, p.Coded.ToArray(), p.ScaledPredictionVariance.ToArray())).ToList(),
            });
        }
        return variants;
    }

    /// <summary>The comparison tables list the variants as they stand: the candidates compared, less those removed.</summary>
    partial void OnStrategyScreeningVariantsChanged(IReadOnlyList<DesignEvaluationVariant>? value) => ScreeningComparisonDocument =
        VariantDocument(string.Format(CultureInfo.CurrentCulture, Loc.T("Strategy.ScreeningCandidates"), StrategyFactorCount), value ?? []);

    partial void OnStrategyRsmVariantsChanged(IReadOnlyList<DesignEvaluationVariant>? value) => RsmComparisonDocument =
        VariantDocument(string.Format(CultureInfo.CurrentCulture, Loc.T("Strategy.RsmCandidates"), StrategyFactorCount), value ?? []);

    /// <summary>The design kind of a candidate's family, which its variant's Apply makes the project's.</summary>
    private static DesignKind KindOf(string labelKey) => labelKey switch
    {
        "Strategy.Design.Full" => DesignKind.FullFactorial,
        "Strategy.Design.Fractional" => DesignKind.FractionalFactorial,
        "Strategy.Design.PB" => DesignKind.PlackettBurman,
        "Strategy.Design.Dsd" => DesignKind.DefinitiveScreening,
        "Strategy.Design.Ccd" => DesignKind.CentralComposite,
        "Strategy.Design.Bbd" => DesignKind.BoxBehnken,
        _ => DesignKind.Optimal,
    };

    private static OutputDocument VariantDocument(string title, IReadOnlyList<DesignEvaluationVariant> variants)
    {
        var builder = new OutputDocumentBuilder(title);
        builder.Group(title, level: 1, useCard: false, configure: g =>
        {
            g.TableHeader(Loc.T("Strategy.Doc.Design"), Loc.T("DesignEval.Runs"), "D %", "A %", "G %", Loc.T("Strategy.Doc.LofDf"), Loc.T("Strategy.Doc.PeDf"));
            foreach (var v in variants)
                g.TableRow(v.Label, v.Label, v.Runs, Number(v.DEfficiency, "0.0"), Number(v.AEfficiency, "0.0"), Number(v.GEfficiency, "0.0"), v.LackOfFitDf, v.PureErrorDf);
        });
        return builder.Build();
    }

    /// <summary>
    /// The power of each model term's test on the current design, against the number of runs
    /// (whole replicates of the design, up to <see cref="PowerMaxReplicates"/>) at the effect
    /// <see cref="PowerDelta"/>, or against the effect up to <see cref="PowerDelta"/> at the
    /// design's runs. Where every term reaches power 0.99 the curves end (saturated).
    /// </summary>
    [RelayCommand]
    private void ComputePower()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCompute) || CurrentDesign() is not { } design) return;
        try
        {
            var model = AnalysisModel(design.Factors);
            // By replicates, the search runs over whole replicates; where the curves saturate they
            // are drawn again, finer, up to there.
            var curves = PowerByEffectSize
                ? PowerAnalysisCalculator.PowerVersusEffectSize(design, model, PowerAlphaLevel, PowerDelta)
                : PowerAnalysisCalculator.PowerVersusReplicates(design, model, PowerDelta, PowerAlphaLevel, PowerMaxReplicates, 1);
            double end = SaturatedAt(curves);
            if (!PowerByEffectSize && double.IsFinite(end))
            {
                curves = PowerAnalysisCalculator.PowerVersusReplicates(design, model, PowerDelta, PowerAlphaLevel,
                    Math.Max(2, (int)Math.Round(end / design.RunCount)));
                end = SaturatedAt(curves);
            }
            if (curves.Count == 0)
            {
                PowerSeries = [];
                PowerDocument = null;
                StatusMessage = Loc.T("Power.NoCurves");
                StatusIsError = true;
                return;
            }
            PowerCurveSaturated = double.IsFinite(end);
            PowerHighlight = null;
            PowerSeries = curves.Select((c, n) =>
            {
                var kept = c.X.Select((x, i) => (x, p: c.Power[i])).Where(point => point.x <= end).ToList();
                return new LineSeries(c.Term, kept.Select(p => p.x).ToArray(), kept.Select(p => p.p).ToArray(), SeriesColors[n % SeriesColors.Length]);
            }).ToList();
            PowerDocument = PowerCurveDocument(curves, design.RunCount, end);
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.Evaluate);
        }
    }

    /// <summary>Where every curve has reached power 0.99 (infinite when one never does).</summary>
    private static double SaturatedAt(IReadOnlyList<PowerCurve> curves)
        => curves.Count == 0 ? double.PositiveInfinity
            : curves.Max(c => c.X.Where((_, i) => c.Power[i] >= 0.99).DefaultIfEmpty(double.PositiveInfinity).First());

    /// <summary>Per term: its power at the design as it is (or at the effect δ), and where the curve reaches the target power.</summary>
    private OutputDocument PowerCurveDocument(IReadOnlyList<PowerCurve> curves, int runs, double end)
    {
        var ci = CultureInfo.CurrentCulture;
        double at = PowerByEffectSize ? PowerDelta : runs;
        var builder = new OutputDocumentBuilder(Loc.T("Power.Title"));
        builder.Group(Loc.T("Power.Title"), level: 1, useCard: false, blockId: "power", configure: g =>
        {
            g.Param(Loc.T("Power.Delta"), PowerDelta.ToString("0.###", ci));
            g.Param("α", PowerAlphaLevel.ToString("0.###", ci));
            g.TableHeader(Loc.T("Eval.Doc.Term"),
                string.Format(ci, Loc.T(PowerByEffectSize ? "Power.Doc.AtDelta" : "Power.Doc.AtRuns"), at),
                string.Format(ci, Loc.T(PowerByEffectSize ? "Power.Doc.DeltaForTarget" : "Power.Doc.RunsForTarget"), PowerTarget));
            foreach (var c in curves)
            {
                int here = Enumerable.Range(0, c.X.Count).FirstOrDefault(i => Math.Abs(c.X[i] - at) < 1e-9, -1);
                int target = Enumerable.Range(0, c.X.Count).FirstOrDefault(i => c.Power[i] >= PowerTarget, -1);
                g.TableRow(c.Term, c.Term, here >= 0 ? Number(c.Power[here], "0.###") : "—",
                    target >= 0 ? Number(c.X[target], "0.##") : Loc.T("Power.Doc.NotReached"));
            }
            if (double.IsFinite(end)) g.Text(string.Format(ci, Loc.T("Power.Saturated"), end.ToString("0.##", ci)));
        });
        return builder.Build();
    }
}
