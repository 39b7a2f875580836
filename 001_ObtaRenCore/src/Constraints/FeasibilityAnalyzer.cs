/*
 * Builds feasibility diagnostics for a constraint set over a factor region, using two kinds of
 * points. The first kind is corner points: for a continuous factor these are its coded min and
 * max, and for a discrete axis its candidate coded levels. Corners are fully enumerated when their
 * product fits under a cap, and otherwise drawn at random with a fixed seed. The second kind is a
 * seeded Monte Carlo sample of the whole region, which gives feasible volume for the full set and
 * for each constraint alone. Each per-constraint diagnosis pairs its corner kill count with two
 * flags taken from those numbers.
 */
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// Feasibility diagnostics for an experimental region: what fraction of the
/// region is realizable and which constraints cut the most — the prerequisite of a usable
/// constraint-aware design.
/// </summary>
public static class FeasibilityAnalyzer
{
    /// <summary>
    /// Cap on corner points. Up to this product they are all enumerated; above it, exactly this
    /// many are sampled with replacement, so duplicates may occur.
    /// </summary>
    public const int MaxEnumeratedCorners = 16384;

    /// <summary>
    /// <paramref name="volumeSamples"/> and <paramref name="seed"/> drive the deterministic
    /// (fixed-seed) Monte Carlo estimate of the feasible fraction — the verification, not the
    /// construction, of a feasibility claim.
    /// </summary>
    public static FeasibilityReport Analyze(
        ConstraintSet set,
        IReadOnlyList<Factor> factors,
        int volumeSamples = 4000,
        int seed = 20250810)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(factors);
        if (factors.Count == 0)
        {
            // With no factors the region is trivially feasible: zero corners, counted as
            // enumerated, fraction 1.0.
            return new FeasibilityReport(0, 0, true, 1.0, Array.Empty<ConstraintDiagnosis>());
        }

        var levelSets = factors.Select(CornerLevels).ToList();
        // The running product stops once it passes the cap, so many factors cannot overflow the
        // long. Example: 14 two-level factors give 16384 and are enumerated; 15 give 32768 and are
        // sampled.
        long combinations = 1;
        foreach (var levels in levelSets)
        {
            combinations *= levels.Count;
            if (combinations > MaxEnumeratedCorners)
            {
                break;
            }
        }

        var enumerated = combinations > 0 && combinations <= MaxEnumeratedCorners;
        // Sampled corners use the same seed as the volume estimate but a different draw scheme, so
        // the two share no points.
        var corners = enumerated ? EnumerateCorners(levelSets) : SampleCorners(levelSets, MaxEnumeratedCorners, seed);

        var total = corners.Count;
        var infeasible = corners.Count(p => !set.IsFeasible(p, factors));
        // Each constraint is wrapped alone in a set. The third flag is true when it removes no
        // corner and its volume estimate is 1.0; the fourth is true when it removes every corner
        // and its estimate is 0.0.
        var diagnoses = set.Constraints.Select(c =>
        {
            var single = new ConstraintSet(new[] { c });
            var killed = corners.Count(p => !single.IsFeasible(p, factors));
            // The same seed and factor order make every per-constraint estimate draw the same
            // points as the overall estimate at 199, so the volumes are comparable point for
            // point.
            var volume = EstimateFeasibleVolume(single, factors, volumeSamples, seed);
            return new ConstraintDiagnosis(
                Describe(c),
                killed,
                killed == 0 && volume >= 1.0,
                killed == total && total > 0 && volume <= 0.0);
        }).ToList();
        var feasibleFraction = EstimateFeasibleVolume(set, factors, volumeSamples, seed);
        return new FeasibilityReport(total, infeasible, enumerated, feasibleFraction, diagnoses);
    }

    /// <summary>
    /// Uniform Monte-Carlo estimate of the feasible share of the region — the fraction a
    /// constraint-aware design can still use; the same verification-not-construction role
    /// (and fixed seed) as in the coverage estimator. Factors on a discrete axis fall
    /// back to sampling their own levels uniformly.
    /// </summary>
    public static double EstimateFeasibleVolume(
        ConstraintSet set,
        IReadOnlyList<Factor> factors,
        int samples = 4000,
        int seed = 20250810)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(factors);
        // No factors, or a non-positive sample count, reports the whole region as feasible (1.0).
        if (factors.Count == 0 || samples <= 0)
        {
            return 1.0;
        }

        var random = new Random(seed);
        // One array is refilled for each sample, so a constraint must not keep a reference to the
        // point it is given.
        var point = new double[factors.Count];
        var feasible = 0;
        for (var s = 0; s < samples; s++)
        {
            for (var f = 0; f < factors.Count; f++)
            {
                var factor = factors[f];
                if (factor.IsDiscreteAxis)
                {
                    var levels = factor.CandidateCodedLevels(2);
                    point[f] = levels[random.Next(levels.Count)];
                }
                else
                {
                    // Continuous factors are uniform on [CodedMin, CodedMax) in coded units.
                    point[f] = factor.CodedMin
                        + ((factor.CodedMax - factor.CodedMin) * random.NextDouble());
                }
            }

            if (set.IsFeasible(point, factors))
            {
                feasible++;
            }
        }

        // Example: 3000 feasible of 4000 samples gives 0.75.
        return (double)feasible / samples;
    }

    private static IReadOnlyList<double> CornerLevels(Factor factor)
        => factor.IsDiscreteAxis
        ? factor.CandidateCodedLevels(2)
        : new[] { factor.CodedMin, factor.CodedMax };

    /// <summary>
    /// Depth-first walk over each factor's levels, with the last factor varying fastest. Example:
    /// {-1, 1} × {a, b} yields (-1,a), (-1,b), (1,a), (1,b).
    /// </summary>
    private static List<double[]> EnumerateCorners(IReadOnlyList<IReadOnlyList<double>> levels)
    {
        var result = new List<double[]>();
        var point = new double[levels.Count];

        void Walk(int index)
        {
            if (index == levels.Count)
            {
                // The clone is required because the point array is overwritten as the walk
                // continues.
                result.Add((double[])point.Clone());
                return;
            }

            foreach (var value in levels[index])
            {
                point[index] = value;
                Walk(index + 1);
            }
        }

        Walk(0);
        return result;
    }

    private static List<double[]> SampleCorners(
        IReadOnlyList<IReadOnlyList<double>> levels,
        int count,
        int seed)
    {
        var random = new Random(seed);
        var result = new List<double[]>(count);
        for (var i = 0; i < count; i++)
        {
            var point = new double[levels.Count];
            for (var f = 0; f < levels.Count; f++)
            {
                point[f] = levels[f][random.Next(levels[f].Count)];
            }

            result.Add(point);
        }

        return result;
    }

    /// <summary>
    /// A constraint type not listed falls back to its type name. A listed type with an empty
    /// Display yields an empty string, not the type name.
    /// </summary>
    private static string Describe(IConstraint constraint) => constraint switch
    {
        LinearExpressionConstraint linear => linear.Display,
        PolynomialConstraint polynomial => polynomial.Display,
        DisallowedCombination disallowed => disallowed.Display,
        ConditionalConstraint conditional => conditional.Display,
        _ => constraint.GetType().Name,
    };
}
