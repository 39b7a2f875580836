using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// Generating the design of the chosen kind through the core generators, behind the licence gate,
/// the factor gate (<see cref="DesignIncompatible"/>) and the run-count guard
/// (<see cref="LargeDesignConfirmationRequested"/>).
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    [RelayCommand]
    private void Generate()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCreateDesigns)) return;
        var descriptor = SelectedDesignKind;
        string label = Loc.T(descriptor.LabelKey);
        try
        {
            var factors = CoreFactors();
            var fit = descriptor.FactorGate.Check(factors);
            if (fit != DesignFit.Ok)
            {
                // An optimal design is offered when its gate takes the factors the chosen kind refused.
                bool offerOptimal = descriptor.Kind != DesignKind.Optimal
                    && DesignKindRegistry.For(DesignKind.Optimal).FactorGate.Check(factors) == DesignFit.Ok;
                string message = fit == DesignFit.TooFewFactors
                    ? string.Format(CultureInfo.CurrentCulture, Loc.T("Design.Incompat.TooFewFactors"), label, descriptor.FactorGate.MinFactors)
                    : string.Format(CultureInfo.CurrentCulture, Loc.T("Design.Incompat." + descriptor.MismatchReason), label);
                DesignIncompatible?.Invoke(this, new DesignIncompatibleEventArgs(message, offerOptimal));
                return;
            }

            var constraints = CoreConstraints(factors);
            long runs = EstimateRuns(descriptor.Kind, factors);
            RunCountValidator.EnsureWithinHardLimit(runs);
            if (RunCountValidator.RequiresConfirmation(runs))
            {
                string message = string.Format(CultureInfo.CurrentCulture, Loc.T("Design.Large"), runs, RunCountValidator.ConfirmationThreshold);
                LargeDesignConfirmationRequested?.Invoke(this,
                    new LargeDesignEventArgs(message, runs, () => GenerateNow(descriptor.Kind, factors, constraints)));
                return;
            }
            GenerateNow(descriptor.Kind, factors, constraints);
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.GenerateDesign);
        }
    }

    /// <summary>The factors of the design (covariates are measured, not set, and stay out).</summary>
    private List<Factor> CoreFactors()
    {
        var factors = new List<Factor>();
        foreach (var spec in DesignFactorSpecs(_project))
        {
            var type = Enum.TryParse<FactorType>(spec.Type, out var t) ? t : FactorType.Continuous;
            var levels = (spec.LevelsText ?? string.Empty)
                .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            factors.Add(type switch
            {
                FactorType.Mixture => new MixtureComponent(spec.Name, spec.Min, spec.Max, _project.Config.MixtureTotal),
                FactorType.DiscreteNumeric or FactorType.TwoLevelDiscrete => new DiscreteNumericFactor(spec.Name,
                    levels.Length > 0 ? levels.Select(l => ParseNumber(l) ?? throw new FormatException(l)) : [spec.Min, spec.Max]),
                FactorType.Categorical or FactorType.Ordinal or FactorType.Cardinal or FactorType.Block or FactorType.RandomFactor
                    => new CategoricalFactor(spec.Name, levels),
                _ => new ContinuousFactor(spec.Name, spec.Min, spec.Max),
            });
        }
        return factors;
    }

    /// <summary>The project's factors that are columns of the design.</summary>
    private static IEnumerable<FactorSpec> DesignFactorSpecs(DoeProject project)
        => project.Factors.Where(f => f.Type != nameof(FactorType.Covariate));

    private ConstraintSet CoreConstraints(IReadOnlyList<Factor> factors)
        => new(Constraints.Where(c => !string.IsNullOrWhiteSpace(c.Expression))
            .SelectMany(c => ConstraintParser.Parse(c.Expression, factors).Constraints).ToList());

    /// <summary>The run count the generator is about to produce; 0 for the kinds whose size is small by construction.</summary>
    private long EstimateRuns(DesignKind kind, IReadOnlyList<Factor> factors)
    {
        var c = _project.Config;
        return kind switch
        {
            DesignKind.FullFactorial => RunCountValidator.EstimateFullFactorial(factors, c.ContinuousLevels, c.CenterPoints),
            DesignKind.FractionalFactorial => RunCountValidator.EstimateTwoLevelFactorial(factors.Count - FractionGenerators(factors).Count, c.CenterPoints),
            DesignKind.CentralComposite => RunCountValidator.EstimateCcd(factors.Count, CcdFractional, c.CenterPoints),
            DesignKind.BoxBehnken => RunCountValidator.EstimateBoxBehnken(factors.Count(f => f.Type == FactorType.Continuous), c.CenterPoints),
            DesignKind.SimplexLattice => RunCountValidator.EstimateSimplexLattice(factors.Count, c.SimplexDegree),
            DesignKind.SimplexCentroid => RunCountValidator.EstimateSimplexCentroid(factors.Count),
            DesignKind.LatinHypercube => c.LhsRuns,
            DesignKind.Optimal or DesignKind.MixtureOptimal => c.OptimalRuns,
            _ => 0,
        };
    }

    /// <summary>The fractional generators of the configuration, else the catalogue's plan of highest resolution.</summary>
    private List<string> FractionGenerators(IReadOnlyList<Factor> factors)
    {
        var configured = _project.Config.FractionalGenerators
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (configured.Length > 0) return configured.ToList();
        return FractionalFactorialCatalog.For(factors.Count) is { Count: > 0 } plans
            ? FractionalFactorialCatalog.ToGenerators(plans[0], factors)
            : [];
    }

    private void GenerateNow(DesignKind kind, IReadOnlyList<Factor> factors, ConstraintSet constraints)
    {
        var c = _project.Config;
        try
        {
            DesignResult result = kind switch
            {
                DesignKind.FullFactorial => new FullFactorialGenerator().Generate(factors,
                    new FullFactorialOptions { ContinuousLevels = c.ContinuousLevels, CenterPoints = c.CenterPoints }, constraints),
                DesignKind.FractionalFactorial => new FractionalFactorialGenerator().Generate(factors, FractionGenerators(factors),
                    new FractionalFactorialOptions { CenterPoints = c.CenterPoints }, constraints),
                DesignKind.PlackettBurman => new PlackettBurmanGenerator().Generate(factors, constraints),
                DesignKind.DefinitiveScreening => new DsdGenerator().Generate(factors, new DsdOptions { Seed = c.RandomSeed ?? 0 }, constraints),
                DesignKind.MinRunResIV => new MinRunResolutionGenerator(4).Generate(factors, constraints),
                DesignKind.MinRunResV => new MinRunResolutionGenerator(5).Generate(factors, constraints),
                DesignKind.Taguchi => new TaguchiGenerator().Generate(factors, null, constraints),
                DesignKind.CentralComposite => new CcdGenerator().Generate(factors, new CcdOptions
                {
                    Type = Enum.TryParse<CcdType>(c.CcdType, out var ccdType) ? ccdType : CcdType.Rotatable,
                    CenterPoints = c.CenterPoints,
                    FractionalCorners = CcdFractional,
                    AlphaOverride = CcdAlpha > 0 ? CcdAlpha : null,
                }, constraints),
                DesignKind.BoxBehnken => new BoxBehnkenGenerator().Generate(factors, new BoxBehnkenOptions { CenterPoints = c.CenterPoints }, constraints),
                DesignKind.LatinHypercube => new LatinHypercubeGenerator().Generate(factors,
                    new LatinHypercubeOptions { Runs = c.LhsRuns > 0 ? c.LhsRuns : 10 * factors.Count, Seed = c.LhsSeed }, constraints),
                DesignKind.SimplexLattice => new SimplexLatticeGenerator().Generate(factors, new SimplexLatticeOptions { Degree = Math.Max(1, c.SimplexDegree) }, constraints),
                DesignKind.SimplexCentroid => new SimplexCentroidGenerator().Generate(factors, constraints),
                DesignKind.ExtremeVertices => new ExtremeVerticesGenerator().Generate(factors, null, constraints),
                DesignKind.Optimal or DesignKind.MixtureOptimal => GenerateOptimal(factors, constraints),
                _ => throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    Loc.T("Design.KindNeedsOptions"), Loc.T(DesignKindRegistry.For(kind).LabelKey))),
            };
            ApplyDesign(result);
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.GenerateDesign);
        }
    }

    /// <summary>A coordinate-exchange design for the configured model, criterion and run count (the model's size plus 4 when none is set).</summary>
    private DesignResult GenerateOptimal(IReadOnlyList<Factor> factors, ConstraintSet constraints)
    {
        var c = _project.Config;
        var modelKind = Enum.TryParse<RsmModelKind>(c.ModelKind, out var mk) ? mk : RsmModelKind.MainEffects;
        var model = ModelSpec.Standard(factors, modelKind);
        var criterion = Enum.TryParse<OptimalityCriterion>(c.Criterion.Replace("Optimal", string.Empty), out var cr) ? cr : OptimalityCriterion.D;
        var options = new OptimalDesignOptions
        {
            Seed = c.RandomSeed ?? 0,
            LackOfFitPoints = c.OptimalLackOfFitPoints,
            ReplicatePoints = c.OptimalReplicatePoints,
            CenterPoints = c.OptimalCenterPoints,
        };
        int runs = c.OptimalRuns > 0 ? c.OptimalRuns : model.ParameterCount + 4;
        var optimal = new CoordinateExchangeDesignBuilder().Build(factors, model, runs, criterion, options, constraints);
        return new DesignResult(optimal.Design, optimal.Warnings);
    }

    /// <summary>
    /// The design of a loaded project's runs, or null when there are none or they do not fit its
    /// factors. A run without a saved kind counts as an interior point.
    /// </summary>
    private DesignResult? RestoredDesign(DoeProject project)
    {
        if (project.DesignCoded is not { Length: > 0 } coded) return null;
        try
        {
            var factors = CoreFactors();
            if (coded.Any(row => row.Length != factors.Count)) return null;
            var matrix = new double[coded.Length, factors.Count];
            for (int i = 0; i < coded.Length; i++)
                for (int j = 0; j < factors.Count; j++) matrix[i, j] = coded[i][j];
            var kinds = coded.Select((row, i) => project.RunKinds is { } names && i < names.Count
                && Enum.TryParse<RunKind>(names[i], out var kind) ? kind : RunKind.Interior).ToList();
            return new DesignResult(new DesignMatrix(factors, matrix, kinds), []);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Takes the generated design as the project's runs and rebuilds the table.</summary>
    private void ApplyDesign(DesignResult result)
    {
        result = ReplicatedInRandomOrder(result);
        var design = result.Design;
        _design.LastDesign = result;
        _design.LastWasSplitPlot = false;
        _design.LastBlocks = null;
        _design.LastBlocks2 = null;
        var coded = new double[design.RunCount][];
        for (int i = 0; i < design.RunCount; i++)
        {
            coded[i] = new double[design.FactorCount];
            for (int j = 0; j < design.FactorCount; j++) coded[i][j] = design.Coded[i, j];
        }
        _project = _project with
        {
            DesignCoded = coded,
            RunKinds = design.RunKinds.Select(k => k.ToString()).ToList(),
            SimulatedResponseNames = null, SimulatedValues = null, RunGroups = null, RunSubgroups = null,
            IsSplitPlot = null, RunAddedAt = null, RunExclusions = null, CellExclusions = null,
        };
        _excludedRuns.Clear();
        IsDirty = true;
        WarningsText = string.Join(Environment.NewLine, result.Warnings);
        RebuildTable();
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.DesignGenerated"), design.RunCount);
        StatusIsError = false;
    }

    /// <summary>
    /// The design options applied: each run taken <see cref="Replications"/> times, all runs in an
    /// order shuffled from <see cref="RandomSeed"/> (the same seed gives the same order).
    /// </summary>
    private DesignResult ReplicatedInRandomOrder(DesignResult result)
    {
        var design = result.Design;
        var order = Enumerable.Range(0, design.RunCount * Math.Max(1, Replications)).Select(i => i % design.RunCount).ToArray();
        new Random(RandomSeed).Shuffle(order);
        var coded = new double[order.Length, design.FactorCount];
        for (int i = 0; i < order.Length; i++)
            for (int j = 0; j < design.FactorCount; j++) coded[i, j] = design.Coded[order[i], j];
        return result with { Design = new DesignMatrix(design.Factors, coded, order.Select(r => design.RunKinds[r]).ToList()) };
    }
}
