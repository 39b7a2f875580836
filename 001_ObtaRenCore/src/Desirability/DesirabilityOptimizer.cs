using ObtaRen.Core.Factors;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Desirability;

/// <summary>Per-response predictor: maps a coded factor vector to a predicted mean.</summary>
public sealed record DesirabilityResponse(IResponsePredictor Predictor, Response Response);

/// <summary>Options for the desirability search (goal-driven optimiser).</summary>
public sealed record DesirabilityOptions
{
    /// <summary>Grid levels per factor (k^p grid).</summary>
    public int GridLevels { get; init; } = 6;
    /// <summary>Number of top-grid-point restarts for local refinement.</summary>
    public int Starts { get; init; } = 10;
    /// <summary>RNG seed.</summary>
    public int Seed { get; init; }
    /// <summary>Maximum number of grid points evaluated (cap to avoid blow-up).</summary>
    public int MaxGrid { get; init; } = 4096;
    /// <summary>Convergence tolerance (coded units) for hill climbing.</summary>
    public double ConvergenceTolerance { get; init; } = 1e-6;
    /// <summary>Max hill-climb iterations.</summary>
    public int MaxIterations { get; init; } = 1000;
    /// <summary>Noise-induced relative spread for the robust check (0 = disable).</summary>
    public double RobustSpread { get; init; }
    /// <summary>Robust check sample count.</summary>
    public int RobustDraws { get; init; } = 200;
    /// <summary>Optional per-factor goal overrides; others use WithDefaults.</summary>
    public IReadOnlyList<FactorGoal> FactorGoals { get; init; } = Array.Empty<FactorGoal>();
}

/// <summary>A locally optimal alternate (a different coded point with similar D).</summary>
public sealed record AlternateOptimum(IReadOnlyList<double> Coded, double OverallDesirability);

/// <summary>Result of the desirability optimisation.</summary>
public sealed record OptimizationResult
{
    /// <summary>Coded best point.</summary>
    public IReadOnlyList<double> BestCoded { get; init; }

    /// <summary>Natural-unit best point keyed by factor name.</summary>
    public IReadOnlyDictionary<string, object> BestNatural { get; init; }

    /// <summary>Predicted response values at the best point keyed by response name.</summary>
    public IReadOnlyDictionary<string, double> PredictedResponses { get; init; }

    /// <summary>Per-response individual desirabilities keyed by response name.</summary>
    public IReadOnlyDictionary<string, double> IndividualDesirabilities { get; init; }

    /// <summary>Overall desirability.</summary>
    public double OverallDesirability { get; init; }

    /// <summary>Alternate local optima (at least one; includes overall optimum first).</summary>
    public IReadOnlyList<AlternateOptimum> Alternates { get; init; }

    /// <summary>Desirability of the best point per factor, aligned with BestNatural keys.</summary>
    public IReadOnlyDictionary<string, double> FactorDesirabilities { get; init; }

    /// <summary>
    /// Takes the six core values in positional order. FactorDesirabilities is left out and is only
    /// settable through its init accessor.
    /// </summary>
    public OptimizationResult(
        IReadOnlyList<double> BestCoded,
        IReadOnlyDictionary<string, object> BestNatural,
        IReadOnlyDictionary<string, double> PredictedResponses,
        IReadOnlyDictionary<string, double> IndividualDesirabilities,
        double OverallDesirability,
        IReadOnlyList<AlternateOptimum> Alternates)
    {
        // The `this.` qualifier is required because the parameters share the property names.
        // Without it each line assigns the parameter to itself and the property stays null.
        this.BestCoded = BestCoded;
        this.BestNatural = BestNatural;
        this.PredictedResponses = PredictedResponses;
        this.IndividualDesirabilities = IndividualDesirabilities;
        this.OverallDesirability = OverallDesirability;
        this.Alternates = Alternates;
        // Starts empty with a case-sensitive (ordinal) comparer, so a result built through this
        // constructor has no factor desirabilities until they are supplied with an object
        // initializer or a `with` expression.
        this.FactorDesirabilities = new Dictionary<string, double>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Mirrors the six constructor values so that positional deconstruction works.
    /// FactorDesirabilities is not returned and must be read through its property.
    /// </summary>
    public void Deconstruct(
        out IReadOnlyList<double> BestCoded,
        out IReadOnlyDictionary<string, object> BestNatural,
        out IReadOnlyDictionary<string, double> PredictedResponses,
        out IReadOnlyDictionary<string, double> IndividualDesirabilities,
        out double OverallDesirability,
        out IReadOnlyList<AlternateOptimum> Alternates)
    {
        // The `this.` qualifier is needed here as well, since the out parameters hide the
        // properties.
        BestCoded = this.BestCoded;
        BestNatural = this.BestNatural;
        PredictedResponses = this.PredictedResponses;
        IndividualDesirabilities = this.IndividualDesirabilities;
        OverallDesirability = this.OverallDesirability;
        Alternates = this.Alternates;
    }
}
