using System.Globalization;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// The response surface explorer's engine: mutable factor settings over the coded
/// box, overall-desirability traces and surfaces, and the ramps-table shapes. All
/// shapes are live against the current settings: a trace sweeps a factor with every
/// OTHER factor at its CURRENT setting; a surface holds the other factors at current
/// too. The values reuse the existing evaluators, and the overall desirability is
/// computed by the SAME weighted geometric-mean recipe DesirabilityOptimizer.Optimize
/// uses (same zero rule, same factor-goal extension). Samples are local: each
/// trace/surface/ramps call starts from the current settings, overrides only the
/// requested factor/axes, and never writes back to the current settings.
/// </summary>
public sealed class DesirabilityProfiler : IProfilerSource
{
    private readonly IReadOnlyList<DesirabilityResponse> _responses;
    private readonly IDesirabilityFunction[] _functions;
    private readonly IReadOnlyList<Factor> _factors;
    private readonly ConstraintSet _constraints;
    /// <summary>
    /// Resolved with the same matching as the optimiser, so goal indices agree with the
    /// optimiser's.
    /// </summary>
    private readonly List<(int Index, FactorDesirability Goal)> _factorGoals;
    private readonly double _weightSum;
    private readonly double[] _current;

    public DesirabilityProfiler(
        IReadOnlyList<DesirabilityResponse> responses,
        IReadOnlyList<Factor> factors,
        IReadOnlyList<FactorGoal>? factorGoals = null,
        ConstraintSet? constraints = null,
        IReadOnlyList<double>? initial = null)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(factors);
        if (responses.Count == 0)
            throw new ArgumentException("At least one response is required.", nameof(responses));

        _responses = responses;
        _factors = factors;
        _constraints = constraints ?? ConstraintSet.Empty;
        _functions = responses.Select(r => DesirabilityFunctions.FromResponse(r.Response)).ToArray();

        // The resolved factor-desirability goals (contributing only) join the
        // weighted geometric mean, as in Optimize.
        _factorGoals = DesirabilityOptimizer.ResolveFactorGoals(factorGoals, factors);

        // Seed: the given initial settings, each snapped to its factor's lattice;
        // otherwise the coded centre 0.
        _current = new double[factors.Count];
        for (int i = 0; i < factors.Count; i++)
            _current[i] = initial is not null && i < initial.Count
                ? factors[i].SnapCoded(initial[i])
                : 0.0;

        double weightSum = responses.Sum(static r => r.Response.Importance);
        foreach (var (_, goal) in _factorGoals)
            if (goal.Goal.ContributesToOverall) weightSum += goal.Goal.Importance;
        // A non-positive total would make the exponent meaningless, so it falls back to 1; the
        // optimiser has no such guard.
        _weightSum = weightSum > 0 ? weightSum : 1.0;
    }

    /// <summary>The number of factors.</summary>
    public int FactorCount => _current.Length;

    /// <summary>The current factor settings in coded units — one entry per factor, snapped to the discrete lattice (mutate via <see cref="SetFactor"/>). Implements <see cref="IProfilerSource"/>.</summary>
    public IReadOnlyList<double> Current => _current;

    /// <summary>Overall D at the current settings — the recomputed "Solution" cell (updates as the user moves). Implements <see cref="IProfilerSource"/>.</summary>
    public double CurrentDesirability => Overall(_current);

    /// <summary>The headline readout: <see cref="CurrentDesirability"/> to at most three decimals (0.###), invariant-culture (comma-decimal locales would break the readout).</summary>
    public string CurrentHeadline => CurrentDesirability.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Moves one factor — snapped to its discrete lattice first — leaving the others untouched.</summary>
    public void SetFactor(int factor, double codedValue) => _current[factor] = _factors[factor].SnapCoded(codedValue);

    /// <summary>The univariate trace of OVERALL desirability along <paramref name="factor"/>, all others held at <see cref="Current"/>; at least 2 points (clamped), swept via Factor.PlotSweep.</summary>
    public ProfilerTrace Trace(int factor, int points = 41)
    {
        if (factor < 0 || factor >= _current.Length) throw new ArgumentOutOfRangeException(nameof(factor));

        var fac = _factors[factor];
        var coded = fac.PlotSweep(Math.Max(2, points));
        int n = coded.Count;
        var xs = new double[n];
        var ys = new double[n];
        // A clone, so sweeping never changes the current settings.
        var settings = (double[])_current.Clone();
        for (int i = 0; i < n; i++)
        {
            settings[factor] = coded[i];
            xs[i] = coded[i];
            ys[i] = Overall(settings);
        }

        double currentCoded = _current[factor];
        bool discrete = fac.IsDiscreteAxis;
        return new ProfilerTrace(xs, ys, currentCoded, CurrentDesirability, 0.0, 1.0)
        {
            XMin = fac.CodedMin,
            XMax = fac.CodedMax,
            IsDiscrete = discrete,
            CurrentLabel = discrete ? (fac.ToNatural(currentCoded)?.ToString() ?? Fmt(currentCoded)) : Fmt(currentCoded),
            XTicks = discrete ? fac.AxisTicks(4) : Array.Empty<(double, string)>(),
        };
    }

    /// <summary>The grid x grid OVERALL-desirability surface over the coded plane of <paramref name="xIndex"/> (columns) × <paramref name="yIndex"/> (rows), other factors at current; rows index the Y axis from its coded min ([row, col] = f(x, y)).</summary>
    public double[,] OverallSurface(int xIndex, int yIndex, int resolution = 64) =>
        Surface(xIndex, yIndex, resolution, Overall);

    /// <summary>The same grid over one RESPONSE's desirability (predictor in natural units → its D function).</summary>
    public double[,] ResponseSurface(int response, int xIndex, int yIndex, int resolution = 64)
    {
        if (response < 0 || response >= _responses.Count) throw new ArgumentOutOfRangeException(nameof(response));

        var predictor = _responses[response].Predictor;
        var function = _functions[response];
        return Surface(xIndex, yIndex, resolution,
            point => function.Evaluate(predictor.PredictNatural(point)));
    }

    /// <summary>The grid over one FACTOR's desirability (factor goal evaluated at the factor's coded value). Throws if that factor has no factor goal.</summary>
    public double[,] FactorGoalSurface(int goalFactorIndex, int xIndex, int yIndex, int resolution = 64)
    {
        var match = _factorGoals.FirstOrDefault(g => g.Index == goalFactorIndex);
        // FirstOrDefault on a tuple list returns a default tuple with a null Goal when nothing
        // matches, which is what this tests.
        if (match.Goal is null) throw new ArgumentException("No factor goal is defined for that factor.", nameof(goalFactorIndex));

        return Surface(xIndex, yIndex, resolution, point => match.Goal.Evaluate(point[goalFactorIndex]));
    }

    private double[,] Surface(int xIndex, int yIndex, int resolution, Func<double[], double> value)
    {
        // Equal indices would make one axis overwrite the other, so they are rejected.
        if (xIndex < 0 || xIndex >= _current.Length || yIndex < 0 || yIndex >= _current.Length || xIndex == yIndex)
            throw new ArgumentException("Two distinct factor indices are required.", nameof(xIndex));

        int r = Math.Max(2, resolution);
        var fx = _factors[xIndex];
        var fy = _factors[yIndex];
        var grid = new double[r, r];
        var settings = (double[])_current.Clone();

        for (int row = 0; row < r; row++)
        {
            // Row 0 is the y minimum and the last row is the maximum; for example with r = 3 on
            // [−1, 1] the rows are −1, 0, 1.
            settings[yIndex] = fy.CodedMin + (fy.CodedMax - fy.CodedMin) * row / (r - 1);
            for (int col = 0; col < r; col++)
            {
                // Grid points run continuously through the box and are not snapped, so discrete
                // axes are also sampled between levels.
                settings[xIndex] = fx.CodedMin + (fx.CodedMax - fx.CodedMin) * col / (r - 1);
                grid[row, col] = value(settings);
            }
        }
        return grid;
    }

    /// <summary>The plain-text ramps table's rows and headline (see <see cref="RampsSolution"/>).</summary>
    /// <param name="shapePoints">the points along each row's shape curve; default 33</param>
    public RampsSolution Ramps(int shapePoints = 33)
    {
        var rows = new List<RampRow>(_factors.Count + _responses.Count);
        for (int i = 0; i < _factors.Count; i++) rows.Add(FactorRow(i, shapePoints));
        for (int i = 0; i < _responses.Count; i++) rows.Add(ResponseRow(i, shapePoints));

        return new RampsSolution(rows, CurrentDesirability, (double[])_current.Clone());
    }

    private RampRow FactorRow(int index, int shapePoints)
    {
        var fac = _factors[index];
        var (low, high) = NaturalRange(fac);
        double coded = _current[index];
        double natural = AsNumber(fac.ToNatural(coded), coded);

        // The shape: this factor's factor-goal D sampled across the coded range at
        // shapePoints resolution, plotted against natural units. Without a goal it is
        // constant full desirability.
        var goal = _factorGoals.FirstOrDefault(g => g.Index == index).Goal;
        var shape = new List<(double X, double Y)>(shapePoints);
        for (int i = 0; i < shapePoints; i++)
        {
            // The divisor is shapePoints − 1.0, so shapePoints of 1 gives NaN positions; values
            // are not clamped to at least 2 here.
            double c = fac.CodedMin + (fac.CodedMax - fac.CodedMin) * i / (shapePoints - 1.0);
            double x = AsNumber(fac.ToNatural(c), c);
            // A factor without a goal draws a flat line at 1.
            shape.Add((x, goal?.Evaluate(c) ?? 1.0));
        }

        // NaN marks a factor with no goal, or one whose goal does not contribute, so its bar shows
        // no desirability.
        double current = goal?.Goal is { ContributesToOverall: true } ? goal.Evaluate(coded) : double.NaN;
        string label = fac.IsDiscreteAxis ? (fac.ToNatural(coded)?.ToString() ?? Fmt(natural)) : Fmt(natural);
        return new RampRow(fac.Name, RampKind.Factor, low, high, natural, current, shape, fac.IsDiscreteAxis, label);
    }

    private RampRow ResponseRow(int index, int shapePoints)
    {
        var response = _responses[index].Response;
        var function = _functions[index];
        double value = _responses[index].Predictor.PredictNatural(_current);

        double low = response.LowerBound;
        double high = response.UpperBound;
        // An infinite or empty range cannot be swept, so a fallback range is used instead.
        if (!double.IsFinite(low) || !double.IsFinite(high) || high <= low)
        {
            // Without a finite range of its own, bracket the sweep & bar so the
            // current value always lands inside it.
            low = Math.Min(value, 0);
            high = Math.Max(value, 1);
        }

        var shape = new List<(double X, double Y)>(shapePoints);
        for (int i = 0; i < shapePoints; i++)
        {
            double x = low + (high - low) * i / (shapePoints - 1.0);
            shape.Add((x, function.Evaluate(x)));
        }

        return new RampRow(response.Name, RampKind.Response, low, high, value,
            function.Evaluate(value), shape, false, Fmt(value));
    }

    private static double AsNumber(object? natural, double fallback) =>
        natural switch { double d => d, int i => i, _ => fallback };

    /// <summary>The factor's natural range, low <= high — swapped when the transform reverses the order.</summary>
    private static (double Low, double High) NaturalRange(Factor factor)
    {
        double low = AsNumber(factor.ToNatural(factor.CodedMin), factor.CodedMin);
        double high = AsNumber(factor.ToNatural(factor.CodedMax), factor.CodedMax);
        // A reversing transform maps the coded minimum to the larger natural value, so the ends
        // are swapped to keep low ≤ high.
        return low <= high ? (low, high) : (high, low);
    }

    /// <summary>Each response's individual desirability D_i at the current settings, keyed by response name — mirrors DesirabilityOptimizer.Optimize's <c>individual</c> (uses <see cref="Current"/>, no robust perturbation).</summary>
    public IReadOnlyDictionary<string, double> CurrentIndividual()
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int r = 0; r < _responses.Count; r++)
            result[_responses[r].Response.Name] = _functions[r].Evaluate(
                _responses[r].Predictor.PredictNatural(_current));
        return result;
    }

    /// <summary>Each contributing factor goal's individual desirability at the current settings, keyed by factor name — mirrors the optimiser's <c>FactorDesirabilities</c>.</summary>
    public IReadOnlyDictionary<string, double> CurrentFactorIndividual()
    {
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (index, goal) in _factorGoals)
            if (goal.Goal.ContributesToOverall)
                result[_factors[index].Name] = goal.Evaluate(_current[index]);
        return result;
    }

    // The same recipe DesirabilityOptimizer.Optimize uses: zero when any point is
    // outside its coded box or violates a constraint (float round-trip tolerance on the
    // box test); otherwise the importance-weighted geometric mean of every
    // response's function, plus each contributing factor goal's.
    private double Overall(double[] coded)
    {
        for (int i = 0; i < coded.Length; i++)
        {
            // The same 1e-9 slack as the optimiser, so a value snapped onto a bound is still in
            // the box.
            if (coded[i] < _factors[i].CodedMin - 1e-9 || coded[i] > _factors[i].CodedMax + 1e-9)
                return 0.0;
        }

        if (!_constraints.IsFeasible(coded, _factors)) return 0.0;

        double log = 0.0;
        foreach (var (index, goal) in _factorGoals)
        {
            double d = goal.Evaluate(coded[index]);
            // As in the optimiser, a zero from a non-contributing goal still zeroes the overall.
            if (d <= 0) return 0.0;
            if (goal.Goal.ContributesToOverall)
                log += goal.Goal.Importance * Math.Log(d);
        }
        for (int r = 0; r < _responses.Count; r++)
        {
            double natural = _responses[r].Predictor.PredictNatural(coded);
            double d = _functions[r].Evaluate(natural);
            if (d <= 0) return 0.0;
            log += _responses[r].Response.Importance * Math.Log(d);
        }
        return Math.Exp(log / _weightSum);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point the same in every locale.
    /// </summary>
    private static string Fmt(double v) => v.ToString("0.00", CultureInfo.InvariantCulture);
}
