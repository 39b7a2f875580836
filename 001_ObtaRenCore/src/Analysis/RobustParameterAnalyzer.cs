using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Computes the control-factor response tables (main effects of the inner array on the S/N
/// ratio and on the mean) and turns them into a recommended operating condition.
/// </summary>
/// <remarks>
/// For each inner run the responses observed over the noise runs are collapsed into a single
/// S/N value (see <see cref="SignalToNoise"/>) and a mean. A control factor's main effect at
/// a level is then the average of that statistic over the inner runs taken at that level,
/// and the recommended level of each factor is the one with the highest mean S/N. Because
/// S/N is computed per row, <em>interactions</em> between control factors are not estimable
/// from the test array — they have to be confirmed with a separate run at the recommended
/// condition.
/// </remarks>
public static class RobustParameterAnalyzer
{
    private const double LevelTol = 1e-9;

    /// <summary>
    /// Runs the analysis. <paramref name="responses"/> holds one list per inner row, in run
    /// order: <c>responses[row]</c> contains the noise-replicate observations of that design
    /// point.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// Thrown when the number of response lists doesn't match the inner design size, or when
    /// the response list of any inner row is null.
    /// </exception>
    public static RobustParameterAnalysis Analyze(
        DesignMatrix inner,
        IReadOnlyList<IReadOnlyList<double>> responses,
        RobustParameterAnalysisOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(responses);
        options ??= new RobustParameterAnalysisOptions();

        // Rows are matched to responses by index, so the counts must agree exactly.
        if (responses.Count != inner.RunCount)
            throw new ArgumentException(
                $"Expected one response list per inner row ({inner.RunCount}), got {responses.Count}.",
                nameof(responses));

        var summaries = new InnerRowSummary[inner.RunCount];
        for (var row = 0; row < inner.RunCount; row++)
        {
            // Null lists are rejected here. An empty list is not caught, and obs.Average() throws
            // on it.
            var obs = responses[row] ?? throw new ArgumentException(
                $"Responses of inner row {row} are null.", nameof(responses));
            var sn = SignalToNoise.Compute(obs, options.Objective);
            var mean = obs.Average();
            // Sample standard deviation (n - 1). A single replicate reports 0 instead of dividing
            // by zero.
            var sd = obs.Count > 1 ? Math.Sqrt(obs.Sum(v => (v - mean) * (v - mean)) / (obs.Count - 1)) : 0.0;
            summaries[row] = new InnerRowSummary(row, sn, mean, sd, obs.Count);
        }

        var tables = BuildResponseTables(inner, summaries);
        var recommendation = Recommend(summaries, tables, options);

        return new RobustParameterAnalysis(summaries, tables, recommendation, options.Objective);
    }

    /// <summary>
    /// Main-effect tables: group inner rows by their coded level of each factor and
    /// average the per-row S/N and mean within each group.
    /// </summary>
    private static IReadOnlyList<FactorResponse> BuildResponseTables(
        DesignMatrix inner, IReadOnlyList<InnerRowSummary> summaries)
    {
        var results = new List<(Factor Factor, List<LevelEffect> Levels, double SnSpan, double MeanSpan)>();
        for (var f = 0; f < inner.FactorCount; f++)
        {
            var byLevel = new SortedDictionary<double, List<int>>();
            for (var row = 0; row < inner.RunCount; row++)
            {
                var coded = inner.Coded[row, f];
                // Match against existing levels within a small tolerance so values computed
                // via different paths still group together.
                var key = byLevel.Keys.FirstOrDefault(k => Math.Abs(k - coded) < LevelTol, coded);
                if (!byLevel.TryGetValue(key, out var rows)) byLevel[key] = rows = [];
                rows.Add(row);
            }

            var levels = byLevel.Select(kv => new LevelEffect(
                    CodedLevel: kv.Key,
                    NaturalLevel: inner.Factors[f].ToNatural(kv.Key),
                    MeanSn: kv.Value.Average(r => summaries[r].SnRatio),
                    MeanResponse: kv.Value.Average(r => summaries[r].Mean),
                    RowCount: kv.Value.Count))
                .ToList();

            // A factor with one distinct level has spans of 0, so it can never lead the ranking
            // and passes the S/N cutoff only if the cutoff is at least zero.
            var snSpan = levels.Max(l => l.MeanSn) - levels.Min(l => l.MeanSn);
            var meanSpan = levels.Max(l => l.MeanResponse) - levels.Min(l => l.MeanResponse);
            results.Add((inner.Factors[f], levels, snSpan, meanSpan));
        }

        // Ranges and ranks are computed across factors.
        var snSpans = results.Select(p => p.SnSpan).ToArray();
        var meanSpans = results.Select(p => p.MeanSpan).ToArray();
        var snRanks = Rank(snSpans);
        var meanRanks = Rank(meanSpans);

        return results.Select((p, f) => new FactorResponse(
                Factor: p.Factor,
                Levels: p.Levels,
                SnSpan: p.SnSpan,
                SnRank: snRanks[f],
                MeanSpan: p.MeanSpan,
                MeanRank: meanRanks[f]))
            .ToList();
    }

    /// <summary>Rank by descending value, 1 = largest (ties keep design order).</summary>
    private static int[] Rank(double[] values)
    {
        var order = Enumerable.Range(0, values.Length)
            .OrderByDescending(i => values[i])
            .ToArray();
        var ranks = new int[values.Length];
        // ranks is indexed by factor and order by rank position. OrderByDescending is stable, so
        // equal spans rank in design order.
        for (var i = 0; i < order.Length; i++) ranks[order[i]] = i + 1;
        return ranks;
    }

    private static RobustRecommendation Recommend(
        IReadOnlyList<InnerRowSummary> summaries,
        IReadOnlyList<FactorResponse> tables,
        RobustParameterAnalysisOptions options)
    {
        var notes = new List<string>();
        var grandSn = summaries.Average(s => s.SnRatio);
        var grandMean = summaries.Average(s => s.Mean);

        // 1) Step-1 pick: highest mean S/N in each factor.
        var chosen = tables.Select(t => t.Levels.OrderByDescending(l => l.MeanSn).First()).ToArray();

        // 2) Adjustment factor: a factor whose S/N is essentially flat across its levels while
        //    its mean shifts the most.
        var adjustmentIndex = -1;
        var bestMeanSpan = 0.0;
        // The cutoff is relative to the factor with the largest S/N span. With fraction 0.2 and a
        // largest span of 6 dB, only factors spanning at most 1.2 dB qualify. If every span is
        // zero, the cutoff is zero and any factor still qualifies through the <= comparison.
        var snCutoff = options.AdjustmentSnFraction * tables.Max(t => t.SnSpan);
        for (var f = 0; f < tables.Count; f++)
        {
            // The strict > against a start of 0 means a factor with no mean spread is never
            // chosen. Ties keep the first factor in design order.
            if (tables[f].SnSpan <= snCutoff && tables[f].MeanSpan > bestMeanSpan)
            {
                adjustmentIndex = f;
                bestMeanSpan = tables[f].MeanSpan;
            }
        }

        // 3) Mean target: tune the adjustment factor (interpolating on a numeric factor).
        if (options.MeanTarget is { } target)
        {
            if (adjustmentIndex < 0)
            {
                notes.Add(
                    "No adjustment factor found: every control factor with a sizeable mean effect " +
                    "also drives S/N, so the mean cannot be moved onto the target without losing " +
                    "robustness.");
            }
            else
            {
                // Only the adjustment factor's pick is replaced; the other factors keep their
                // highest-S/N levels.
                chosen[adjustmentIndex] = TuneToTarget(tables, chosen, adjustmentIndex, target, grandMean, notes);
            }
        }
        else if (adjustmentIndex >= 0)
        {
            notes.Add(
                $"'{tables[adjustmentIndex].Factor.Name}' is a candidate adjustment factor (large mean " +
                "effect, small S/N effect); set a mean target to retune it.");
        }

        // Additive main-effects prediction: each chosen level adds its deviation from the grand
        // average. Example: grandSn 20 with chosen levels at 22 and 19 predicts 20 + 2 - 1 = 21.
        var predictedSn = grandSn + tables.Select((t, f) => chosen[f].MeanSn - grandSn).Sum();
        var predictedMean = grandMean + tables.Select((t, f) => chosen[f].MeanResponse - grandMean).Sum();

        var factorRecommendations = tables
            .Select((t, f) => new FactorRecommendation(
                t.Factor,
                chosen[f].CodedLevel,
                t.Factor.ToNatural(chosen[f].CodedLevel),
                f == adjustmentIndex))
            .ToList();

        return new RobustRecommendation(
            factorRecommendations,
            adjustmentIndex >= 0 ? tables[adjustmentIndex].Factor : null,
            predictedSn,
            predictedMean,
            notes);
    }

    /// <summary>
    /// Sets the adjustment factor so that the predicted mean lies as close as possible to
    /// <paramref name="target"/>: a numeric factor is interpolated between its levels, an
    /// out-of-range target takes the extreme level, and otherwise the level whose mean lies
    /// closest is used.
    /// </summary>
    private static LevelEffect TuneToTarget(
        IReadOnlyList<FactorResponse> tables,
        LevelEffect[] chosen,
        int adjustmentIndex,
        double target,
        double grandMean,
        List<string> notes)
    {
        var t = tables[adjustmentIndex];

        // Predicted mean with this factor at each trial level, holding the others at `chosen`.
        var baseMean = grandMean;
        for (var f = 0; f < tables.Count; f++)
        {
            if (f == adjustmentIndex) continue;
            baseMean += chosen[f].MeanResponse - grandMean;
        }
        // Solve for the mean this factor must contribute: baseMean already adds every other
        // factor's effect to grandMean, so the level mean needed is target - baseMean + grandMean.
        // Example: grandMean 10, others add +1.5, target 12 gives required 10.5.
        var required = target - baseMean + grandMean;

        var levels = t.Levels;
        if (t.Factor.Type == FactorType.Continuous && levels.Count >= 2)
        {
            // Sort by mean response and find the segment around `required`; interpolate the
            // coded level (an estimate, to be confirmed by a run).
            var byMean = levels.OrderBy(l => l.MeanResponse).ToList();
            // Targets at or beyond the lowest or highest level mean are clamped here, which
            // guarantees the segment loop below finds a bracket. A target exactly equal to an end
            // mean also takes this branch.
            if (required <= byMean[0].MeanResponse || required >= byMean[^1].MeanResponse)
            {
                var extreme = required <= byMean[0].MeanResponse ? byMean[0] : byMean[^1];
                notes.Add(
                    $"Target lies outside the range reachable with '{t.Factor.Name}'; it was set to its " +
                    "extreme level.");
                return extreme;
            }

            for (var i = 0; i + 1 < byMean.Count; i++)
            {
                var a = byMean[i];
                var b = byMean[i + 1];
                if (required < a.MeanResponse || required > b.MeanResponse) continue;

                // The division is nonzero here, because the clamp branch catches any case where
                // all level means are equal. Two equal adjacent means inside the range would fail
                // the bracket test for every value except that mean. Example: means 8 and 12 with
                // required 9 give frac 0.25, so coded levels -1 and 1 give -0.5.
                var frac = (required - a.MeanResponse) / (b.MeanResponse - a.MeanResponse);
                var coded = a.CodedLevel + frac * (b.CodedLevel - a.CodedLevel);
                // S/N is interpolated linearly along with the coded level, so the predicted S/N
                // stays consistent with the interpolated setting.
                var meanSn = a.MeanSn + frac * (b.MeanSn - a.MeanSn);
                notes.Add(
                    $"'{t.Factor.Name}' interpolated to coded {coded:F3} to bring the predicted " +
                    "mean onto the target (verify with a confirmation run).");
                // The interpolated level has no inner rows behind it, so InnerRowCount is 0. Its
                // MeanResponse is set to required, so the predicted mean lands exactly on the
                // target.
                return new LevelEffect(
                    coded,
                    t.Factor.ToNatural(coded),
                    meanSn,
                    required,
                    RowCount: 0);
            }
        }

        // Fallback: nearest level by mean.
        var nearest = levels.OrderBy(l => Math.Abs(l.MeanResponse - required)).First();
        notes.Add(
            $"'{t.Factor.Name}' set to the level whose mean lies closest to the target.");
        return nearest;
    }
}
