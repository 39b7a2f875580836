using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Responses;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;

namespace ObtaRen.Core.Desirability;

/// <summary>
/// Maximises the overall Derringer–Suich desirability. Each response's
/// desirability is its desirability function applied to its predictor's natural-unit
/// prediction. The weighted geometric mean is maximised deterministically: the
/// continuous part of the coded box is scanned on a grid for every combination of
/// discrete levels, the best point(s) are refined by bounded Nelder‑Mead (clamping
/// back onto the bounds), and, optionally, scored by the expected desirability over
/// perturbed settings. Linear constraints restrict feasibility. Multiple distinct
/// optimal points are reported so a flat optimum shows its trade‑offs.
/// </summary>
public sealed class DesirabilityOptimizer
{
    /// <summary>Tolerance below which two coordinates are the same setting (per-coordinate distance).</summary>
    private const double SameSettingTolerance = 0.001;

    // ---------------------------------------------------------------
    // Desirabilized factors.
    // ---------------------------------------------------------------

    /// <summary>Matches each factor‑desirability goal to its factor index (case‑sensitive), dropping unmatched goals.</summary>
    internal static List<(int Index, FactorDesirability Goal)> ResolveFactorGoals(IReadOnlyList<FactorGoal>? goals, IReadOnlyList<Factor> factors)
    {
        // Match deterministically by name; unmatched goals are dropped.
        var list = new List<(int, FactorDesirability)>();
        // A null goal list yields an empty list, so the objective then has no factor-goal terms.
        if (goals == null) return list;
        foreach (var g in goals)
            for (int i = 0; i < factors.Count; i++)
                if (string.Equals(factors[i].Name, g.FactorName, StringComparison.Ordinal))
                {
                    // Each goal binds to the first factor whose name matches exactly; a later
                    // factor with the same name is never reached.
                    list.Add((i, new FactorDesirability(factors[i], g)));
                    break;
                }

        return list;
    }

    // ---------------------------------------------------------------
    // Alternate optima (multi-start + graceful degradation).
    // ---------------------------------------------------------------

    private static IEnumerable<AlternateOptimum> Distinct(IEnumerable<AlternateOptimum> ordered, IReadOnlyList<double> best, int k)
    {
        // The refined starts usually cluster on the same basin, so the alternates would
        // collapse to the same settings displayed several times. Keep only settings that
        // differ from every earlier distinct point in at least one of the first k
        // coordinates by more than SameSettingTolerance.
        var kept = new List<IReadOnlyList<double>> { best };
        // The input is already sorted best first, so the first alternate kept from each basin is
        // its highest scorer.
        foreach (var alt in ordered)
        {
            bool same = false;
            foreach (var p in kept)
            {
                // The best point is seeded into kept, so an alternate that equals the reported
                // optimum is never repeated as an alternate.
                if (SamePoint(alt.Coded, p, k)) { same = true; break; }
            }
            if (same) continue;
            kept.Add(alt.Coded);
            yield return alt;
        }
    }

    private static bool SamePoint(IReadOnlyList<double> a, IReadOnlyList<double> b, int k)
    {
        // Only coordinates present in both points and within the first k are compared; two points
        // with no shared coordinates count as the same.
        for (int i = 0; i < k && i < a.Count && i < b.Count; i++)
        {
            // Points are equal only if every compared coordinate is within the tolerance; for
            // example 0.2 and 0.2008 match, while 0.2 and 0.202 do not.
            if (Math.Abs(a[i] - b[i]) > SameSettingTolerance) return false;
        }
        return true;
    }
    public OptimizationResult Optimize(
        IReadOnlyList<DesirabilityResponse> responses,
        IReadOnlyList<Factor> factors,
        ConstraintSet? constraints = null,
        DesirabilityOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(factors);
        if (responses.Count == 0)
            throw new ArgumentException("At least one response is required.", nameof(responses));
        options ??= new DesirabilityOptions();

        // A mixture factor must go through the mixture optimiser: the general
        // one would read the stored equal-share coded levels as computed natural amounts.
        foreach (Factor factor in factors)
            if (factor.Type == FactorType.Mixture)
                throw new ArgumentException(
                    $"Mixture factor '{factor.Name}' must use the mixture optimiser, not the general one.",
                    nameof(factors));
        // The mixture check comes before this default, so a mixture factor is rejected even when
        // there are no constraints.
        constraints ??= ConstraintSet.Empty;

        int k = factors.Count;
        IDesirabilityFunction[] functions =
            responses.Select(r => DesirabilityFunctions.FromResponse(r.Response)).ToArray();
        // A zero or negative weight sum is not guarded here, unlike in the profiler; the exponent
        // in CleanOverall divides by it.
        double weightSum = responses.Sum(r => r.Response.Importance);

        // Desirabilized factors: resolved goals joining the overall objective
        // (geometric). Unmatched names are dropped.
        var factorGoals = ResolveFactorGoals(options.FactorGoals, factors);
        foreach (var fg in factorGoals)
            if (fg.Goal.Goal.ContributesToOverall) weightSum += fg.Goal.Goal.Importance;

        // Continuous coordinates move during the Nelder-Mead refine; discrete axes are
        // enumerated at their whole levels (refining within a fixed combo can never cross
        // a level). With none discrete this decomposition is the continuous optimiser itself.
        var contIdx = new List<int>();
        var discIdx = new List<int>();
        for (int f = 0; f < k; f++)
            (factors[f].IsDiscreteAxis ? discIdx : contIdx).Add(f);

        // Robust objective: expected desirability over perturbed surfaces. Offsets are
        // drawn once (seed + 104729) so the same noise field scores every candidate;
        // continuous axes only — a perturbation never rounds into an adjacent level.
        double[][]? offsets = null;
        // Robust scoring needs both a positive spread and at least one draw; otherwise offsets
        // stays null and every score is unperturbed.
        if (options.RobustSpread > 0 && options.RobustDraws > 0)
        {
            // Unchecked lets a seed near int.MaxValue wrap instead of throwing, and the offset
            // keeps this stream apart from the seed-point sampler's Random(Seed).
            var rng = new Random(unchecked(options.Seed + 104729));
            offsets = new double[options.RobustDraws][];
            for (int d = 0; d < options.RobustDraws; d++)
            {
                offsets[d] = new double[k];
                for (int f = 0; f < k; f++)
                    offsets[d][f] = factors[f].IsDiscreteAxis
                        ? 0.0
                        : MathNet.Numerics.Distributions.Normal.Sample(rng, 0.0, options.RobustSpread);
            }
        }

        // Deterministic refine: the grid scans the CONTINUOUS box only (grid ^ continuous
        // dims; discrete axes enumerated separately) and random sampling draws continuous
        // dims only — neither wasting probes on the other axis type.
        int kc = contIdx.Count;

        // The unperturbed objective: zero outside the coded box (with a float round-trip
        // tolerance) or off a constraint; otherwise the importance-weighted geometric mean
        // of every response's desirability plus each contributing factor goal's.
        double CleanOverall(double[] coded)
        {
            for (int i = 0; i < k; i++)
            {
                // The 1e-9 slack keeps a point that sits on a bound after a coded/natural round
                // trip from being scored zero.
                if (coded[i] < factors[i].CodedMin - 1e-9 || coded[i] > factors[i].CodedMax + 1e-9)
                    return 0.0;
            }

            if (!constraints.IsFeasible(coded, factors)) return 0.0;

            double log = 0.0;
            foreach (var (index, goal) in factorGoals)
            {
                double d = goal.Evaluate(coded[index]);
                // Any zero factor desirability forces the overall to zero, including a goal that
                // does not contribute to the mean; this also keeps Math.Log away from zero.
                if (d <= 0) return 0.0;
                if (goal.Goal.ContributesToOverall)
                    log += goal.Goal.Importance * Math.Log(d);
            }
            for (int r = 0; r < responses.Count; r++)
            {
                double natural = responses[r].Predictor.PredictNatural(coded);
                double d = functions[r].Evaluate(natural);
                if (d <= 0) return 0.0;
                log += responses[r].Response.Importance * Math.Log(d);
            }
            // This is the weighted geometric mean; for example importances 1 and 3 with d values
            // 0.5 and 0.9 give exp((ln0.5 + 3·ln0.9)/4) ≈ 0.78.
            return Math.Exp(log / weightSum);
        }

        // overall scores a full-length point: averaged over the offset-perturbed points
        // when robust, the unperturbed objective otherwise.
        double CandidateOverall(double[] point)
        {
            // With no offsets this is exactly CleanOverall, so non-robust runs score and report on
            // the same objective.
            if (offsets == null) return CleanOverall(point);

            double sum = 0.0;
            var perturbed = new double[k];
            foreach (var offset in offsets)
            {
                for (int f = 0; f < k; f++)
                    perturbed[f] = factors[f].IsDiscreteAxis
                        ? point[f]
                        : Math.Clamp(point[f] + offset[f], -1.0, 1.0);
                sum += CleanOverall(perturbed);
            }
            // A draw that hits an infeasible point adds zero, so points near constraints are
            // penalised in proportion to how many draws fall outside.
            return sum / offsets.Length;
        }

        double[]? bestPoint = null;
        double bestOverall = double.NegativeInfinity;
        // Per-start re-optimised points, deduplicated below into up to 5 distinct alternates.
        var refined = new List<AlternateOptimum>();

        // Every combination of discrete levels gets its own grid scan and refinement; the cost
        // grows with the product of the level counts.
        foreach (var mixed in CodedFactorSpace.DiscreteCombinations(factors, discIdx))
        {
        // Embed a full-length point: continuous values at contIdx, this combo's whole
        // levels at discIdx.
        double[] Compose(double[] contValues)
        {
            var point = new double[k];
            for (int i = 0; i < kc; i++) point[contIdx[i]] = contValues[i];
            // mixed is ordered like discIdx, so entry j is the level of factor discIdx[j].
            for (int j = 0; j < discIdx.Count; j++) point[discIdx[j]] = mixed[j];
            return point;
        }

        double Refined(double[] contValues) => CandidateOverall(Compose(contValues));

        // With no continuous axes there is nothing to seed or refine, and the fixed combination is
        // scored once.
        if (kc == 0)
        {
            // Only whole-level axes: the continuous search is skipped and the combo's
            // level is its own answer.
            var point = Compose(Array.Empty<double>());
            double solid = CandidateOverall(point);
            refined.Add(new AlternateOptimum(ClampFull(point, factors), solid));
            // The strict comparison keeps the earliest combination on ties.
            if (solid > bestOverall) { bestOverall = solid; bestPoint = point; }
            continue;
        }

        // Seed points: full grid when it fits, otherwise reproducible random sampling.
        var seeds = SeedPoints(kc, options).Select(p => (Point: p, Score: Refined(p)));

        // Multi-start refine: refine the Options.Starts best grid points instead of only
        // the single best, then harvest up-to-5 *distinct* alternates. This reveals a flat
        // optimum's trade-offs and improves on the bare grid's coarse resolution.
        foreach (var seed in seeds.OrderByDescending(t => t.Score).Take(Math.Max(1, options.Starts)))
        {
            var starting = seed.Point;
            // The refine searches only the continuous coordinates; the discrete levels stay fixed
            // inside Compose.
            var refinedPoint = Refine(starting, Refined, kc, options);
            var pt = Compose(refinedPoint);
            double overall = CandidateOverall(pt);
            refined.Add(new AlternateOptimum(ClampFull(pt, factors), overall));
            if (overall > bestOverall)
            {
                bestOverall = overall;
                bestPoint = pt;
            }
        }
        }

        // If no candidate was found, for example when no combinations exist, the result falls back
        // to the coded centre of all zeros.
        bestPoint = ClampFull(bestPoint ?? new double[k], factors);

        // Reporting is always the unperturbed fit — the robust average only steers the
        // search, not the reported optimum.
        double cleanOverall = CleanOverall(bestPoint);

        var naturalSettings = new Dictionary<string, object?>(StringComparer.Ordinal);
        for (int i = 0; i < k; i++)
            naturalSettings[factors[i].Name] = factors[i].ToNatural(bestPoint[i]);

        var predictions = new Dictionary<string, double>(StringComparer.Ordinal);
        var individual = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int r = 0; r < responses.Count; r++)
        {
            double value = responses[r].Predictor.PredictNatural(bestPoint);
            predictions[responses[r].Response.Name] = value;
            individual[responses[r].Response.Name] = functions[r].Evaluate(value);
        }

        // Keep only the 5 best *distinct* alternates: one per basin, best first
        // (a fixed design with few candidates yields fewer distinct points). The displayed
        // alternates are the full objective (with robust/factor-goal terms).
        var distinct = Distinct(refined.Where(a => a.OverallDesirability > 0).OrderByDescending(a => a.OverallDesirability), bestPoint, k)
            .Take(5)
            .ToList();

        var factorIndividual = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var (goalFactor, function) in factorGoals)
            if (function.Goal.ContributesToOverall)
                factorIndividual[factors[goalFactor].Name] = function.Evaluate(bestPoint[goalFactor]);

        return new OptimizationResult(
            bestPoint, naturalSettings, predictions, individual, cleanOverall, distinct)
        { FactorDesirabilities = factorIndividual };
    }

    private static double[] ClampFull(double[] p, IReadOnlyList<Factor> factors)
    {
        // Clamp each coordinate into its own factor's coded range.
        var clamped = new double[p.Length];
        for (int i = 0; i < p.Length; i++)
            clamped[i] = Math.Clamp(p[i], factors[i].CodedMin, factors[i].CodedMax);
        return clamped;
    }

    private double[] Refine(double[] start, Func<double[], double> overall, int k, DesirabilityOptions options)
    {
        try
        {
            var objective = ObjectiveFunction.Value(v =>
            {
                var clamped = new double[k];
                // Nelder-Mead is unbounded, so each trial vertex is clamped to ±1 before scoring;
                // off-box vertices score the same as their clamped projection.
                for (int i = 0; i < k; i++) clamped[i] = Math.Clamp(v[i], -1.0, 1.0);
                return -overall(clamped);
            });

            var x0 = Vector<double>.Build.DenseOfArray(start);
            var solver = new NelderMeadSimplex(options.ConvergenceTolerance, options.MaxIterations);
            var result = solver.FindMinimum(objective, x0);
            // The minimiser can stop outside the box, so the result is clamped the same way the
            // objective saw it.
            return Clamp(result.MinimizingPoint.ToArray());
        }
        catch (Exception)
        {
            // Any solver failure, such as reaching the iteration limit, falls back to the clamped
            // start, so a grid seed is never lost.
            return Clamp(start);
        }
    }

    private static double[] Clamp(double[] p)
    {
        var r = new double[p.Length];
        for (int i = 0; i < p.Length; i++) r[i] = Math.Clamp(p[i], -1.0, 1.0);
        return r;
    }

    /// <summary>Full grid (<c>grid ^ k</c> points) when it fits; otherwise reproducible random sampling of the same size.</summary>
    private static IEnumerable<double[]> SeedPoints(int k, DesirabilityOptions options)
    {
        // At least 2 levels are used, because the spacing formula divides by levels − 1.
        int levels = Math.Max(2, options.GridLevels);
        long total = 1;
        for (int i = 0; i < k; i++)
        {
            total *= levels;
            // The loop stops once MaxGrid is exceeded, so the long product cannot overflow for
            // many dimensions.
            if (total > options.MaxGrid) break;
        }

        if (total <= options.MaxGrid)
        {
            var perFactor = new double[levels];
            // Levels are evenly spaced over [−1, 1]; for example 5 levels give −1, −0.5, 0, 0.5,
            // 1.
            for (int i = 0; i < levels; i++) perFactor[i] = -1.0 + 2.0 * i / (levels - 1);
            var indices = new int[k];
            do
            {
                var point = new double[k];
                for (int i = 0; i < k; i++) point[i] = perFactor[indices[i]];
                yield return point;
            }
            while (Increment(indices, levels));
        }
        else
        {
            var rng = new Random(options.Seed);
            // When the grid is too large, exactly MaxGrid uniform points are drawn from a fixed
            // seed, so runs are repeatable.
            for (int n = 0; n < options.MaxGrid; n++)
            {
                var point = new double[k];
                for (int i = 0; i < k; i++) point[i] = -1.0 + 2.0 * rng.NextDouble();
                yield return point;
            }
        }
    }

    /// <summary>Advances the grid odometer by one; false once every combination has been visited.</summary>
    private static bool Increment(int[] indices, int levels)
    {
        for (int i = 0; i < indices.Length; i++)
        {
            // The first index changes fastest; after the last index wraps to zero, every
            // combination has been produced once.
            if (++indices[i] < levels) return true;
            indices[i] = 0;
        }
        return false;
    }

}
