using ObtaRen.Core.Analysis;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Responses;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Pure candidate evaluation + non-dominance filter: for a candidate
/// list (point, per-response value), keep every constraint-feasible one
/// no other feasible candidate Pareto-dominates. Deliberately
/// deterministic (a fixed coded grid or seeded sampling, epsilon-free,
/// the input order stays the deterministic tie-break).
/// </summary>
public sealed class ParetoFrontier
{
    /// <summary>
    /// Non-dominated feasible solutions of the candidate list, ranked by
    /// overall desirability, together with the number of evaluated
    /// candidates and the number of feasible ones. A candidate whose
    /// prediction or objective turns non-finite is skipped instead of
    /// reaching the desirability functions.
    /// </summary>
    public ParetoFront Compute(
        IReadOnlyList<DesirabilityResponse> responses,
        IReadOnlyList<Factor> factors,
        ConstraintSet? constraints = null,
        ParetoOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(factors);
        if (responses.Count == 0)
        {
            throw new ArgumentException("At least one response is required.", nameof(responses));
        }

        // Mixture factors are rejected before any candidate is generated.
        foreach (var factor in factors)
        {
            if (factor.Type == FactorType.Mixture)
            {
                throw new ArgumentException(
                    $"Mixture factor '{factor.Name}' is not supported by the Pareto search.",
                    nameof(factors));
            }
        }

        options ??= new ParetoOptions();
        constraints ??= ConstraintSet.Empty;

        var k = factors.Count;
        var m = responses.Count;
        var desirabilityFunctions = responses.Select(r => DesirabilityFunctions.FromResponse(r.Response)).ToArray();
        // Weights for the geometric mean. Their sum is the divisor in the overall desirability.
        var importanceSum = responses.Sum(r => r.Response.Importance);
        var evaluated = 0;

        // (coded point, natural predictions, orientation-normalized objective vector).
        var candidates = new List<(double[] Coded, double[] Natural, double[] Objective)>();
        foreach (var coded in Candidates(factors, options))
        {
            evaluated++;
            // Infeasible points are counted as evaluated but never predicted, so the two counts in
            // the result can differ.
            if (!constraints.IsFeasible(coded, factors))
            {
                continue;
            }

            var natural = new double[m];
            var objective = new double[m];
            var finite = true;
            for (var i = 0; i < m; i++)
            {
                var value = responses[i].Predictor.PredictNatural(coded);
                if (!double.IsFinite(value))
                {
                    finite = false;
                    break;
                }

                natural[i] = value;
                objective[i] = responses[i].Response.Goal switch
                {
                    Goal.Maximize => value,
                    Goal.Minimize => -value,
                    Goal.Target => -Math.Abs(value - (responses[i].Response.TargetValue ?? double.NaN)),
                    _ => throw new InvalidOperationException(
                        $"Unbekanntes Ziel für '{responses[i].Response.Name}'."),
                };
                // Stops the loop at the first unusable response, so a non-finite prediction or
                // objective never reaches the desirability functions.
                if (!double.IsFinite(objective[i]))
                {
                    finite = false;
                    break;
                }
            }

            if (finite)
            {
                candidates.Add((coded, natural, objective));
            }
        }

        // Pairwise non-dominated filter over the survivors.
        var solutions = new List<ParetoSolution>();
        for (var i = 0; i < candidates.Count; i++)
        {
            var dominated = false;
            // Quadratic in the number of feasible candidates. The scan stops at the first
            // dominator, and the candidate list order does not change the result.
            for (var j = 0; j < candidates.Count && !dominated; j++)
            {
                if (j != i)
                {
                    dominated = Dominates(candidates[j].Objective, candidates[i].Objective);
                }
            }

            if (dominated)
            {
                continue;
            }

            var (coded, natural, _) = candidates[i];
            var naturalValues = new Dictionary<string, object?>(StringComparer.Ordinal);
            for (var j = 0; j < k; j++)
            {
                // Factor values are keyed by name with ordinal comparison, so a repeated name
                // keeps only the last factor's value.
                naturalValues[factors[j].Name] = factors[j].ToNatural(coded[j]);
            }

            var naturalByResponse = new Dictionary<string, double>(StringComparer.Ordinal);
            var dByResponse = new Dictionary<string, double>(StringComparer.Ordinal);
            var logSum = 0.0;
            var anyZero = false;
            for (var j = 0; j < m; j++)
            {
                naturalByResponse[responses[j].Response.Name] = natural[j];
                var d = desirabilityFunctions[j].Evaluate(natural[j]);
                dByResponse[responses[j].Response.Name] = d;
                if (d <= 0)
                {
                    anyZero = true;
                }
                else
                {
                    logSum += responses[j].Response.Importance * Math.Log(d);
                }
            }

            // Importance-weighted geometric mean taken in log space. Any response at zero
            // desirability forces the overall value to 0, since the log of 0 is undefined.
            var overall = anyZero ? 0.0 : Math.Exp(logSum / importanceSum);
            solutions.Add(new ParetoSolution(coded, naturalValues, naturalByResponse, dByResponse, overall));
        }

        // OrderByDescending is a stable sort, so solutions with equal desirability keep their
        // candidate order.
        var ranked = solutions.OrderByDescending(s => s.OverallDesirability).ToList();
        // A MaxSolutions of zero or less means no cap.
        if (options.MaxSolutions > 0 && ranked.Count > options.MaxSolutions)
        {
            ranked = ranked.Take(options.MaxSolutions).ToList();
        }

        return new ParetoFront(ranked, evaluated, candidates.Count);
    }

    /// <summary>
    /// True iff <paramref name="a"/> weakly dominates <paramref name="b"/>:
    /// at least as good in every objective (maximization orientation) and
    /// strictly better in at least one. Equal points never dominate each
    /// other, so duplicates all survive the filter.
    /// </summary>
    public static bool Dominates(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        var strictly = false;
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] < b[i])
            {
                return false;
            }

            if (a[i] > b[i])
            {
                strictly = true;
            }
        }

        return strictly;
    }

    /// <summary>
    /// The candidates of the search, lazily streamed: the full grid while
    /// the grid size stays within <see cref="ParetoOptions.SampleCount"/>,
    /// otherwise stratified Monte-Carlo draws under the fixed seed (each
    /// continuous axis split into SampleCount strata with a seeded
    /// permutation per factor and a continuous draw inside the stratum;
    /// discrete axes draw uniformly over their levels).
    /// </summary>
    private static IEnumerable<double[]> Candidates(IReadOnlyList<Factor> factors, ParetoOptions options)
    {
        var k = factors.Count;
        // At least two levels per axis, so every axis spans more than one point.
        var gridLevels = Math.Max(2, options.GridLevels);
        var perFactor = new double[k][];
        for (var i = 0; i < k; i++)
        {
            perFactor[i] = CodedFactorSpace.Levels(factors[i], gridLevels);
        }

        // Grid size with a cap, avoid the overflow while counting.
        long gridSize = 1;
        var overflow = false;
        for (var i = 0; i < k; i++)
        {
            gridSize *= perFactor[i].Length;
            if (gridSize > options.SampleCount)
            {
                overflow = true;
                break;
            }
        }

        // When the grid fits, the method ends inside this branch and sampling never runs.
        if (!overflow)
        {
            // Full grid: an odometer with factor 1 as the fastest digit.
            var indices = new int[k];
            while (true)
            {
                var coded = new double[k];
                for (var i = 0; i < k; i++)
                {
                    coded[i] = perFactor[i][indices[i]];
                }

                yield return coded;

                var digit = 0;
                while (digit < k)
                {
                    // Advances the lowest digit and carries upward. When the highest digit wraps,
                    // every combination has been yielded exactly once.
                    if (++indices[digit] < perFactor[digit].Length)
                    {
                        break;
                    }

                    indices[digit] = 0;
                    digit++;
                }

                // A count of zero factors also lands here after the single empty point.
                if (digit == k)
                {
                    yield break;
                }
            }
        }

        // Stratified sampling: each axis' range split into SampleCount
        // strata, independently seeded permutation across factors, then a seeded
        // continuous draw inside the stratum (discrete axes uniform over levels).
        var count = options.SampleCount;
        // One generator with a fixed seed serves all axes, so the same options always yield the
        // same sample sequence.
        var rng = new Random(options.Seed);
        var strata = new int[k][];
        for (var i = 0; i < k; i++)
        {
            // A Fisher-Yates shuffle gives each continuous axis a seeded permutation of strata.
            // Across the samples, every stratum of every axis is hit exactly once.
            var permutation = Enumerable.Range(0, count).ToArray();
            for (var x = count - 1; x > 0; x--)
            {
                var y = rng.Next(x + 1);
                (permutation[x], permutation[y]) = (permutation[y], permutation[x]);
            }

            strata[i] = permutation;
        }

        for (var s = 0; s < count; s++)
        {
            var coded = new double[k];
            for (var i = 0; i < k; i++)
            {
                if (factors[i].IsDiscreteAxis)
                {
                    // Discrete axes ignore the strata and take a seeded uniform pick among their
                    // levels. They still advance the shared generator, so the draws depend on
                    // factor order.
                    coded[i] = perFactor[i][rng.Next(perFactor[i].Length)];
                    continue;
                }

                // Stratum index plus a uniform offset, scaled to [0, 1). With count 4, stratum 2
                // and offset 0.5, this gives t = 0.625.
                var t = (strata[i][s] + rng.NextDouble()) / count;
                coded[i] = factors[i].CodedMin + ((factors[i].CodedMax - factors[i].CodedMin) * t);
            }

            yield return coded;
        }
    }
}

/// <summary>
/// Point predictor backed by a <see cref="PropagationOfError"/> evaluation
/// of the fitted model.
/// </summary>
public sealed class PoeResponsePredictor : IResponsePredictor
{
    private readonly PropagationOfError _poe;

    public PoeResponsePredictor(PropagationOfError poe)
    {
        _poe = poe ?? throw new ArgumentNullException(nameof(poe));
    }

    /// <summary>Residual standard deviation of the fitted model.</summary>
    public double ResidualStandardDeviation => _poe.ResidualStandardDeviation;

    /// <inheritdoc />
    public double PredictNatural(IReadOnlyList<double> codedPoint) => _poe.At(codedPoint);
}
