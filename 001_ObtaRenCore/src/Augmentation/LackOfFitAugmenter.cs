using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Augmentation;

/// <summary>
/// Augmentation recipe 3 — additional settings to estimate lack of fit.
/// </summary>
/// <remarks>
/// <para>
/// Testing lack of fit needs more distinct factor settings than the model has parameters. This recipe
/// proposes new settings taken from a candidate grid over the factor ranges.
/// </para>
/// <para>
/// Among the feasible grid combinations it greedily chooses those farthest from every existing or
/// already-proposed run. Once every feasible combination has been visited, no further settings are
/// proposed.
/// </para>
/// </remarks>
public static class LackOfFitAugmenter
{
    /// <summary>
    /// Returns the settings of the new <paramref name="options">additional runs</paramref>, greedily
    /// maximising the distance to everything sampled so far (including runs proposed earlier in the same
    /// call).
    /// </summary>
    /// <param name="existing">
    /// The settings already sampled — every corner <b>and</b> every centre, with built-in replicates
    /// counted once per occurrence.
    /// </param>
    /// <param name="factors">The factors, for the allowed ranges and the feasibility test.</param>
    /// <param name="options">Only <see cref="LackOfFitOptions.AdditionalRuns"/> and the candidate grid are read.</param>
    /// <param name="constraints">When supplied, infeasible combinations are never proposed.</param>
    public static IReadOnlyList<double[]> Propose(
        IReadOnlyList<double[]> existing,
        IReadOnlyList<Factor> factors,
        LackOfFitOptions? options = null,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(factors);
        options ??= new LackOfFitOptions();
        constraints ??= ConstraintSet.Empty;

        // Zero or negative requests return an empty list instead of throwing, unlike the optimal
        // recipe.
        if (options.AdditionalRuns < 1)
        {
            return [];
        }

        List<double[]> candidates = BuildCandidates(factors, options, constraints);
        if (candidates.Count == 0)
        {
            return [];
        }

        List<double[]> proposed = new(options.AdditionalRuns);
        // This copies the list only; the inner arrays are shared and must not be changed here.
        List<double[]> sampled = new(existing);
        // A fixed seed makes the tie-breaks, and so the whole proposal, repeatable.
        Random rng = new(options.Seed);

        for (int r = 0; r < options.AdditionalRuns; r++)
        {
            double[]? best = null;
            // Starting below zero lets the first candidate win even at distance zero; that zero is
            // rejected after the loop.
            double bestScore = -1.0;
            int ties = 0;

            foreach (double[] candidate in candidates)
            {
                // The score is the squared distance to the nearest sampled point; with nothing
                // sampled it stays infinite.
                double score = double.PositiveInfinity;
                foreach (double[] s in sampled)
                {
                    double d = SquaredDistance(candidate, s);
                    if (d < score) { score = d; }
                    // Once the nearest distance falls clearly below the current best, it can neither
                    // beat nor tie it, and the remaining points cannot raise the score, so the scan
                    // stops early.
                    if (score < bestScore - 1e-12) { break; }
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = candidate;
                    ties = 1;
                }
                else if (Math.Abs(score - bestScore) < 1e-12)
                {
                    // Reservoir tie-break: every equally-far candidate gets the same chance, so a
                    // three-level grid does not silently walk along one edge for the whole pass.
                    ties++;
                    // With n equal candidates so far, the new one replaces the pick with
                    // probability 1/n, giving each the same chance.
                    if (rng.Next(ties) == 0)
                    {
                        best = candidate;
                    }
                }
            }

            // No candidate was farther than one already sampled or proposed: every feasible combination on
            // the grid has been visited. Stop and report what was found.
            if (best is null || bestScore <= 0.0)
            {
                // A best score of zero means every feasible candidate coincides with a sampled
                // point, so fewer runs than requested may come back.
                break;
            }

            proposed.Add(best);
            sampled.Add(best);
        }

        return proposed;
    }

    private static double SquaredDistance(double[] a, IReadOnlyList<double> b)
    {
        double sum = 0.0;
        // Only the shorter length is compared, so rows of unequal length are not rejected.
        for (int i = 0; i < a.Length && i < b.Count; i++)
        {
            double d = a[i] - b[i];
            sum += d * d;
        }

        return sum;
    }

    private static List<double[]> BuildCandidates(
        IReadOnlyList<Factor> factors,
        LackOfFitOptions options,
        ConstraintSet constraints)
    {
        // Discrete axes use the factor's sweep with at least two points; continuous axes get at least
        // three evenly spaced values across the coded range.
        List<double[]> perFactor = new(factors.Count);
        foreach (Factor f in factors)
        {
            perFactor.Add(f.IsDiscreteAxis
                ? f.PlotSweep(Math.Max(2, options.GridLevels)).ToArray()
                : EvenLevels(f.CodedMin, f.CodedMax, Math.Max(3, options.GridLevels)));
        }

        // Cross-product, capped: when the full grid would exceed the candidate limit, every factor falls
        // back to a coarse grid so the greedy search stays affordable.
        long size = 1;
        foreach (double[] v in perFactor)
        {
            // Sizes are multiplied in a long so the check fires before overflow; for example, 5
            // levels over 10 factors gives 9,765,625.
            size *= v.Length;
            if (size > options.MaxCandidates)
            {
                // Coarse grid: two sweep points for discrete axes; minimum, midpoint and maximum otherwise.
                perFactor = [.. factors.Select(f => f.IsDiscreteAxis
                    ? f.PlotSweep(2).ToArray()
                    : new[] { f.CodedMin, (f.CodedMin + f.CodedMax) / 2.0, f.CodedMax })];
                break;
            }
        }

        List<double[]> result = [];
        double[] point = new double[factors.Count];

        void Enumerate(int index)
        {
            // The candidate cap also bounds enumeration, so even the coarse grid is cut off once
            // the limit is reached.
            if (result.Count >= options.MaxCandidates)
            {
                return;
            }

            if (index == factors.Count)
            {
                if (constraints.IsFeasible(point, factors))
                {
                    // The point buffer is reused at every depth, so each feasible point must be
                    // cloned before storing.
                    result.Add((double[])point.Clone());
                }

                return;
            }

            foreach (double v in perFactor[index])
            {
                point[index] = v;
                Enumerate(index + 1);
            }
        }

        Enumerate(0);
        return result;
    }

    private static double[] EvenLevels(double min, double max, int count)
    {
        double[] values = new double[count];
        for (int i = 0; i < count; i++)
        {
            // With count 3 over the range -1 to 1 this gives -1, 0 and 1; count is never below 3
            // here, so the divisor is never zero.
            values[i] = min + ((max - min) * i / (count - 1));
        }

        return values;
    }
}
