using System.Globalization;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Evaluation;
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
            DesignKind.Optimal or DesignKind.MixtureOptimal or DesignKind.MixtureProcessCrossed or DesignKind.MixtureAmount => c.OptimalRuns,
            DesignKind.Nested => NestedDesignSpec.Parse(c.NestedSpec ?? string.Empty).TotalRuns,
            _ => 0,
        };
    }

    /// <summary>The fractional generators of the configuration where they fit the factors, else the catalogue's plan of highest resolution.</summary>
    private List<string> FractionGenerators(IReadOnlyList<Factor> factors)
    {
        var configured = _project.Config.FractionalGenerators
            .Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (configured.Length > 0 && FitFactors(configured, factors)) return configured.ToList();
        return FractionalFactorialCatalog.For(factors.Count) is { Count: > 0 } plans
            ? FractionalFactorialCatalog.ToGenerators(plans[0], factors)
            : [];
    }

    /// <summary>Whether stored generators fit the factors: each, well formed, generates one of the last factors from the basic ones before them.</summary>
    private static bool FitFactors(string[] generators, IReadOnlyList<Factor> factors)
    {
        var names = factors.Select(f => f.Name).ToList();
        int basic = names.Count - generators.Length;
        if (basic < 1 || generators.Any(g => g.Split('=') is not [var left, var right] || string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)))
            return false;
        var parsed = generators.Select(FractionalFactorialGenerator.ParseGenerator).ToList();
        return parsed.Select(g => g.LeftHand).Order().SequenceEqual(names.Skip(basic).Order())
            && parsed.All(g => g.RightHand.All(names.Take(basic).Contains));
    }

    private void GenerateNow(DesignKind kind, IReadOnlyList<Factor> factors, ConstraintSet constraints)
    {
        var c = _project.Config;
        try
        {
            if (kind == DesignKind.Optimal && SplitPlotChangeabilities() is { } changeabilities)
            {
                var splitPlot = GenerateSplitPlot(factors, changeabilities);
                SetPowerBasedReplications(splitPlot.Design);
                ApplyDesign(new DesignResult(splitPlot.Design, splitPlot.Warnings), splitPlot.WholePlot, splitPlot.NumStrata == 3 ? splitPlot.Subplot : null);
                return;
            }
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
                DesignKind.Taguchi => new TaguchiGenerator().Generate(factors,
                    new TaguchiOptions { ArrayName = c.TaguchiArrayName, ContinuousLevels = TaguchiLevels }, constraints),
                DesignKind.CentralComposite => new CcdGenerator().Generate(factors, new CcdOptions
                {
                    Type = CcdType,
                    CenterPoints = c.CenterPoints,
                    FractionalCorners = CcdFractional,
                    AlphaOverride = CcdAlpha > 0 ? CcdAlpha : null,
                }, constraints),
                DesignKind.BoxBehnken => new BoxBehnkenGenerator().Generate(factors, new BoxBehnkenOptions { CenterPoints = c.CenterPoints }, constraints),
                DesignKind.LatinHypercube => new LatinHypercubeGenerator().Generate(factors,
                    new LatinHypercubeOptions { Runs = c.LhsRuns > 0 ? c.LhsRuns : 10 * factors.Count, Seed = c.LhsSeed }, constraints),
                DesignKind.SimplexLattice => new SimplexLatticeGenerator().Generate(factors, new SimplexLatticeOptions
                    { Degree = Math.Max(1, c.SimplexDegree), Augmentation = SimplexAugmentation }, constraints),
                DesignKind.SimplexCentroid => new SimplexCentroidGenerator().Generate(factors, constraints,
                    new SimplexCentroidOptions { Augmentation = SimplexAugmentation! }),
                DesignKind.ExtremeVertices => new ExtremeVerticesGenerator().Generate(factors, new ExtremeVerticesOptions
                {
                    MaxFaceCentroidDimension = ExtremeVerticesFaceCentroids,
                    IncludeOverallCentroid = ExtremeVerticesOverallCentroid,
                }, constraints),
                DesignKind.Optimal => GenerateOptimal(factors, constraints, OptimalModel(factors)),
                DesignKind.MixtureOptimal => GenerateOptimal(factors, constraints,
                    MixtureModelSpec.Build(factors.Count, MixtureModelOf(c.MixtureModel), factors.Select(f => f.Name).ToList())),
                DesignKind.MixtureProcessCrossed => GenerateOptimal(factors, constraints, CombinedMixtureModelSpec.Crossed(factors, MixtureModelOf(c.MixtureModel),
                    Enum.TryParse<RsmModelKind>(c.ProcessModelKind, out var processKind) ? processKind : RsmModelKind.TwoFactorInteraction)),
                DesignKind.MixtureAmount => GenerateOptimal(factors, constraints, CombinedMixtureModelSpec.MixtureAmount(factors,
                    AmountFactor, AmountBlendingModels(c))),
                DesignKind.RobustParameterDesign => GenerateRobust(factors),
                DesignKind.Nested => NestedDesign(new NestedDesignGenerator().Generate(NestedDesignSpec.Parse(c.NestedSpec ?? string.Empty))),
                _ => throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture,
                    Loc.T("Design.KindNeedsOptions"), Loc.T(DesignKindRegistry.For(kind).LabelKey))),
            };
            SetPowerBasedReplications(result.Design);
            ApplyDesign(result);
        }
        catch (Exception ex)
        {
            ReportError(ex, UserErrorContext.GenerateDesign);
        }
    }

    /// <summary>The configured standard model over the factors.</summary>
    private ModelSpec OptimalModel(IReadOnlyList<Factor> factors)
        => ModelSpec.Standard(factors, Enum.TryParse<RsmModelKind>(_project.Config.ModelKind, out var mk) ? mk : RsmModelKind.MainEffects);

    public OptimalityCriterion OptimalCriterion
    {
        get => Enum.TryParse<OptimalityCriterion>(_project.Config.Criterion.Replace("Optimal", string.Empty), out var cr) ? cr : OptimalityCriterion.D;
        set => SetConfig(c => c with { Criterion = value.ToString() });
    }

    /// <summary>The overall centroid and axial check blends of an augmented simplex design, with its replicates; null when not augmented.</summary>
    private MixtureAugmentationOptions? SimplexAugmentation => MixtureAugment ? new() { ReplicatedRuns = MixtureReplicates } : null;

    /// <summary>A coordinate-exchange design for the model, the configured criterion and run count (the model's size plus 4 when none is set).</summary>
    private DesignResult GenerateOptimal(IReadOnlyList<Factor> factors, ConstraintSet constraints, ModelSpec model)
    {
        var c = _project.Config;
        var criterion = OptimalCriterion;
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

    /// <summary>The changeability of each factor when some factor is hard to change (a split-plot design), else null.</summary>
    private IReadOnlyList<Changeability>? SplitPlotChangeabilities()
        => ActiveChangeabilities() is var all && all.Any(c => c != Changeability.Easy) ? all : null;

    /// <summary>
    /// An optimal split-plot design for the configured model, criterion and run count (the model's
    /// size plus 4 when none is set), spread over the default number of whole plots.
    /// </summary>
    private SplitPlotDesignResult GenerateSplitPlot(IReadOnlyList<Factor> factors, IReadOnlyList<Changeability> changeabilities)
    {
        var c = _project.Config;
        var model = OptimalModel(factors);
        var defaults = new SplitPlotOptions();
        int runsPerPlot = (int)Math.Ceiling((c.OptimalRuns > 0 ? c.OptimalRuns : model.ParameterCount + 4) / (double)defaults.WholePlots);
        return SplitPlotDesignBuilder.Build(factors, changeabilities, model, defaults with
        {
            RunsPerWholePlot = Math.Max(2, runsPerPlot),
            RunsPerSubplot = Math.Max(2, (int)Math.Ceiling(runsPerPlot / (double)defaults.SubplotsPerWholePlot)),
            Criterion = OptimalCriterion,
            Seed = c.RandomSeed ?? 0,
        });
    }

    /// <summary>
    /// A robust parameter design: the inner array of the control factors crossed with the outer
    /// array of the noise factors (typed as environmental variables), in the project's column order.
    /// </summary>
    private DesignResult GenerateRobust(IReadOnlyList<Factor> factors)
    {
        var isNoise = DesignFactorSpecs(_project).Select(f => f.Type == nameof(FactorType.EnvironmentalVariable)).ToList();
        var robust = new RobustParameterDesignGenerator().Generate(
            factors.Where((_, i) => !isNoise[i]).ToList(), factors.Where((_, i) => isNoise[i]).ToList());
        var crossed = robust.Crossed;
        var columns = factors.Select(f => crossed.Factors.ToList().IndexOf(f)).ToArray();
        var coded = new double[crossed.RunCount, factors.Count];
        for (int i = 0; i < crossed.RunCount; i++)
            for (int j = 0; j < factors.Count; j++) coded[i, j] = crossed.Coded[i, columns[j]];
        return new DesignResult(new DesignMatrix(factors, coded, crossed.RunKinds), robust.Warnings);
    }

    /// <summary>A nested design's own factors become the project's: one random factor per level of the hierarchy, its units as levels.</summary>
    private DesignResult NestedDesign(DesignResult result)
    {
        _project = _project with
        {
            Factors = result.Design.Factors.Select(f => new FactorSpec(f.Name, nameof(FactorType.RandomFactor), 0, 0,
                string.Join(", ", ((CategoricalFactor)f).Levels))).ToList(),
        };
        FillDefinition(_project);
        return result;
    }

    private static MixtureModel MixtureModelOf(string? name) => Enum.TryParse<MixtureModel>(name, out var m) ? m : MixtureModel.Linear;

    /// <summary>The blending models of a mixture-amount design by power of the amount; unset, the mixture model at A⁰ and A¹.</summary>
    private static IReadOnlyList<MixtureModel> AmountBlendingModels(DesignConfig c)
    {
        var names = (c.AmountBlendingDegrees ?? string.Empty).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return names.Length > 0
            ? names.Select(n => Enum.Parse<MixtureModel>(n, ignoreCase: true)).ToList()
            : [MixtureModelOf(c.MixtureModel), MixtureModelOf(c.MixtureModel)];
    }

    /// <summary>
    /// With power-based replications, sets <see cref="Replications"/> to the fewest copies of the design
    /// whose model F-test reaches <see cref="PowerTarget"/> for the effect <see cref="PowerEffectF2"/>.
    /// </summary>
    private void SetPowerBasedReplications(DesignMatrix design)
    {
        if (!PowerBasedReplications)
        {
            PowerInfo = string.Empty;
            return;
        }
        var power = ReplicationPowerCalculator.Compute(design.RunCount, AnalysisModel(design.Factors).ParameterCount,
            PowerEffectF2, PowerAlpha, PowerTarget);
        Replications = power.Replications;
        PowerInfo = string.Format(CultureInfo.CurrentCulture,
            Loc.T(power.AchievedPower >= PowerTarget ? "Options.PowerInfo" : "Options.PowerNotReached"),
            power.Replications, power.TotalRuns, power.AchievedPower);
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

    /// <summary>
    /// Takes the generated design as the project's runs and rebuilds the table; a split-plot design
    /// brings its whole plots (and the sub-plots of a split-split-plot design), any other design is
    /// split into the <see cref="Blocks"/> of the design options.
    /// </summary>
    private void ApplyDesign(DesignResult result, IReadOnlyList<int>? wholePlots = null, IReadOnlyList<int>? subplots = null)
    {
        (result, var groups, var subgroups) = wholePlots is null
            ? ReplicatedInRandomOrder(result)
            : ReplicatedPlotsInRandomOrder(result, wholePlots, subplots);
        var design = result.Design;
        _design.LastDesign = result;
        _design.LastWasSplitPlot = wholePlots is not null;
        _design.LastBlocks = groups;
        _design.LastBlocks2 = subgroups;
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
            SimulatedResponseNames = null, SimulatedValues = null, RunGroups = groups, RunSubgroups = subgroups,
            IsSplitPlot = wholePlots is not null ? true : null, RunAddedAt = null, RunExclusions = null, CellExclusions = null,
        };
        _excludedRuns.Clear();
        IsDirty = true;
        WarningsText = string.Join(Environment.NewLine, result.Warnings);
        RebuildTable();
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.DesignGenerated"), design.RunCount);
        StatusIsError = false;
    }

    /// <summary>
    /// The design options applied: each run taken <see cref="Replications"/> times, then split into
    /// <see cref="Blocks"/> blocks of consecutive runs, in an order shuffled from <see cref="RandomSeed"/>
    /// (the same seed gives the same order). All runs are shuffled before the split, or with
    /// <see cref="RandomizeScope.WithinBlocks"/> the runs of each block after it.
    /// </summary>
    private (DesignResult Result, int[]? Blocks, int[]? Subplots) ReplicatedInRandomOrder(DesignResult result)
    {
        var design = result.Design;
        var order = Enumerable.Range(0, design.RunCount * Math.Max(1, Replications)).Select(i => i % design.RunCount).ToArray();
        int blocks = Math.Clamp(Blocks, 1, Math.Max(1, order.Length));
        var random = new Random(RandomSeed);
        int BlockOf(int position) => position * blocks / order.Length;
        if (blocks > 1 && RandomizeScope == RandomizeScope.WithinBlocks)
        {
            for (int b = 0, start = 0; b < blocks; b++)
            {
                int end = start;
                while (end < order.Length && BlockOf(end) == b) end++;
                random.Shuffle(order.AsSpan(start, end - start));
                start = end;
            }
        }
        else random.Shuffle(order);
        int[]? blockOfRun = blocks > 1 ? Enumerable.Range(0, order.Length).Select(p => BlockOf(p) + 1).ToArray() : null;
        return (result with { Design = Reordered(design, order) }, blockOfRun, null);
    }

    /// <summary>
    /// A split-plot design under the design options: each whole plot taken <see cref="Replications"/>
    /// times as a new whole plot; the whole plots in an order shuffled from <see cref="RandomSeed"/>, and
    /// within each the sub-plots and runs, so that a whole plot's runs stay together.
    /// </summary>
    private (DesignResult Result, int[] WholePlots, int[]? Subplots) ReplicatedPlotsInRandomOrder(
        DesignResult result, IReadOnlyList<int> wholePlots, IReadOnlyList<int>? subplots)
    {
        var design = result.Design;
        var random = new Random(RandomSeed);
        var plots = new List<List<List<int>>>();
        for (int copy = 0; copy < Math.Max(1, Replications); copy++)
            foreach (var plot in Enumerable.Range(0, design.RunCount).GroupBy(i => wholePlots[i]))
                plots.Add(plot.GroupBy(i => subplots?[i] ?? 0).Select(sub => sub.ToList()).ToList());
        random.Shuffle(CollectionsMarshal.AsSpan(plots));
        var order = new List<int>();
        var whole = new List<int>();
        var sub = new List<int>();
        for (int p = 0, subplot = 0; p < plots.Count; p++)
        {
            random.Shuffle(CollectionsMarshal.AsSpan(plots[p]));
            foreach (var runs in plots[p])
            {
                random.Shuffle(CollectionsMarshal.AsSpan(runs));
                subplot++;
                foreach (int run in runs)
                {
                    order.Add(run);
                    whole.Add(p + 1);
                    sub.Add(subplot);
                }
            }
        }
        return (result with { Design = Reordered(design, order.ToArray()) }, whole.ToArray(), subplots is null ? null : sub.ToArray());
    }

    private static DesignMatrix Reordered(DesignMatrix design, int[] order)
    {
        var coded = new double[order.Length, design.FactorCount];
        for (int i = 0; i < order.Length; i++)
            for (int j = 0; j < design.FactorCount; j++) coded[i, j] = design.Coded[order[i], j];
        return new DesignMatrix(design.Factors, coded, order.Select(r => design.RunKinds[r]).ToList());
    }
}
