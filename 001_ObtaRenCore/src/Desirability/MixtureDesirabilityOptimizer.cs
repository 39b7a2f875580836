using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Finds the formula that best balances several responses by maximizing the
/// geometric mean of their desirabilities (Derringer and Suich, 1980), subject to
/// lower/upper bounds on each component's proportion.
/// </summary>
/// <remarks>
/// The simplex is explored on a coarse lattice and then refined by accepting
/// random pairwise shifts of mass. It is not a convergence-guaranteed optimizer:
/// it returns the best of what it tried.
/// </remarks>
public sealed class MixtureDesirabilityOptimizer
{
    public OptimizationResult Optimize(
        IReadOnlyList<DesirabilityResponse> responses,
        IReadOnlyList<ObtaRen.Core.Factors.MixtureComponent> components,
        MixtureDesirabilityOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(components);
        if (responses.Count == 0)
            throw new ArgumentException("At least one response is required.", nameof(responses));
        if (components.Count < 2)
            throw new ArgumentException("A mixture needs at least two components.", nameof(components));
        options ??= new MixtureDesirabilityOptions();

        int q = components.Count;
        double[] lower = components.Select(c => c.Lower).ToArray();
        double[] upper = components.Select(c => c.Upper).ToArray();
        double lowerSum = lower.Sum();
        // At a lower-bound sum of 1 or more, no free mass is left to distribute, and the lattice
        // and refinement steps would have nothing to move.
        if (lowerSum >= 1)
            throw new ArgumentException("The sum of the component lower bounds must be below 1.");

        IDesirabilityFunction[] functions = responses.Select(r => DesirabilityFunctions.FromResponse(r.Response)).ToArray();
        double weightSum = responses.Sum(r => r.Response.Importance);

        // Robustness: when RobustSpread > 0, the objective becomes the average of the
        // geometric-mean desirability over several points near the candidate. A
        // setup that scores well only at a knife-edge formula is then worse than one
        // that scores just as well and holds up under small mis-mixing.
        double[][]? offsets = null;
        double Nominal(double[] point)
        {
            double logSum = 0;
            for (int i = 0; i < responses.Count; i++)
            {
                double y = responses[i].Predictor.PredictNatural(point);
                double d = functions[i].Evaluate(y);
                // Any zero desirability makes the geometric mean zero and would make Math.Log
                // return negative infinity, so it returns early.
                if (d <= 0) return 0;
                logSum += responses[i].Response.Importance * Math.Log(d);
            }
            // Dividing by the importance sum yields a weighted geometric mean; importances 2 and 1
            // with d of 0.81 and 0.9 give about 0.84.
            return Math.Exp(logSum / weightSum);
        }

        bool WithinBounds(double[] p)
        {
            for (int j = 0; j < q; j++)
                if (p[j] < lower[j] - 1e-9 || p[j] > upper[j] + 1e-9)
                    return false;
            return true;
        }

        double Objective(double[] p)
        {
            // Returning -1 ranks infeasible points below every real score, which lies in 0 to 1.
            if (!WithinBounds(p))
                return -1;
            if (options.Feasible is not null && !options.Feasible(p))
                return -1;
            if (offsets is null)
                return Nominal(p);
            double total = 0;
            foreach (var offset in offsets)
            {
                var shifted = new double[q];
                for (int j = 0; j < q; j++)
                    shifted[j] = p[j] + offset[j];
                // Each shifted point is projected back so the robust average is taken only over
                // valid mixtures.
                ProjectToSimplex(shifted, lower, upper);
                total += Nominal(shifted);
            }
            return total / offsets.Length;
        }

        if (options.RobustSpread > 0 && options.RobustDraws > 0)
        {
            // The offset offset makes the noise stream differ from the refinement stream even
            // though both derive from the same seed.
            var noise = new Random(options.Seed + 104729);
            // The offsets are drawn once, so every candidate is judged against the same
            // perturbations and scores compare fairly.
            offsets = new double[options.RobustDraws][];
            for (int d = 0; d < options.RobustDraws; d++)
            {
                offsets[d] = new double[q];
                for (int j = 0; j < q; j++)
                    offsets[d][j] = MathNet.Numerics.Distributions.Normal.Sample(noise, 0, options.RobustSpread);
            }
        }

        // Start from the feasible centre: lower bounds plus the free mass spread evenly.
        double free = 1 - lowerSum;
        var best = new double[q];
        for (int j = 0; j < q; j++)
            best[j] = lower[j] + free / q;
        // Even spreading can push a component above its upper bound, hence the projection.
        if (!WithinBounds(best))
            ProjectToSimplex(best, lower, upper);

        double bestValue = Objective(best);

        // Coarse simplex lattice: every composition of the unit simplex into q parts
        // with the upper bounds checked, scaled into the feasible region.
        int latticeDegree = Math.Max(1, options.LatticeDegree);
        foreach (var composition in Compositions(q, latticeDegree))
        {
            var candidate = new double[q];
            bool ok = true;
            for (int j = 0; j < q; j++)
            {
                // With degree 4 and free mass 0.6, part 1 of a composition adds 0.15 above that
                // component's lower bound; parts sum to the degree, so the point sums to 1.
                candidate[j] = lower[j] + free * composition[j] / latticeDegree;
                ok &= candidate[j] <= upper[j] + 1e-9;
            }
            if (!ok)
                continue;
            double v = Objective(candidate);
            // Strict greater-than keeps the earliest of equal scores, starting with the centre.
            if (v > bestValue) { bestValue = v; best = candidate; }
        }

        // Random pairwise transfers of free mass from one component to another,
        // accepting only improvements. This moves on the plane sum = 1 exactly, and
        // transfers that would cross a bound are skipped.
        var random = new Random(options.Seed);
        var current = (double[])best.Clone();
        double currentValue = bestValue;
        for (int step = 0; step < options.RefineSteps; step++)
        {
            int a = random.Next(q), b = random.Next(q);
            if (a == b) continue;
            // The largest step shrinks linearly from a quarter of the free mass to zero, so the
            // search moves from coarse to fine.
            double magnitude = free * 0.25 * (1 - (double)step / options.RefineSteps) * random.NextDouble();
            // Moves that would cross a bound are skipped instead of clipped, so the sum stays
            // exactly 1.
            if (current[a] - magnitude < lower[a] || current[b] + magnitude > upper[b]) continue;
            var candidate = (double[])current.Clone();
            candidate[a] -= magnitude;
            candidate[b] += magnitude;
            double v = Objective(candidate);
            if (v > currentValue)
            {
                current = candidate; currentValue = v;
            }
        }
        if (currentValue > bestValue)
        {
            best = current; bestValue = currentValue;
        }

        // The reported score is the nominal one, even when robust averaging chose the point.
        double nominalValue = Nominal(best);
        var components2 = new Dictionary<string, object?>(StringComparer.Ordinal);
        var predicted = new Dictionary<string, double>(StringComparer.Ordinal);
        var perResponse = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int j = 0; j < q; j++)
            components2[components[j].Name] = best[j];
        for (int i = 0; i < responses.Count; i++)
        {
            double y = responses[i].Predictor.PredictNatural(best);
            predicted[responses[i].Response.Name] = y;
            perResponse[responses[i].Response.Name] = functions[i].Evaluate(y);
        }

        return new OptimizationResult(best, components2, predicted, perResponse, nominalValue, Array.Empty<AlternateOptimum>());
    }

    private static void ProjectToSimplex(double[] p, double[] lower, double[] upper)
    {
        // Clamp each coordinate into its own bounds, then renormalise so the sum is
        // one again.
        double sum = 0;
        for (int j = 0; j < p.Length; j++)
        {
            // Clamping can change the sum, so the second pass divides by it; the result sums to 1,
            // though dividing may push a coordinate back outside its bounds.
            p[j] = Math.Clamp(p[j], lower[j], upper[j]);
            sum += p[j];
        }
        // A non-positive sum is left as is to avoid dividing by zero.
        if (sum <= 0) return;
        for (int j = 0; j < p.Length; j++)
            p[j] /= sum;
    }

    private static IEnumerable<int[]> Compositions(int parts, int total)
    {
        var current = new int[parts];

        // Yields every way to write total as parts non-negative integers; 3 parts of 2 give 6
        // compositions. The shared array is cloned before each yield.
        IEnumerable<int[]> Recurse(int index, int remaining)
        {
            if (index == parts - 1)
            {
                current[index] = remaining;
                yield return (int[])current.Clone();
            }
            else
            {
                for (int v = 0; v <= remaining; v++)
                {
                    current[index] = v;
                    foreach (var c in Recurse(index + 1, remaining - v))
                        yield return c;
                }
            }
        }

        return Recurse(0, total);
    }
}
