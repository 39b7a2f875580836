using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Latin hypercube sampling: each factor's range is split into n equal strata with
/// exactly one sample per stratum. Multiple random trials are generated and the one
/// maximizing the minimum pairwise Euclidean distance (maximin criterion) is kept.
/// </summary>
public sealed class LatinHypercubeGenerator : IDesignGenerator
{
    /// <inheritdoc />
    public string Family => "Latin Hypercube";

    /// <inheritdoc />
    public DesignCapabilities Capabilities { get; } = new() { FactorTypes = [FactorType.Continuous], MinFactors = 1 };

    /// <summary>
    /// Generates a design using the maximin criterion over LHS candidates.
    /// </summary>
    /// <param name="factors">The factors to include as columns, in order.</param>
    /// <param name="options">LHS-specific options; required.</param>
    /// <param name="constraints">Linear feasibility constraints; infeasible points are dropped, weakening the stratification guarantee.</param>
    /// <returns>The Latin hypercube design, stratified across each factor's range.</returns>
    /// <exception cref="ArgumentException">
    /// Thrown when any factor is not continuous, or when the options are out of range.
    /// </exception>
    public DesignResult Generate(
        IReadOnlyList<Factor> factors,
        LatinHypercubeOptions? options,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(options);
        constraints ??= ConstraintSet.Empty;
        int k = factors.Count;
        if (k < 1)
        {
            throw new ArgumentException("At least one factor is required.", nameof(factors));
        }
        foreach (Factor factor in factors)
        {
            if (factor.Type is not FactorType.Continuous)
            {
                // Stratification applies to continuous ranges only; a discrete or ordinal
                // factor would collapse the one-point-per-stratum guarantee.
                throw new ArgumentException(
                    $"Latin hypercube supports continuous factors only; '{factor.Name}' is {factor.Type}.",
                    nameof(factors));
            }
        }
        int n = options.Runs;
        if (n < 2)
        {
            throw new ArgumentException("Runs must be at least 2.", nameof(options));
        }
        if (options.MaximinTrials < 1)
        {
            throw new ArgumentException("MaximinTrials must be at least 1.", nameof(options));
        }

        // A fixed Seed repeats the same trials and the same chosen design.
        var rng = new Random(options.Seed);
        double[,]? best = null;
        double bestDistance = double.NegativeInfinity;
        for (int trial = 0; trial < options.MaximinTrials; trial++)
        {
            var candidate = BuildCandidate(n, k, rng);
            double distance = MinPairwiseDistance(candidate);
            // Strict '>' keeps the earliest of tied trials; the first trial always beats negative
            // infinity, so best is never null afterwards.
            if (distance > bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        var coded = new List<double[]>(n);
        var kinds = new List<RunKind>(n);
        for (int r = 0; r < n; r++)
        {
            var row = new double[k];
            for (int j = 0; j < k; j++)
            {
                // best is set because MaximinTrials is at least 1.
                row[j] = best![r, j];
            }
            coded.Add(row);
            kinds.Add(RunKind.Interior);
        }

        // Constraints are applied by dropping infeasible points, which voids the LHS
        // stratification guarantee (the survivors are no longer one-per-stratum).
        var notes = new List<string>();
        if (constraints.Constraints.Count > 0)
        {
            notes.Add(
                "Constraints were applied by dropping infeasible points; the Latin-hypercube " +
                "stratification is no longer exact. Consider an optimal design for hard constraints.");
        }
        return DesignAssembler.Assemble(factors, coded, kinds, constraints, notes);
    }

    /// <summary>Builds one LHS candidate: per factor, a random one-sample-per-stratum draw, independently permuted across rows.</summary>
    private static double[,] BuildCandidate(int n, int k, Random rng)
    {
        var m = new double[n, k];
        for (int factor = 0; factor < k; factor++)
        {
            // A separate permutation per factor decouples the columns. Each row gets a distinct
            // stratum, so every stratum is used exactly once.
            int[] order = RandomPermutation(n, rng);
            for (int row = 0; row < n; row++)
            {
                // Jitter falls uniformly inside the stratum; e.g. n = 4 and order 2 gives a value
                // in [0.5, 0.75).
                double uniform = (order[row] + rng.NextDouble()) / n; // [0, 1)
                m[row, factor] = 2.0 * uniform - 1.0;                 // coded [-1, 1)
            }
        }
        return m;
    }

    /// <summary>Fisher-Yates shuffle, drawn from the caller's <see cref="Random"/>.</summary>
    private static int[] RandomPermutation(int n, Random rng)
    {
        var values = new int[n];
        for (int i = 0; i < n; i++)
        {
            values[i] = i;
        }
        for (int i = n - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (values[i], values[j]) = (values[j], values[i]);
        }
        return values;
    }

    /// <summary>Smallest pairwise Euclidean distance in a candidate (rows in coded factor space); the maximin criterion maximizes this value over candidates.</summary>
    private static double MinPairwiseDistance(double[,] m)
    {
        int n = m.GetLength(0);
        int k = m.GetLength(1);
        double min = double.PositiveInfinity;
        for (int a = 0; a < n; a++)
        {
            for (int b = a + 1; b < n; b++)
            {
                double sum = 0;
                for (int j = 0; j < k; j++)
                {
                    double d = m[a, j] - m[b, j];
                    sum += d * d;
                }
                // Compare squared distances and take one root at the end; squaring keeps the same
                // order for non-negative values.
                if (sum < min)
                {
                    min = sum;
                }
            }
        }
        // n ≥ 2 ensures at least one pair, so the result is finite.
        return Math.Sqrt(min);
    }
}
