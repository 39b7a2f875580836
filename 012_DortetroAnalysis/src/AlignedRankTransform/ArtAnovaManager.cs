using Dortetro.Analysis.Enums;
using Dortetro.Analysis.TwoWayAnova;
using Dortetro.Preferences;

namespace Dortetro.Analysis.AlignedRankTransform;

/// <summary>
/// Orchestrates the Aligned Rank Transform ANOVA per Wobbrock, Findlater,
/// Gergle, and Higgins (2011). For each factor term of interest we
/// build an "aligned" vector where all OTHER fitted effects (main A,
/// main B, AB for the 2-way case) are subtracted out, rank that
/// vector with mid-rank ties, and re-run the manager's standard
/// factorial ANOVA on the ranks. The ranked-aligned effect F is the
/// ART F-test; mid-ranking preserves the asymptotic F distribution.
///
/// Compared to <see cref="TwoWayAnovaManager"/>, ART is robust against
/// non-normally distributed residuals — a situation common in
/// behavioural data and ordinal Likert-style response variables.
/// Textbook reference: Wobbrock et al. (2011) <i>The aligned rank
/// transform for nonparametric factorial analyses</i>.
/// </summary>
public sealed class ArtAnovaManager
{
    /// <summary>
    /// Only two-factor designs are handled; an invalid input returns a result with a warning and no
    /// effects rather than throwing.
    /// </summary>
    public TwoWayAnovaResult PerformArtAnova(
        ArtAnovaParameter parameter,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var result = new TwoWayAnovaResult
        {
            AnalysisType = AllAnalysisTypes.AlignedRankTransformAnova,
            FactorNames = parameter.FactorColumnNames?.ToList() ?? [],
        };

        // Two factors and a non-empty response are required; an empty response would also make
        // Average throw below.
        if (parameter.NumericVector is null
            || parameter.FactorData is null
            || parameter.FactorData.Count != 2
            || parameter.NumericVector.Length == 0)
        {
            result.ValidationWarnings.Add(Loc.T("Analysis.AlignedRankTransform.ArtAnovaManager.Nur2FaktorDesigns"));
            return result;
        }

        var y = parameter.NumericVector;
        var A = parameter.FactorData[0];
        var B = parameter.FactorData[1];
        var n = y.Length;
        // Every factor must label each observation, since rows are matched by index.
        if (A.Length != n || B.Length != n)
        {
            result.ValidationWarnings.Add(Loc.T("Analysis.AlignedRankTransform.ArtAnovaManager.FaktorLaengenPassenNicht"));
            return result;
        }

        // Means come from the raw response; all three alignments share them so each removes the
        // same fitted effects.
        var grand = y.Average();
        var meanA = MeanByLevel(y, A);
        var meanB = MeanByLevel(y, B);
        var meanAB = MeanByCell(y, A, B);

        // FactorColumnNames must hold two names here; only FactorData was checked above.
        var nameA = parameter.FactorColumnNames![0];
        var nameB = parameter.FactorColumnNames![1];

        var yForA = AlignFor(y, A, B, meanA, meanB, meanAB, grand, target: "A");
        var yForB = AlignFor(y, A, B, meanA, meanB, meanAB, grand, target: "B");
        var yForAB = AlignFor(y, A, B, meanA, meanB, meanAB, grand, target: "AB");

        // Each alignment is ranked separately, so the three rank vectors differ.
        var ranksA = MidRanks(yForA);
        var ranksB = MidRanks(yForB);
        var ranksAB = MidRanks(yForAB);

        var inner = new TwoWayAnovaManager();

        // Three full two-way ANOVAs run, one per target effect; only the target's row is kept from
        // each.
        var resA = RunInner(inner, ranksA, A, B, parameter, nameA, nameB, cancellationToken);
        var resB = RunInner(inner, ranksB, A, B, parameter, nameA, nameB, cancellationToken);
        var resAB = RunInner(inner, ranksAB, A, B, parameter, nameA, nameB, cancellationToken);

        // The ART F for the main A effect lives in resA.Effects (the
        // target effect is the only one that wasn't subtracted out by
        // alignment); similarly for B and AB. F / p come straight
        // from the matching row.
        var mainAName = nameA;
        var mainBName = nameB;
        var interName = nameA + " × " + nameB;

        var effectA = resA.Effects?.FirstOrDefault(e => SameEffect(e.Name, mainAName));
        var effectB = resB.Effects?.FirstOrDefault(e => SameEffect(e.Name, mainBName));
        // Falls back to any two-factor effect in case the inner run names the interaction
        // differently.
        var effectAB = resAB.Effects?.FirstOrDefault(e =>
            SameEffect(e.Name, interName) || e.FactorIndices?.Length == 2);

        if (effectA is not null) result.Effects.Add(WithName(effectA, mainAName));
        if (effectB is not null) result.Effects.Add(WithName(effectB, mainBName));
        if (effectAB is not null) result.Effects.Add(WithName(effectAB, interName));

        // Global quantities are taken from the interaction run.
        result.SST = resAB.SST;
        result.DfT = resAB.DfT;
        result.SSE = resAB.SSE;
        result.DfE = resAB.DfE;
        result.MSE = resAB.MSE;
        result.GrandMean = resAB.GrandMean;

        return result;
    }

    /// <summary>
    /// Mean of y per level; a level seen once gets that single value.
    /// </summary>
    private static Dictionary<string, double> MeanByLevel(double[] y, string[] level)
    {
        var sum = new Dictionary<string, double>();
        var cnt = new Dictionary<string, int>();
        for (var i = 0; i < y.Length; i++)
        {
            if (!sum.ContainsKey(level[i])) { sum[level[i]] = 0; cnt[level[i]] = 0; }
            sum[level[i]] += y[i];
            cnt[level[i]]++;
        }
        var result = new Dictionary<string, double>();
        foreach (var k in sum.Keys)
        {
            result[k] = sum[k] / cnt[k];
        }
        return result;
    }

    /// <summary>
    /// Mean of y for each observed (A, B) cell; empty cells get no key.
    /// </summary>
    private static Dictionary<(string A, string B), double> MeanByCell(
        double[] y, string[] a, string[] b)
    {
        var sum = new Dictionary<(string A, string B), double>();
        var cnt = new Dictionary<(string A, string B), int>();
        for (var i = 0; i < y.Length; i++)
        {
            var key = (a[i], b[i]);
            if (!sum.ContainsKey(key)) { sum[key] = 0; cnt[key] = 0; }
            sum[key] += y[i];
            cnt[key]++;
        }
        var result = new Dictionary<(string A, string B), double>();
        foreach (var k in sum.Keys)
        {
            result[k] = sum[k] / cnt[k];
        }
        return result;
    }

    /// <summary>
    /// Builds the Aligned-Rank-Transform response column for ONE target
    /// effect:
    /// <code>
    ///   Y^A  = Y − X^(AB) + X^A
    ///   Y^B  = Y − X^(AB) + X^B
    ///   Y^AB = Y − X^A   − X^B + X^grand
    /// </code>
    /// where X^A, X^B, X^(AB) are the per-level / per-cell mean
    /// estimators consistent with the standard factorial ANOVA model.
    /// </summary>
    private static double[] AlignFor(
        double[] y, string[] a, string[] b,
        Dictionary<string, double> meanA,
        Dictionary<string, double> meanB,
        Dictionary<(string A, string B), double> meanAB,
        double grand, string target)
    {
        var n = y.Length;
        var aligned = new double[n];
        for (var i = 0; i < n; i++)
        {
            // Every key exists, because the means were built from these same rows.
            var xA = meanA[a[i]];
            var xB = meanB[b[i]];
            var xAB = meanAB[(a[i], b[i])];
            // Example: y=10, cell mean 8, A-level mean 7 gives Y^A = 10 − 8 + 7 = 9.
            aligned[i] = target switch
            {
                "A" => y[i] - xAB + xA,
                "B" => y[i] - xAB + xB,
                "AB" => y[i] - xA - xB + grand,
                _ => y[i],
            };
        }
        return aligned;
    }

    /// <summary>
    /// Mid-rank vector — tied responses get the average of the
    /// ranks they'd otherwise occupy.
    /// </summary>
    private static double[] MidRanks(double[] x)
    {
        var n = x.Length;
        // OrderBy is stable, so equal values keep their input order; the tie loop gives them one
        // shared rank anyway.
        var order = Enumerable.Range(0, n).OrderBy(i => x[i]).ToArray();
        var ranks = new double[n];
        var k = 0;
        while (k < n)
        {
            var start = k;
            // Exact equality: values differing only by rounding noise are ranked apart.
            while (k + 1 < n && x[order[k + 1]] == x[order[start]])
            {
                k++;
            }
            // rank = mean of (start + 1) ... (k + 1) in 1-indexed terms;
            // i.e. (start + k + 2) / 2 for 0-indexed start, k.
            var mid = (start + k + 2) / 2.0;
            for (var j = start; j <= k; j++)
            {
                ranks[order[j]] = mid;
            }
            k++;
        }
        return ranks;
    }

    private static TwoWayAnovaResult RunInner(
        TwoWayAnovaManager inner,
        double[] ranks,
        string[] fA,
        string[] fB,
        TwoWayAnovaParameter src,
        string nameA,
        string nameB,
        CancellationToken cancellationToken)
    {
        // Normality and equal variances are assumed for the ranked data.
        var innerParam = new TwoWayAnovaParameter(4)
        {
            NumericColumnName = src.NumericColumnName + " (ranks)",
            NumericVector = ranks,
            FactorColumnNames = [nameA, nameB],
            FactorData = [fA, fB],
            Alpha = src.Alpha,
            AssumeNormalDistribution = true,
            AssumeEqualVariances = true,
        };
        return inner.PerformTwoWayAnova(innerParam, cancellationToken);
    }

    /// <summary>
    /// Case- and whitespace-insensitive; a null or empty name never matches.
    /// </summary>
    private static bool SameEffect(string? lhs, string rhs)
        => !string.IsNullOrEmpty(lhs)
        && string.Equals(lhs!.Trim(), rhs.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Clones an <see cref="AnovaEffect"/> with the ART-substituted
    /// display name — F / MS / PValue / PartialEtaSquared all come
    /// from the inner ANOVA on RANKED data.
    /// </summary>
    private static AnovaEffect WithName(AnovaEffect e, string overrideName)
        => new()
        {
            FactorIndices = e.FactorIndices,
            Name = overrideName,
            SS = e.SS,
            Df = e.Df,
            MS = e.MS,
            F = e.F,
            PValue = e.PValue,
            PartialEtaSquared = e.PartialEtaSquared,
            PartialOmegaSquared = e.PartialOmegaSquared,
            GeneralizedEtaSquared = e.GeneralizedEtaSquared,
            EtaPCILower = e.EtaPCILower,
            EtaPCIUpper = e.EtaPCIUpper,
            OmegaPCILower = e.OmegaPCILower,
            OmegaPCIUpper = e.OmegaPCIUpper,
            GenEtaCILower = e.GenEtaCILower,
            GenEtaCIUpper = e.GenEtaCIUpper,
        };
}
