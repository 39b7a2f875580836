using System.Globalization;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Models;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Optimal;

/// <summary>
/// Builds a design optimal either for parameter precision (D or A) or for prediction (I or G). The
/// selection is a coordinate exchange [1, 8]: every free coordinate of every free run in turn is
/// set to each value of its candidate set; the best improving value is kept; the sweep stops when
/// a full pass yields no improvement (a coordinate-wise optimum). The algorithm is run from
/// several random starts and the best result kept. Fixed runs passed in (e.g. an already built
/// design) are never moved and are held constant while the rest is optimised, which is how
/// <c>Augment</c> extends a design.
/// </summary>
/// <remarks>
/// Candidate values: a numeric factor takes values on an interior grid spanning its coded range
/// (it need not reuse the design levels [5]); a categorical factor takes each of its levels in
/// turn. D-optimality scores det(X'X) in log space; A scores trace((X'X)^-1); I scores the
/// average prediction variance F x'(X'X)^-1 x over the region's moment matrix; G scores the
/// maximum prediction variance over the candidate points.
/// </remarks>
public sealed class CoordinateExchangeDesignBuilder
{
    private const double Eps = 1e-10;

    /// <summary>Designs a run set from scratch, optimising the criterion.
    /// When <paramref name="options"/> is <c>null</c>, <c>new OptimalDesignOptions()</c> applies.</summary>
    /// <param name="constraints">When <c>null</c>, <c>ConstraintSet.Empty</c> applies.</param>
    public OptimalDesignResult Build(IReadOnlyList<Factor> factors, ModelSpec model,
                                      int nRuns, OptimalityCriterion criterion,
                                      OptimalDesignOptions? options = null,
                                      ConstraintSet? constraints = null)
    {
        var search = Search(factors, model, nRuns, criterion, options, constraints, null);
        var design = new DesignMatrix(factors, ToMatrix(search.Runs, factors.Count), search.Kinds);
        return Summarize(search, design, criterion, options ?? new OptimalDesignOptions());
    }

    /// <summary>
    /// Appends <paramref name="additionalRuns"/> runs to an existing design, optimising the new
    /// ones while the existing runs stay in place — sequential design augmentation [1, 8].
    /// </summary>
    public OptimalDesignResult Augment(DesignMatrix existing, ModelSpec model, int additionalRuns,
                                        OptimalityCriterion criterion, OptimalDesignOptions? options = null,
                                        ConstraintSet? constraints = null,
                                        DateTimeOffset? addedAt = null)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(model);
        if (additionalRuns < 1)
        {
            throw new ArgumentException("additionalRuns must be at least 1.", nameof(additionalRuns));
        }

        var fixedRows = new double[existing.RunCount][];
        for (var i = 0; i < existing.RunCount; i++)
        {
            var row = new double[existing.FactorCount];
            for (var j = 0; j < existing.FactorCount; j++)
            {
                row[j] = existing.Coded[i, j];
            }
            fixedRows[i] = row;
        }

        var search = Search(existing.Factors, model, additionalRuns, criterion, options, constraints, fixedRows);
        // The first FixedCount entries are the existing runs copied in by Search; only the tail is
        // new and is handed to the assembler so the existing design is not duplicated.
        var addedKinds = search.Kinds.GetRange(search.FixedCount, search.Kinds.Count - search.FixedCount);
        var addedCoded = search.Runs.GetRange(search.FixedCount, search.Runs.Count - search.FixedCount);
        // The stamp is read once so every added run carries the same time.
        var addedStamp = addedAt ?? DateTimeOffset.Now;
        var stacked = Augmentation.AugmentationAssembler.Stack(existing, addedCoded, addedKinds, addedStamp);
        return Summarize(search, stacked, criterion, options ?? new OptimalDesignOptions());
    }

    /// <summary>
    /// Runs the whole optimisation and returns every run, fixed rows first, then the optimised
    /// runs, then centre, lack-of-fit and replicate runs in that order. Kinds lines up with Runs
    /// index for index, so callers can slice both from FixedCount.
    /// </summary>
    private SearchOutcome Search(IReadOnlyList<Factor> factors, ModelSpec model, int nRuns,
                                  OptimalityCriterion criterion, OptimalDesignOptions? options,
                                  ConstraintSet? constraints, double[][]? fixedRows)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(model);
        options ??= new OptimalDesignOptions();
        constraints ??= ConstraintSet.Empty;
        if (model.FactorCount != factors.Count)
        {
            throw new ArgumentException("Model factor count does not match the factor list.", nameof(model));
        }

        // A mixture design [1, 8]: the blends are fixed and only the other factors' positions
        // within each blend are searched.
        var mixture = MixtureDesignSpace.TryCreate(factors, constraints, options.MixtureFaceCentroids);

        // A mixture space is always searched by the Fedorov exchange over its candidate set.
        var strategy = mixture is not null ? ExchangeStrategy.Fedorov : options.Strategy;
        var encoder = new ModelMatrixEncoder(model, factors);
        var p = encoder.ParameterCount;
        // The nRuns check comes after the encoder is built, so a bad model or factor list throws
        // before a bad run count does.
        if (nRuns < 1)
        {
            throw new ArgumentException("nRuns must be at least 1.", nameof(nRuns));
        }
        if (options.RandomStarts < 1)
        {
            throw new ArgumentException("RandomStarts must be at least 1.", nameof(options));
        }

        // Candidate value set per free factor — an interior grid (design.md §7).
        var n = factors.Count;
        var candidateLevels = new double[n][];
        for (var i = 0; i < n; i++)
        {
            var candidates = factors[i].CandidateCodedLevels(options.GridLevels);
            candidateLevels[i] = new double[candidates.Count];
            for (var c = 0; c < candidates.Count; c++)
            {
                candidateLevels[i][c] = candidates[c];
            }
        }

        // Fixed (held) rows, if any — the first `fixedCount` entries of every design below are
        // pinned, so the exchange only ever moves the remaining runs.
        var fixedCount = fixedRows?.Length ?? 0;
        var warnings = new List<string>();
        // Only a warning: the search still runs, but every candidate then scores negative infinity
        // under D because X'X is singular. For example, with 4 fixed runs, 2 new runs and 10
        // parameters the combined shortfall is 10 - 4 - 2 = 4.
        if (nRuns + fixedCount < p)
        {
            warnings.Add(fixedCount == 0
                ? $"nRuns ({nRuns}) is fewer than the {p} model parameters; the design is rank-deficient."
                : CoreMessages.Localized("Augment.RankDeficientCombined", nRuns + fixedCount, p, p - fixedCount - nRuns));
        }

        // A single generator serves the moment sample, the candidate set, every random start and
        // the lack-of-fit pool, so a given seed reproduces the whole result only if these draws
        // keep their order.
        var rng = new Random(options.Seed);

        // Moment matrix M of the design region, for the I criterion (design.md §7.3). The closed
        // `HyperCube` form applies only to an unconstrained, non-mixture, numeric space; otherwise
        // the moments come from a sample of feasible points.
        double[,]? momentMatrix = null;
        if (criterion == OptimalityCriterion.I)
        {
            // Categorical factors rule out the closed hypercube moments, even when there are no
            // constraints, so they take the sampled path that expands through the encoder.
            if (encoder.HasCategorical)
            {
                momentMatrix = RegionMomentMatrix.MonteCarlo(encoder,
                    SampleFeasible(factors, candidateLevels, constraints, options.MomentSamples, rng, mixture));
            }
            else if (mixture is null && constraints.Constraints.Count == 0)
            {
                momentMatrix = RegionMomentMatrix.HyperCube(model);
            }
            else
            {
                // This sampled path takes the model rather than the encoder, unlike the
                // categorical branch above.
                momentMatrix = RegionMomentMatrix.MonteCarlo(model,
                    SampleFeasible(factors, candidateLevels, constraints, options.MomentSamples, rng, mixture));
            }
        }

        var candidateSet = strategy == ExchangeStrategy.Fedorov
            ? BuildCandidateSet(factors, candidateLevels, constraints, options.MaxCandidatePoints, rng, mixture)
            : null;

        // G-optimality (design §7.6) minimises the worst-case prediction variance over a candidate
        // set — the Fedorov set when there is one, otherwise one built here under the same cap. A
        // warning is raised when the set reached the cap.
        IReadOnlyList<double[]>? gPoints = null;
        if (criterion == OptimalityCriterion.G)
        {
            // Reusing the Fedorov set means G is scored over the very points the exchange can
            // choose. Building a new set draws from rng only when the enumeration is over the cap.
            gPoints = candidateSet ?? BuildCandidateSet(factors, candidateLevels, constraints, options.MaxCandidatePoints, rng, mixture);
            // Reaching the cap means the set was sampled, not enumerated, so the reported
            // worst-case variance covers only those sampled points.
            if (gPoints.Count >= options.MaxCandidatePoints)
            {
                warnings.Add(CoreMessages.Localized("Optimal.GCandidateCapped", options.MaxCandidatePoints));
            }
        }

        double[][]? best = null;
        var bestScore = double.NegativeInfinity;
        // Incremental evaluation is exact, so it does not change the result — only the cost.
        // G-optimality stays on the reference path.
        var useFast = options.UseIncrementalUpdates && criterion != OptimalityCriterion.G;
        for (var start = 0; start < options.RandomStarts; start++)
        {
            // Cancellation is checked once per start here and once per pass in the fast paths; the
            // reference paths check only at these start boundaries.
            options.CancellationToken.ThrowIfCancellationRequested();
            options.StartProgress?.Invoke(start, options.RandomStarts);
            var random = RandomDesign(factors, candidateLevels, constraints, nRuns, rng, mixture);
            // Fixed rows first: the free runs are the last `nRuns` entries (design.md §7 / Augment).
            var design = WithFixedPrefix(fixedRows, random);
            if (candidateSet is not null)
            {
                if (useFast)
                {
                    FedorovImproveFast(design, candidateSet, encoder, criterion, momentMatrix,
                        options.MaxPasses, options.CancellationToken, fixedCount);
                }
                else
                {
                    FedorovImprove(design, candidateSet, encoder, criterion, momentMatrix,
                        options.MaxPasses, fixedCount, gPoints);
                }
            }
            else if (useFast)
            {
                ImproveFast(design, factors, candidateLevels, constraints, encoder, criterion, momentMatrix,
                    options.MaxPasses, options.CancellationToken, fixedCount);
            }
            else
            {
                Improve(design, factors, candidateLevels, constraints, encoder, criterion, momentMatrix,
                    options.MaxPasses, fixedCount, gPoints);
            }

            var score = Score(design, encoder, criterion, momentMatrix, gPoints);
            // The comparison is strict, so on a tie the earliest start is kept. A start that stays
            // at negative infinity is never taken, which leaves best null when every start is
            // singular.
            if (score > bestScore)
            {
                bestScore = score;
                best = Clone(design);
            }
        }

        // If every start was rank-deficient, a fresh random design is returned anyway so the
        // caller still gets nRuns free runs behind the fixed ones.
        best ??= WithFixedPrefix(fixedRows, RandomDesign(factors, candidateLevels, constraints, nRuns, rng, mixture));

        // The capacity omits fixedCount. The list simply grows when fixed rows are present.
        var runs = new List<double[]>(nRuns + options.CenterPoints + options.LackOfFitPoints + options.ReplicatePoints);
        var kinds = new List<RunKind>(runs.Capacity);
        foreach (var row in best)
        {
            runs.Add((double[])row.Clone());
            kinds.Add(RunKind.Interior);
        }

        // Extra runs (design.md §7.8):
        //   Center     : numeric at the design center, categorical levels rotated across the added
        //                points so they stay balanced.
        //   LackOfFit  : a feasible point far from every existing run.
        //   Replicate  : a copy of an existing run, giving an estimate of pure error.
        var categorical = new List<int>();
        for (var f = 0; f < n; f++)
        {
            if (factors[f].Type == FactorType.Categorical)
            {
                categorical.Add(f);
            }
        }

        if (mixture is not null && options.CenterPoints > 0)
        {
            // A mixture has no interior: the centre points are placed at the simplex centroid [1, 8].
            warnings.Add(CoreMessages.Localized("Optimal.MixtureCenterAtCentroid"));
        }

        // Numeric coordinates stay at 0, the coded centre. Categorical levels rotate by c modulo
        // the level count, so for example 3 centre points over a 2-level factor get the levels 0,
        // 1, 0.
        for (var c = 0; c < options.CenterPoints; c++)
        {
            var point = new double[n];
            foreach (var factor in categorical)
            {
                var levels = candidateLevels[factor];
                point[factor] = levels[c % levels.Length];
            }

            // Mixture components are overwritten with the centroid; other factors keep the centre
            // values set above. The centre point is never checked against constraints.
            mixture?.WriteBlend(point, mixture.Centroid);
            runs.Add(point);
            kinds.Add(RunKind.Center);
        }

        if (options.LackOfFitPoints > 0)
        {
            // The pool is drawn once, with at least 256 points, and reused for every lack-of-fit
            // run. Each chosen point joins runs, so the next pick maximises distance from it as
            // well; points already picked then sit at distance 0 and are not chosen again while
            // any farther point remains.
            var pool = SampleFeasible(factors, candidateLevels, constraints,
                Math.Max(256, options.MomentSamples / 4), rng, mixture);
            for (var lof = 0; lof < options.LackOfFitPoints; lof++)
            {
                double[]? farthest = null;
                var farthestDistance = double.NegativeInfinity;
                foreach (var candidate in pool)
                {
                    var nearest = double.PositiveInfinity;
                    foreach (var run in runs)
                    {
                        // Distance is taken in coded units across all factors, so categorical
                        // codes count alongside numeric ones.
                        var d = SquaredDistance(candidate, run);
                        if (d < nearest)
                        {
                            nearest = d;
                        }
                    }

                    if (nearest > farthestDistance)
                    {
                        farthestDistance = nearest;
                        farthest = candidate;
                    }
                }

                // Reached only when the pool is empty, which happens when MomentSamples/4 is below
                // 256 and still the pool is empty, that is, never through the Math.Max floor. A
                // coded-centre point is used.
                if (farthest is null)
                {
                    farthest = new double[n];
                    mixture?.WriteBlend(farthest, mixture.Centroid);
                }

                runs.Add((double[])farthest.Clone());
                kinds.Add(RunKind.LackOfFit);
            }
        }

        // Add replicates [13]: copy the run whose duplicate leaves the lowest average prediction
        // variance; when that cannot be evaluated, the first run is copied.
        for (var r = 0; r < options.ReplicatePoints; r++)
        {
            // Each replicate is chosen against the runs present at that moment, including centre,
            // lack-of-fit and earlier replicate runs, so repeated picks can build on each other.
            var existing = runs.ToArray();
            var cheapest = 0;
            var cheapestScore = double.PositiveInfinity;
            for (var i = 0; i < existing.Length; i++)
            {
                var probe = new double[existing.Length + 1][];
                Array.Copy(existing, probe, existing.Length);
                probe[existing.Length] = existing[i];
                // Average prediction variance needs the moment matrix, which exists only under I.
                // For other criteria avgPred is NaN, nothing passes the finite check and run 0 is
                // copied every time.
                var (_, _, avgPred, _) = Metrics(probe, encoder, momentMatrix, null);
                if (double.IsFinite(avgPred) && avgPred < cheapestScore)
                {
                    cheapestScore = avgPred;
                    cheapest = i;
                }
            }

            runs.Add((double[])runs[cheapest].Clone());
            kinds.Add(RunKind.Replicate);
        }

        return new SearchOutcome(runs, kinds, fixedCount, encoder, momentMatrix, warnings, gPoints);
    }

    /// <summary>
    /// Metrics are recomputed over every run, extra runs included, so the reported efficiencies
    /// describe the final design rather than the optimised core alone.
    /// </summary>
    private static OptimalDesignResult Summarize(SearchOutcome outcome, DesignMatrix design,
                                                  OptimalityCriterion criterion, OptimalDesignOptions options)
    {
        var encoder = outcome.Encoder;
        var p = encoder.ParameterCount;
        var runCount = outcome.Runs.Count;
        var runs = outcome.Runs.ToArray();
        var (logDet, trace, avgPred, gEff) = Metrics(runs, encoder, outcome.MomentMatrix, outcome.GPoints);

        // D-efficiency = 100 * (det(X'X))^(1/p) / N [4]; A-efficiency = 100 * p / (n * trace) [1].
        var dEff = double.IsNegativeInfinity(logDet) ? 0.0 : 100.0 * Math.Exp(logDet / p) / runCount;
        // For example, with p = 4, n = 8 and trace 0.5, this gives 100 * 4 / (8 * 0.5) = 100%.
        var aEff = trace > 0.0 && double.IsFinite(trace) ? 100.0 * p / (runCount * trace) : 0.0;
        // G-efficiency = 100 * p / (n * max_x F x'(X'X)^-1 x) (design §7.6) [1, 8]; NaN when the
        // maximum prediction variance could not be evaluated.
        var gEfficiency = gEff > 0.0 && double.IsFinite(gEff) ? 100.0 * p / (runCount * gEff) : double.NaN;

        var criterionValue = criterion switch
        {
            OptimalityCriterion.D => logDet,
            OptimalityCriterion.A => trace,
            OptimalityCriterion.I => avgPred,
            OptimalityCriterion.G => gEff,
            _ => double.NaN,
        };

        // Runs beyond the distinct settings are replicates; distinct settings beyond the parameter
        // count leave degrees of freedom for a lack-of-fit test [12].
        var distinctSettings = CountDistinctSettings(runs);
        // For example, 12 runs over 9 distinct settings give 3 replicate degrees of freedom, and
        // with p = 6 there are 3 left for lack of fit.
        var replicateRuns = Math.Max(0, runCount - distinctSettings);
        var lackOfFitRuns = Math.Max(0, distinctSettings - p);

        return new OptimalDesignResult(design, criterion, criterionValue, dEff, aEff,
            options.RandomStarts, outcome.Warnings, options.CenterPoints, options.ReplicatePoints,
            replicateRuns, lackOfFitRuns, gEfficiency);
    }

    private static double[,] ToMatrix(List<double[]> runs, int k)
    {
        var matrix = new double[runs.Count, k];
        for (var i = 0; i < runs.Count; i++)
        {
            for (var j = 0; j < k; j++)
            {
                matrix[i, j] = runs[i][j];
            }
        }
        return matrix;
    }

    /// <summary>
    /// Fixed rows (already built, kept constant) are prepended to a free design so every search
    /// below treats them uniformly: the exchange only moves the last runs, and the criterion is
    /// evaluated on the whole design, fixed rows included (design.md §7).
    /// </summary>
    private static double[][] WithFixedPrefix(double[][]? fixedRows, double[][] free)
    {
        if (fixedRows is null || fixedRows.Length == 0)
        {
            return free;
        }

        var all = new double[fixedRows.Length + free.Length][];
        for (var i = 0; i < fixedRows.Length; i++)
        {
            all[i] = (double[])fixedRows[i].Clone();
        }

        Array.Copy(free, 0, all, fixedRows.Length, free.Length);
        return all;
    }

    /// <summary>
    /// Reference coordinate exchange: the design is changed in place and every trial rescored in
    /// full. Rows below firstFree are never touched.
    /// </summary>
    private void Improve(double[][] design, IReadOnlyList<Factor> factors,
                          double[][] candidateLevels, ConstraintSet constraints,
                          ModelMatrixEncoder encoder, OptimalityCriterion criterion,
                          double[,]? momentMatrix, int maxPasses, int firstFree = 0,
                          IReadOnlyList<double[]>? gPoints = null)
    {
        var score = Score(design, encoder, criterion, momentMatrix, gPoints);
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var improvedThisPass = false;
            for (var i = firstFree; i < design.Length; i++)
            {
                for (var j = 0; j < factors.Count; j++)
                {
                    var original = design[i][j];
                    var bestValue = original;
                    var bestLocalScore = score;
                    foreach (var candidate in candidateLevels[j])
                    {
                        if (candidate == original)
                        {
                            continue;
                        }

                        design[i][j] = candidate;
                        // The infeasible value stays written in the row only until the next
                        // candidate or the write of bestValue below, so the row is always restored
                        // before moving on.
                        if (!constraints.IsFeasible(design[i], factors))
                        {
                            continue;
                        }

                        var trial = Score(design, encoder, criterion, momentMatrix, gPoints);
                        // Eps stops float noise from counting as improvement, which would
                        // otherwise keep passes running until maxPasses.
                        if (trial > bestLocalScore + Eps)
                        {
                            bestLocalScore = trial;
                            bestValue = candidate;
                        }
                    }

                    design[i][j] = bestValue;
                    if (bestValue != original)
                    {
                        score = bestLocalScore;
                        improvedThisPass = true;
                    }
                }
            }

            if (!improvedThisPass)
            {
                break;
            }
        }
    }

    /// <summary>
    /// The coordinate exchange with incremental scoring (design.md §7.4, §14.1): each coordinate
    /// is tried at every candidate value by a rank-one swap on the evaluator, and the best
    /// improving value is committed. The incremental scoring changes the cost, never the result.
    /// When the evaluator has no valid state, trials fall back to full re-evaluation.
    /// </summary>
    private void ImproveFast(double[][] design, IReadOnlyList<Factor> factors,
                              double[][] candidateLevels, ConstraintSet constraints,
                              ModelMatrixEncoder encoder, OptimalityCriterion criterion,
                              double[,]? momentMatrix, int maxPasses, CancellationToken ct,
                              int firstFree = 0)
    {
        // The evaluator keeps state for the current design. It must be committed or reset after
        // every change to design, or later swap scores go stale.
        var evaluator = new ExchangeEvaluator(encoder, criterion, momentMatrix);
        var valid = evaluator.TryReset(design);
        var score = valid ? evaluator.Score : Score(design, encoder, criterion, momentMatrix, null);
        var n = factors.Count;
        var buffer = new double[n];

        for (var pass = 0; pass < maxPasses; pass++)
        {
            ct.ThrowIfCancellationRequested();
            var improvedThisPass = false;
            for (var row = firstFree; row < design.Length; row++)
            {
                for (var j = 0; j < n; j++)
                {
                    var original = design[row][j];
                    var bestValue = original;
                    var bestLocalScore = score;
                    foreach (var candidate in candidateLevels[j])
                    {
                        if (candidate == original)
                        {
                            continue;
                        }

                        if (valid)
                        {
                            // The trial row is built in a buffer; the design changes only on commit.
                            Array.Copy(design[row], buffer, n);
                            buffer[j] = candidate;
                            if (constraints.IsFeasible(buffer, factors)
                                && evaluator.TryScoreSwap(row, encoder.Expand(buffer), out var trial)
                                && trial > bestLocalScore + Eps)
                            {
                                bestLocalScore = trial;
                                bestValue = candidate;
                            }
                        }
                        else
                        {
                            design[row][j] = candidate;
                            if (constraints.IsFeasible(design[row], factors))
                            {
                                var trial = Score(design, encoder, criterion, momentMatrix, null);
                                if (trial > bestLocalScore + Eps)
                                {
                                    bestLocalScore = trial;
                                    bestValue = candidate;
                                }
                            }

                            design[row][j] = original;
                        }
                    }

                    if (bestValue != original)
                    {
                        design[row][j] = bestValue;
                        if (valid)
                        {
                            evaluator.Commit(row, encoder.Expand(design[row]));
                            valid = evaluator.IsValid;
                            // A commit can leave the evaluator invalid, for example when X'X
                            // becomes near-singular; the score is then rebuilt in full and later
                            // trials take the slow branch.
                            score = valid ? evaluator.Score : Score(design, encoder, criterion, momentMatrix, null);
                        }
                        else
                        {
                            // The evaluator had no valid state: rebuild it from the changed
                            // design, keeping the fully evaluated score otherwise.
                            valid = evaluator.TryReset(design);
                            // If the reset fails, bestLocalScore already equals the full score of
                            // the changed design, so it is kept rather than recomputed.
                            score = valid ? evaluator.Score : bestLocalScore;
                        }

                        improvedThisPass = true;
                    }
                }
            }

            if (!improvedThisPass)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Fedorov exchange with incremental scoring (design.md §7.4): every candidate point is
    /// scored as a replacement for every free run, and the best improving one is swapped in.
    /// </summary>
    private static void FedorovImproveFast(double[][] design, IReadOnlyList<double[]> candidateSet,
                                            ModelMatrixEncoder encoder, OptimalityCriterion criterion,
                                            double[,]? momentMatrix, int maxPasses,
                                            CancellationToken ct, int firstFree = 0)
    {
        var evaluator = new ExchangeEvaluator(encoder, criterion, momentMatrix);
        var valid = evaluator.TryReset(design);
        var score = valid ? evaluator.Score : Score(design, encoder, criterion, momentMatrix, null);
        // Candidates are expanded once up front; the expansion depends only on the point, not on
        // the design.
        var expanded = new double[candidateSet.Count][];
        for (var c = 0; c < candidateSet.Count; c++)
        {
            expanded[c] = encoder.Expand(candidateSet[c]);
        }

        for (var pass = 0; pass < maxPasses; pass++)
        {
            ct.ThrowIfCancellationRequested();
            var improvedThisPass = false;
            for (var i = firstFree; i < design.Length; i++)
            {
                var best = score;
                var bestIndex = -1;
                if (valid)
                {
                    for (var c = 0; c < expanded.Length; c++)
                    {
                        if (evaluator.TryScoreSwap(i, expanded[c], out var trial) && trial > best + Eps)
                        {
                            best = trial;
                            bestIndex = c;
                        }
                    }
                }
                else
                {
                    var original = design[i];
                    for (var c = 0; c < candidateSet.Count; c++)
                    {
                        // The candidate array is placed in the design by reference only for
                        // scoring. It is restored below, and a commit stores a clone, so candidate
                        // points are never mutated through the design.
                        design[i] = candidateSet[c];
                        var trial = Score(design, encoder, criterion, momentMatrix, null);
                        if (trial > best + Eps)
                        {
                            best = trial;
                            bestIndex = c;
                        }
                    }

                    design[i] = original;
                }

                if (bestIndex >= 0)
                {
                    // A clone, so a later coordinate change cannot alter the shared candidate set.
                    design[i] = (double[])candidateSet[bestIndex].Clone();
                    if (valid)
                    {
                        evaluator.Commit(i, expanded[bestIndex]);
                        valid = evaluator.IsValid;
                        score = valid ? evaluator.Score : Score(design, encoder, criterion, momentMatrix, null);
                    }
                    else
                    {
                        // Rebuild the evaluator from the changed design (same guard as ImproveFast).
                        valid = evaluator.TryReset(design);
                        score = valid ? evaluator.Score : best;
                    }

                    improvedThisPass = true;
                }
            }

            if (!improvedThisPass)
            {
                break;
            }
        }
    }

    private static void FedorovImprove(double[][] design, IReadOnlyList<double[]> candidateSet,
                                        ModelMatrixEncoder encoder, OptimalityCriterion criterion,
                                        double[,]? momentMatrix, int maxPasses, int firstFree = 0,
                                        IReadOnlyList<double[]>? gPoints = null)
    {
        var score = Score(design, encoder, criterion, momentMatrix, gPoints);
        for (var pass = 0; pass < maxPasses; pass++)
        {
            var improvedThisPass = false;
            for (var i = firstFree; i < design.Length; i++)
            {
                var original = design[i];
                double[]? bestCandidate = null;
                var bestLocalScore = score;
                foreach (var candidate in candidateSet)
                {
                    design[i] = candidate;
                    var trial = Score(design, encoder, criterion, momentMatrix, gPoints);
                    if (trial > bestLocalScore + Eps)
                    {
                        bestLocalScore = trial;
                        bestCandidate = candidate;
                    }
                }

                if (bestCandidate is not null)
                {
                    design[i] = (double[])bestCandidate.Clone();
                    score = bestLocalScore;
                    improvedThisPass = true;
                }
                else
                {
                    design[i] = original;
                }
            }

            if (!improvedThisPass)
            {
                break;
            }
        }
    }

    private static IReadOnlyList<double[]> BuildCandidateSet(IReadOnlyList<Factor> factors,
                                                              double[][] candidateLevels,
                                                              ConstraintSet constraints, int cap, Random rng,
                                                              MixtureDesignSpace? mixture = null)
    {
        var n = factors.Count;

        // The enumerated axes are the non-mixture factors; the mixture components are set together
        // from each of the fixed blends [1, 8].
        var enumerated = new List<int>(n);
        for (var j = 0; j < n; j++)
        {
            if (mixture is null || factors[j].Type != FactorType.Mixture)
            {
                enumerated.Add(j);
            }
        }

        var blendCount = mixture?.Blends.Count ?? 1;
        // long guards the product from overflow. The loop stops once size passes cap, so even a
        // huge grid multiplies only a few factors.
        long size = blendCount;
        foreach (var j in enumerated)
        {
            size *= candidateLevels[j].Length;
            if (size > cap)
            {
                break;
            }
        }

        var set = new List<double[]>();
        if (size <= cap)
        {
            var blends = mixture?.Blends;
            var blendTotal = blends?.Count ?? 1;
            for (var b = 0; b < blendTotal; b++)
            {
                // Odometer enumeration: digits[0] counts fastest and a carry moves to the next
                // axis. The loop ends when the carry runs off the last axis. With no enumerated
                // axes, each blend yields exactly one point.
                var digits = new int[enumerated.Count];
                double[] point;
                int d2;
                do
                {
                    point = new double[n];
                    for (var d = 0; d < enumerated.Count; d++)
                    {
                        point[enumerated[d]] = candidateLevels[enumerated[d]][digits[d]];
                    }

                    if (blends is not null)
                    {
                        mixture!.WriteBlend(point, blends[b]);
                    }

                    if (constraints.IsFeasible(point, factors))
                    {
                        set.Add(point);
                    }

                    d2 = 0;
                    while (d2 < enumerated.Count)
                    {
                        ref var digit = ref digits[d2];
                        if (++digit < candidateLevels[enumerated[d2]].Length)
                        {
                            break;
                        }

                        digits[d2] = 0;
                        d2++;
                    }
                }
                while (d2 != enumerated.Count);
            }
        }
        else
        {
            // Cap exceeded: a random sample of `cap` feasible points.
            for (var k = 0; k < cap; k++)
            {
                set.Add(RandomFeasiblePoint(factors, candidateLevels, constraints, rng, mixture));
            }
        }

        return set;
    }

    private static double Score(double[][] design, ModelMatrixEncoder encoder,
                                OptimalityCriterion criterion, double[,]? momentMatrix,
                                IReadOnlyList<double[]>? gPoints = null)
    {
        // Each call builds X'X and a Cholesky factorisation from scratch, so the cost grows with
        // runs times p squared for each trial.
        var (logDet, trace, avgPred, gEff) = Metrics(design, encoder, momentMatrix, gPoints);
        return criterion switch
        {
            OptimalityCriterion.D => logDet,
            OptimalityCriterion.A => double.IsFinite(trace) ? -trace : double.NegativeInfinity,
            OptimalityCriterion.I => double.IsFinite(avgPred) ? -avgPred : double.NegativeInfinity,
            OptimalityCriterion.G => double.IsFinite(gEff) ? -gEff : double.NegativeInfinity,
            _ => double.NegativeInfinity,
        };
    }

    private static (double LogDet, double Trace, double AvgPred, double GEff) Metrics(
        double[][] design, ModelMatrixEncoder encoder, double[,]? momentMatrix,
        IReadOnlyList<double[]>? gPoints = null)
    {
        var runCount = design.Length;
        var p = encoder.ParameterCount;

        var x = Matrix<double>.Build.Dense(runCount, p);
        for (var i = 0; i < runCount; i++)
        {
            var row = encoder.Expand(design[i]);
            for (var j = 0; j < p; j++)
            {
                x[i, j] = row[j];
            }
        }

        var xtx = x.TransposeThisAndMultiply(x);
        try
        {
            // Cholesky needs X'X positive definite. A singular design throws here and is caught
            // below, scoring as the worst possible design.
            MathNet.Numerics.LinearAlgebra.Factorization.Cholesky<double> chol = xtx.Cholesky();

            // log det(X'X), read from the Cholesky factor [4].
            var logDet = chol.DeterminantLn;
            if (double.IsNaN(logDet) || double.IsInfinity(logDet))
            {
                return (double.NegativeInfinity, double.NaN, double.NaN, double.NaN);
            }

            var inverse = chol.Solve(Matrix<double>.Build.DenseIdentity(p));
            var trace = 0.0;
            for (var j = 0; j < p; j++)
            {
                trace += inverse[j, j];
            }

            // I: average scaled prediction variance F x'(X'X)^-1 x [1, 8].
            var avgPred = double.NaN;
            if (momentMatrix is not null)
            {
                avgPred = 0.0;
                for (var a = 0; a < p; a++)
                {
                    for (var b = 0; b < p; b++)
                    {
                        // This sums inverse[a,b] * M[b,a], which is trace((X'X)^-1 M).
                        avgPred += inverse[a, b] * momentMatrix[b, a];
                    }
                }
            }

            // G: the maximum scaled prediction variance over the candidate points (design §7.6);
            // G-optimality minimises it [1, 8].
            var gEff = double.NaN;
            if (gPoints is not null)
            {
                // Starting from 0 is fine because x'(X'X)^-1 x is nonnegative for a
                // positive-definite inverse. An empty gPoints then reports 0, not NaN.
                gEff = 0d;
                foreach (var candidate in gPoints)
                {
                    var f = encoder.Expand(candidate);
                    var v = 0d;
                    for (var a = 0; a < p; a++)
                    {
                        var mx = 0d;
                        for (var b = 0; b < p; b++)
                        {
                            mx += inverse[a, b] * f[b];
                        }
                        v += f[a] * mx;
                    }

                    if (v > gEff)
                    {
                        gEff = v;
                    }
                }
            }

            return (logDet, trace, avgPred, gEff);
        }
        catch (Exception)
        {
            return (double.NegativeInfinity, double.NaN, double.NaN, double.NaN);
        }
    }

    private static int CountDistinctSettings(double[][] design)
    {
        var seen = new HashSet<string>(design.Length);
        var sb = new System.Text.StringBuilder();
        foreach (var row in design)
        {
            sb.Clear();
            foreach (var v in row)
            {
                // Values are rounded to 6 decimals before being keyed, so settings that differ
                // only by float noise count as one.
                sb.Append(Math.Round(v, 6).ToString("R", CultureInfo.InvariantCulture)).Append('|');
            }

            seen.Add(sb.ToString());
        }

        return seen.Count;
    }

    private static double[][] RandomDesign(IReadOnlyList<Factor> factors, double[][] candidateLevels,
                                           ConstraintSet constraints, int nRuns, Random rng,
                                           MixtureDesignSpace? mixture = null)
    {
        var design = new double[nRuns][];
        for (var i = 0; i < nRuns; i++)
        {
            design[i] = RandomFeasiblePoint(factors, candidateLevels, constraints, rng, mixture);
        }

        return design;
    }

    /// <summary>
    /// A random feasible setting: non-mixture factors draw independently from their candidate
    /// sets and a mixture writes one of its fixed blends (or a random blend when
    /// <paramref name="uniformBlend"/> is set), retried until the point is feasible or the
    /// attempts run out.
    /// </summary>
    private static double[] RandomFeasiblePoint(IReadOnlyList<Factor> factors, double[][] candidateLevels,
                                                 ConstraintSet constraints, Random rng,
                                                 MixtureDesignSpace? mixture = null,
                                                 bool uniformBlend = false)
    {
        var point = new double[factors.Count];
        // After 200 failed tries the last infeasible point is returned, so callers cannot rely on
        // feasibility when the constraints are tight.
        const int Attempts = 200;
        for (var a = 0; a < Attempts; a++)
        {
            for (var j = 0; j < factors.Count; j++)
            {
                if (mixture is not null && factors[j].Type == FactorType.Mixture)
                {
                    continue;
                }

                var levels = candidateLevels[j];
                // Each draw from rng shifts every later random value, which is why the order of
                // the calls in Search matters for reproducibility.
                point[j] = levels[rng.Next(levels.Length)];
            }

            mixture?.WriteBlend(point, uniformBlend
                ? mixture.RandomBlend(rng)
                : mixture.Blends[rng.Next(mixture.Blends.Count)]);

            if (constraints.IsFeasible(point, factors))
            {
                return point;
            }
        }

        return point;
    }

    private static IReadOnlyList<double[]> SampleFeasible(IReadOnlyList<Factor> factors,
                                                           double[][] candidateLevels,
                                                           ConstraintSet constraints, int samples, Random rng,
                                                           MixtureDesignSpace? mixture = null)
    {
        var sample = new List<double[]>(samples);
        for (var s = 0; s < samples; s++)
        {
            // Random blends rather than the finite set of design blends, so the sample covers the
            // mixture region.
            sample.Add(RandomFeasiblePoint(factors, candidateLevels, constraints, rng, mixture,
                uniformBlend: true));
        }

        return sample;
    }

    private static double SquaredDistance(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        var sum = 0.0;
        // Only the shared length is compared; rows in this class all have the factor count.
        var n = Math.Min(a.Count, b.Count);
        for (var i = 0; i < n; i++)
        {
            var d = a[i] - b[i];
            sum += d * d;
        }

        return sum;
    }

    private static double[][] Clone(double[][] design)
    {
        var copy = new double[design.Length][];
        for (var i = 0; i < design.Length; i++)
        {
            copy[i] = (double[])design[i].Clone();
        }

        return copy;
    }

    /// <summary>
    /// Everything the search produced for one result — bundled so Build and Augment can summarise it.
    /// </summary>
    private sealed record SearchOutcome(
        List<double[]> Runs,
        List<RunKind> Kinds,
        int FixedCount,
        ModelMatrixEncoder Encoder,
        double[,]? MomentMatrix,
        List<string> Warnings,
        IReadOnlyList<double[]>? GPoints = null);
}
