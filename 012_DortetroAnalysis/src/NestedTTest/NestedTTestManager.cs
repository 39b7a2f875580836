/*
 * Compares one numeric outcome between exactly two groups when observations are nested in
 * clusters, and returns every statistic in a single NestedTTestResult. Perform validates and
 * clamps the parameters, cuts the columns to a common length, picks the two group labels, builds
 * per-cluster summaries and a nested ANOVA table. It then computes the mean difference, SE, t, df
 * and p either from a REML fit or from a Welch test on cluster means. Many optional diagnostics
 * follow, each behind its own parameter flag. Perform writes clamped values back into the
 * parameter object; the only shared state is the static logger.
 */
using System.Runtime.CompilerServices;
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.NestedTTest;

public class NestedTTestManager
{
    /// <summary>
    /// Shared by all instances; used only to log, at debug level, exceptions that optional
    /// computations swallow.
    /// </summary>
    private static readonly ILogger<NestedTTestManager> _logger = LogHost.For<NestedTTestManager>();

    /// <summary>Reordert present Categorieen zodat het prefix overeenkomt met
    /// de user-gekozen category-ordering. Categorieen die niet
    /// in order staan komen achteraan in oorspronkelijke volgorde.</summary>
    private static List<string> ReorderByCategoryOrder(List<string> present, IReadOnlyList<string> order)
    {
        // Lookup of the labels actually present, so entries in order that never occur are skipped.
        // Example: present [B, A, C], order [A, X, B] gives [A, B, C].
        var seen = new HashSet<string>(present, StringComparer.Ordinal);
        // Tracks labels already emitted, so a label repeated in order or in present is added once.
        var placed = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(present.Count);
        // First pass: labels in the user's order, limited to those present.
        foreach (var c in order)
            if (seen.Contains(c) && placed.Add(c)) result.Add(c);
        // Second pass: the remaining present labels, appended in their original order.
        foreach (var c in present)
            if (placed.Add(c)) result.Add(c);
        return result;
    }

    /// <summary>
    /// Throws AnalysisValidationException for missing Y, Group or Cluster columns, a group count
    /// other than two, fewer than two clusters in a group, or a non-positive equivalence bound with
    /// TOST on. Other bad options only add warnings. The caller's WinsorFraction and BootstrapCount
    /// are overwritten with clamped values.
    /// </summary>
    public NestedTTestResult Perform(NestedTTestParameter parameter)
    {
        var result = new NestedTTestResult();

        // --- Validate ---
        if (parameter.DataColumns == null || parameter.DataColumns.Count < 1)
            throw new AnalysisValidationException("Nested t-Test requires at least one numerical column (Y).");
        if (parameter.GroupColumn == null || parameter.GroupColumn.Count == 0)
            throw new AnalysisValidationException("Nested t-Test requires a Group column.");
        if (parameter.ClusterColumn == null || parameter.ClusterColumn.Count == 0)
            throw new AnalysisValidationException("Nested t-Test requires a Cluster/Subject column (assign to X zone).");

        // Warns only when the fraction is out of range, but the clamp below always runs. Example:
        // 0.3 adds a warning and becomes 0.25.
        if (parameter.WinsorFraction < 0.05 || parameter.WinsorFraction > 0.25)
            result.ValidationWarnings.Add($"WinsorFraction ({parameter.WinsorFraction}) clamped to [0.05, 0.25].");
        parameter.WinsorFraction = Math.Max(0.05, Math.Min(0.25, parameter.WinsorFraction));

        // The bound is later multiplied by the pooled cluster SD, so zero or a negative bound
        // would give an empty equivalence region.
        if (parameter.PerformEquivalenceTest && parameter.EquivalenceBound <= 0)
            throw new AnalysisValidationException("Equivalence bound must be > 0 when TOST is enabled.");

        // Opt-in options whose prerequisite is switched off only produce a warning.
        if (parameter.ShowCaterpillarPlotData && !parameter.UseREML)
            result.ValidationWarnings.Add("Caterpillar Plot Data requires REML — will not be computed.");
        if (parameter.ShowModelComparison && !parameter.UseREML)
            result.ValidationWarnings.Add("Model Comparison requires REML — will not be computed.");
        if (parameter.ShowStandardizedResiduals && !parameter.UseREML)
            result.ValidationWarnings.Add("Studentized Residuals require REML — will not be computed.");
        if (parameter.ComputeICCCI && !parameter.UseREML)
            result.ValidationWarnings.Add("ICC Bootstrap CI requires REML — will not be computed.");
        if (parameter.UseProfileLikelihoodCI && !parameter.UseREML)
            result.ValidationWarnings.Add("Profile Likelihood CI requires REML — will not be computed.");
        if (parameter.ShowRequiredClusters && !parameter.ShowPower)
            result.ValidationWarnings.Add("Required Clusters requires Post-hoc Power — will not be computed.");

        // A warning appears only when bootstrap is on and the count is under 1000. The clamp
        // always runs, so 200000 becomes 100000 without any warning.
        if (parameter.BootstrapCI && parameter.BootstrapCount < 1000)
            result.ValidationWarnings.Add($"BootstrapCount ({parameter.BootstrapCount}) clamped to [1000, 100000].");
        parameter.BootstrapCount = Math.Max(1000, Math.Min(100000, parameter.BootstrapCount));

        // --- Extract data ---
        double[] y = parameter.DataColumns[0].ToArray();
        // Only the first data column is used as Y; any further columns are ignored.
        string[] groups = parameter.GroupColumn.ToArray();
        string[] clusters = parameter.ClusterColumn.ToArray();
        // The shortest of the three columns sets n, and rows past n in the longer columns are
        // ignored.
        int n = Math.Min(Math.Min(y.Length, groups.Length), clusters.Length);

        // --- Identify the two groups ---
        var groupNames = groups.Take(n).Where(g => !string.IsNullOrEmpty(g)).Distinct().ToList();
        // groupNames holds the distinct non-empty labels among the first n rows, in order of first
        // appearance; a non-empty GroupOrder reorders them before the count check.
        if (parameter.GroupOrder is { Count: > 0 })
            groupNames = ReorderByCategoryOrder(groupNames, parameter.GroupOrder);
        // One label, or three or more, fails here. Empty group labels were already dropped, so
        // those rows do not count as a group.
        if (groupNames.Count != 2)
            throw new AnalysisValidationException($"Nested t-Test requires exactly 2 groups, found {groupNames.Count}.");

        // The first label becomes group 1. Every signed result (mean difference, t, d, Glass
        // delta, CI) is group 1 minus group 2, so reordering the groups flips those signs.
        string g1Name = groupNames[0];
        string g2Name = groupNames[1];
        result.Group1Name = g1Name;
        result.Group2Name = g2Name;
        result.VariableName = parameter.DataColumnNames?.Count > 0 ? parameter.DataColumnNames[0] : "Y";

        // --- Build cluster structure ---
        var (groupClusters, clusterInfos, nValid) =
            NestedAnalysisUtils.BuildClusterStructure(y, groups, clusters, n, groupNames);

        // Cluster summaries for each group from BuildClusterStructure, each with N, Mean and
        // SSWithin. nValid is the count of observations actually used and serves as the total N
        // below.
        var clusters1 = groupClusters[g1Name];
        var clusters2 = groupClusters[g2Name];

        int k1 = clusters1.Count;
        int k2 = clusters2.Count;
        int nTotal1 = clusters1.Sum(c => c.N);
        int nTotal2 = clusters2.Sum(c => c.N);

        // Two clusters per group are needed because the cluster SDs and the Welch/Satterthwaite df
        // divide by k - 1.
        if (k1 < 2 || k2 < 2)
            throw new AnalysisValidationException($"Each group needs at least 2 clusters. Group '{g1Name}': {k1}, Group '{g2Name}': {k2}.");

        // With two groups the group df is fixed at 1, and the cluster-level error df is kTotal -
        // 2. Example: k1 = 3, k2 = 4 gives dfError = 5.
        int kTotal = k1 + k2;
        int nTotalAll = nValid;
        int dfBetween = 2 - 1;
        int dfError = kTotal - 2;

        var allClusters = clusters1.Concat(clusters2).ToList();
        // Pooled within-cluster sum of squares over both groups; this is the residual SS of the
        // nested ANOVA.
        double ssError = allClusters.Sum(c => c.SSWithin);

        var meansG1 = clusters1.Select(c => c.Mean).ToList();
        var meansG2 = clusters2.Select(c => c.Mean).ToList();
        // N-weighted means equal the plain means of all observations in each group. Example: sizes
        // 2 and 4 with means 10 and 16 give (20 + 64) / 6 = 14.
        double mean1 = clusters1.Sum(c => c.N * c.Mean) / nTotal1;
        double mean2 = clusters2.Sum(c => c.N * c.Mean) / nTotal2;
        double grandMeanAll = allClusters.Sum(c => c.N * c.Mean) / nTotalAll;

        // Group SS: each group's N times the squared distance of its mean from the grand mean.
        double ssBetween = nTotal1 * Math.Pow(mean1 - grandMeanAll, 2)
                         + nTotal2 * Math.Pow(mean2 - grandMeanAll, 2);

        // Cluster-within-group SS: each cluster's N times its squared deviation from its own
        // group's weighted mean, not from the grand mean.
        double ssClusters = 0;
        foreach (var cs in clusters1)
            ssClusters += cs.N * Math.Pow(cs.Mean - mean1, 2);
        foreach (var cs in clusters2)
            ssClusters += cs.N * Math.Pow(cs.Mean - mean2, 2);

        // Degrees of freedom for groups, clusters-in-groups and residual. Example: 7 clusters and
        // 70 observations give 1, 5 and 63.
        int dfG = dfBetween;
        int dfK = kTotal - 2;
        int dfE = nTotalAll - kTotal;

        // A zero df gives a mean square of 0 instead of a division by zero.
        double msBetween = dfG > 0 ? ssBetween / dfG : 0;
        double msClusters = dfK > 0 ? ssClusters / dfK : 0;
        double msError = dfE > 0 ? ssError / dfE : 0;

        // The group effect is tested against MSClusters, so the clusters, not the single
        // observations, act as the error term. A zero MSClusters gives F = 0 and therefore p = 1.
        double fGroups = msClusters > 0 ? msBetween / msClusters : 0;
        double pGroups = (dfG > 0 && dfK > 0) ? (1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(dfG, dfK, fGroups)) : 1.0;

        // Tests whether clusters differ within groups, against the residual mean square.
        double fClusters = msError > 0 ? msClusters / msError : 0;
        double pClusters = (dfK > 0 && dfE > 0) ? (1.0 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(dfK, dfE, fClusters)) : 1.0;

        result.SSGroups = ssBetween;
        result.SSClusters = ssClusters;
        result.SSWithin = ssError;
        // The total is the sum of the three parts and is not computed separately from the raw
        // data.
        result.SSTotal = ssBetween + ssClusters + ssError;
        result.DfGroups = dfG;
        result.DfClusters = dfK;
        result.DfWithin = dfE;
        result.MSGroups = msBetween;
        result.MSClusters = msClusters;
        result.MSWithin = msError;
        result.FGroups = fGroups;
        result.PValueFGroups = pGroups;
        result.FClusters = fClusters;
        result.PValueFClusters = pClusters;

        // --- Mean difference, SE and df (REML vs Welch on cluster means) ---
        int dfC = kTotal - 2;
        // Only the REML branch sets this value; after the Welch branch DfSatterthwaite is reported
        // as NaN. dfC, the containment df kTotal - 2, is also the fallback for df.
        double dfSatterthwaite = double.NaN;
        // Both branches below assign each of these values, because the later code uses them
        // whichever method ran.
        double ses, t, df, p, sigmaB2, sigmaE2, meanDiff;
        double grandMean1, grandMean2;

        // REML path: GLS group means and variance components from a mixed-model fit. The else
        // branch uses only the unweighted cluster means.
        if (parameter.UseREML)
        {
            // FitREML returns the variance components, one GLS mean per group, and one Si per
            // group. The variance of each group's GLS mean is taken as sigmaE2 / Si.
            var remlResult = NestedAnalysisUtils.FitREML(groupClusters, groupNames, ssError, nTotalAll);

            sigmaE2 = remlResult.SigmaE2;
            sigmaB2 = remlResult.SigmaB2;
            double glsMean1 = remlResult.GlsMeans[0];
            double glsMean2 = remlResult.GlsMeans[1];

            grandMean1 = glsMean1;
            grandMean2 = glsMean2;
            meanDiff = glsMean1 - glsMean2;

            // Index 0 and 1 follow groupNames, so var1 belongs to g1Name.
            double var1 = sigmaE2 / remlResult.Si[0];
            double var2 = sigmaE2 / remlResult.Si[1];
            ses = Math.Sqrt(var1 + var2);

            // Satterthwaite / Welch
            if (k1 > 1 && k2 > 1 && var1 > 0 && var2 > 0)
            {
                // Satterthwaite df from the two variances, with k - 1 per group. Example: var1 =
                // 0.04, var2 = 0.01, k1 = k2 = 5 gives 0.0025 / (0.0004 + 0.000025) ≈ 5.88. When
                // either variance is 0 the value stays NaN.
                dfSatterthwaite = Math.Pow(var1 + var2, 2) / (Math.Pow(var1, 2) / (k1 - 1) + Math.Pow(var2, 2) / (k2 - 1));
            }

            // Stays NaN unless Kenward-Roger is chosen and a Satterthwaite df exists.
            double dfKR = double.NaN;
            if (parameter.DegreesOfFreedomMethod == DfMethod.KenwardRoger && !double.IsNaN(dfSatterthwaite))
            {
                // KR small-sample adjustment (Kenward & Roger 1997)
                double J = (k1 - 1) + (k2 - 1);
                // dfBetween is fixed at 1, so (dfBetween - 1) is 0 and the factor evaluates to
                // 1.0. dfKR therefore equals dfSatterthwaite.
                double adjustmentFactor = J > 0 ? 1.0 + 2.0 * (dfBetween - 1) / J : 1.0;
                dfKR = dfSatterthwaite / adjustmentFactor;

                result.DfKenwardRoger = dfKR;
            }

            // The df chosen by the user is used when it is available. Otherwise, and for any other
            // method value, df falls back to the containment df dfC.
            df = parameter.DegreesOfFreedomMethod == DfMethod.Satterthwaite && !double.IsNaN(dfSatterthwaite) ? dfSatterthwaite :
                       parameter.DegreesOfFreedomMethod == DfMethod.KenwardRoger && !double.IsNaN(dfKR) ? dfKR :
                       dfC;

            // A zero SE gives t = 0 instead of an infinite or NaN t.
            t = ses > 0 ? meanDiff / ses : 0;
            // The same helper serves two-tailed and one-sided tests; for one-sided tests
            // OneSidedDirection selects the tail.
            p = NestedTTestComputation.ComputePValue(t, df, parameter.TwoTailed, parameter.OneSidedDirection);

            // Only this branch sets T_KR, PValue_KR and DfKenwardRoger. The factor here must match
            // the one used for dfKR above, or t and df would go out of step.
            if (parameter.DegreesOfFreedomMethod == DfMethod.KenwardRoger && !double.IsNaN(dfKR))
            {
                double J = (k1 - 1) + (k2 - 1);
                double adjustmentFactor = J > 0 ? 1.0 + 2.0 * (dfBetween - 1) / J : 1.0;

                result.T_KR = t / Math.Sqrt(adjustmentFactor);
                result.PValue_KR = NestedTTestComputation.ComputePValue(result.T_KR, dfKR, parameter.TwoTailed, parameter.OneSidedDirection);
            }

            // The nesting chi-square and its p come from the REML fit; the Welch branch reports
            // them as NaN.
            result.UsedREML = true;
            result.MethodLabel = "REML Mixed Model";
            result.NestingChiSquared = remlResult.NestingChi2;
            result.NestingPValue = remlResult.NestingPValue;
        }
        else
        {
            // Every cluster counts once whatever its size. These unweighted means can differ from
            // the N-weighted mean1/mean2 used in the ANOVA table.
            double mean1_cl = meansG1.Average();
            double mean2_cl = meansG2.Average();
            double sd1 = NestedAnalysisUtils.StdDev(meansG1.ToArray());
            double sd2 = NestedAnalysisUtils.StdDev(meansG2.ToArray());

            // Welch standard error of the difference between the two averages of cluster means.
            double ses_cl = Math.Sqrt(sd1 * sd1 / k1 + sd2 * sd2 / k2);
            ses = ses_cl;

            meanDiff = mean1_cl - mean2_cl;
            grandMean1 = mean1_cl;
            grandMean2 = mean2_cl;

            t = ses > 0 ? meanDiff / ses : 0;

            double s1sq = sd1 * sd1;
            double s2sq = sd2 * sd2;
            // Welch–Satterthwaite df with k - 1 per group. If both cluster SDs are 0 the result is
            // 0/0 = NaN, and each later df > 0 check fails.
            df = Math.Pow(s1sq / k1 + s2sq / k2, 2) / (Math.Pow(s1sq / k1, 2) / (k1 - 1) + Math.Pow(s2sq / k2, 2) / (k2 - 1));
            p = NestedTTestComputation.ComputePValue(t, df, parameter.TwoTailed, parameter.OneSidedDirection);

            // The effective cluster size of an unbalanced nested design. Example: two groups of
            // three clusters of 10 give (60 - 10 - 10) / 4 = 10, the common cluster size.
            double sumSq1 = clusters1.Sum(c => Math.Pow(c.N, 2));
            double sumSq2 = clusters2.Sum(c => Math.Pow(c.N, 2));
            double effectiveN = (nTotalAll - sumSq1 / nTotal1 - sumSq2 / nTotal2) / dfError;

            sigmaE2 = msError;
            // Method-of-moments between-cluster variance, set to 0 when MSClusters is below
            // MSWithin.
            sigmaB2 = Math.Max(0, (msClusters - msError) / effectiveN);

            result.UsedREML = false;
            result.MethodLabel = "Welch t-test on cluster means";
            result.NestingChiSquared = double.NaN;
            result.NestingPValue = double.NaN;
        }

        // alpha comes from ConfidenceLevel as a percentage (95 gives 0.05). The tests below use
        // parameter.Alpha instead.
        double alpha = 1 - parameter.ConfidenceLevel / 100.0;
        double tCrit;
        // When df is not positive (or NaN) the normal quantiles 1.96 and 1.645 are used. One-sided
        // tests take the full alpha in one tail.
        if (parameter.TwoTailed)
            tCrit = df > 0 ? MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, df, 1.0 - alpha / 2.0) : 1.96;
        else
            tCrit = df > 0 ? MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, df, 1.0 - alpha) : 1.645;

        // SDs of the unweighted cluster means, the same in both branches; they feed the pooled SD,
        // Cohen's d and Glass delta.
        double sdClusters1 = NestedAnalysisUtils.StdDev(meansG1.ToArray());
        double sdClusters2 = NestedAnalysisUtils.StdDev(meansG2.ToArray());

        // Pooled variance of cluster means with k1 + k2 - 2 df, so Cohen's d here is on the
        // cluster-mean scale, not the raw-observation scale.
        double sSquared = ((k1 - 1) * sdClusters1 * sdClusters1 + (k2 - 1) * sdClusters2 * sdClusters2) / (k1 + k2 - 2);
        double sPooled = Math.Sqrt(sSquared);
        double dCohen = sPooled > 0 ? meanDiff / sPooled : 0;

        // Small-sample correction with df = k1 + k2 - 2. Example: 10 clusters in total give 1 - 3
        // / 31 ≈ 0.903.
        double bias = 1.0 - (3.0 / (4.0 * (k1 + k2 - 2) - 1.0));
        double dHedges = dCohen * bias;

        // Scales the difference by the total SD built from the two variance components; it is
        // computed in both branches, not only under REML.
        double denomRemlD = Math.Sqrt(sigmaB2 + sigmaE2);
        double dReml = denomRemlD > 0 ? meanDiff / denomRemlD : 0;

        double ciDLower = double.NaN, ciDUpper = double.NaN;
        if (parameter.ComputeEffectSizeCI)
        {
            // Large-sample SE of d. The interval uses the normal quantile at alpha / 2 and stays
            // two-sided even when TwoTailed is false.
            double dSe = Math.Sqrt((k1 + k2) / ((double)k1 * k2) + dCohen * dCohen / (2.0 * (k1 + k2)));
            double dZ = Normal.InvCDF(0, 1, 1.0 - alpha / 2.0);
            ciDLower = dCohen - dZ * dSe;
            ciDUpper = dCohen + dZ * dSe;
        }

        double r2Marginal = 0, r2Conditional = 0;
        // The group means are the GLS means or the unweighted cluster means, depending on the
        // branch, while the weights are observation fractions. Example: equal fractions and means
        // 10 and 14 give a between-group variance of 4.
        if (parameter.ShowR2)
        {
            double groupFraction1 = (double)nTotal1 / nTotalAll;
            double groupFraction2 = (double)nTotal2 / nTotalAll;

            double weightedGrandMean = groupFraction1 * grandMean1 + groupFraction2 * grandMean2;

            double varBetweenGroup = groupFraction1 * Math.Pow(grandMean1 - weightedGrandMean, 2)
                                   + groupFraction2 * Math.Pow(grandMean2 - weightedGrandMean, 2);

            double totalMarginalVar = varBetweenGroup + sigmaB2 + sigmaE2;
            // All three parts zero leaves both R² values at 0.
            if (totalMarginalVar > 0)
            {
                r2Marginal = varBetweenGroup / totalMarginalVar;
                r2Conditional = (varBetweenGroup + sigmaB2) / totalMarginalVar;
            }
        }

        // ICC back-calculated from Welch / GLS sigma estimates:
        //   Welch (no REML): sigmaE2 = MSWithin, sigmaB2 = (MSClusters - MSWithin) / Neff
        //   REML path:        sigmaE2/sigmaB2 ge-converteerd uit RemlResult (branch bovenaan)
        // Beide paths vullen sigmaB2 + sigmaE2 → ICC = sigmaB2 / (sigmaB2 + sigmaE2)
        double iccValue = sigmaB2 + sigmaE2 > 0 ? sigmaB2 / (sigmaB2 + sigmaE2) : 0.0;

        double brownForsytheF = double.NaN, brownForsytheP = double.NaN;
        // Both variance-equality tests use the cluster means, so each cluster counts as one value.
        if (parameter.PerformBrownForsytheTest)
        {
            (brownForsytheF, brownForsytheP) = NestedAnalysisUtils.BrownForsytheTestOnClusterMeans(groupClusters, groupNames);
        }

        double leveneF = double.NaN, leveneP = double.NaN;
        if (parameter.PerformLeveneTest)
        {
            (leveneF, leveneP) = NestedAnalysisUtils.LeveneTestOnClusterMeans(groupClusters, groupNames);
        }

        double permutationP = double.NaN;
        int permCount = 0;
        // PermutationCount is clamped here into a local value only, with no warning and no
        // write-back. A fixed seed of 42 is passed.
        if (parameter.PerformPermutationTest)
        {
            permCount = Math.Max(1000, Math.Min(100000, parameter.PermutationCount));
            permutationP = NestedTTestComputation.ComputePermutationPValue(meansG1, meansG2, meanDiff, permCount, 42);
        }

        double bootCILower = double.NaN, bootCIUpper = double.NaN;
        double bcaLower = double.NaN, bcaUpper = double.NaN;
        if (parameter.BootstrapCI)
        {
            // BootstrapCount was already clamped during validation, so this bound changes nothing
            // further. Any failure leaves the bootstrap bounds at NaN.
            int bootReps = Math.Max(1000, Math.Min(100000, parameter.BootstrapCount));
            try
            {
                var bootResult = NestedTTestComputation.ComputeBootstrapCI(meansG1, meansG2, meanDiff, bootReps, parameter.ConfidenceLevel, parameter.UseBCaBootstrap, 42);
                bootCILower = bootResult.Lower;
                bootCIUpper = bootResult.Upper;
                // The BCa bounds are read only when BCa was requested; otherwise they stay NaN.
                if (parameter.UseBCaBootstrap)
                {
                    bcaLower = bootResult.BCaLower;
                    bcaUpper = bootResult.BCaUpper;
                }
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute bootstrap CI"); }
        }

        double postHocPower = double.NaN;
        // Power uses the cluster-level d and parameter.Alpha. A NaN or non-positive df leaves it
        // NaN.
        if (parameter.ShowPower && df > 0)
        {
            postHocPower = NestedTTestComputation.ComputePostHocPower(dCohen, k1, k2, df, parameter.Alpha, parameter.TwoTailed);
        }

        // Within-cluster residuals for the skewness/kurtosis diagnostics
        // and for Shapiro-Wilk on the residuals.
        double residSkewness = double.NaN;
        double residKurtosis = double.NaN;
        double residShapiroW = double.NaN;
        double residShapiroP = double.NaN;
        double[] residuals = Array.Empty<double>();
        // Residuals are built from the raw rows once and shared by the diagnostics and the
        // normality test. When neither is enabled they stay empty.
        if (parameter.ShowResidualDiagnostics || parameter.PerformResidualNormalityTest)
        {
            residuals = NestedTTestComputation.BuildWithinClusterResiduals(
                y, groups, clusters, n);
        }

        // Skewness and kurtosis need at least 4 residuals; the Shapiro-Wilk test below runs only
        // for 3 to 5000.
        if (parameter.ShowResidualDiagnostics && residuals.Length >= 4)
        {
            (residSkewness, residKurtosis) = NestedTTestComputation.ComputeSkewnessKurtosis(residuals);
        }
        // Out-of-range sizes and failures both leave W and p as NaN.
        if (parameter.PerformResidualNormalityTest && residuals.Length >= 3 && residuals.Length <= 5000)
        {
            try
            {
                var swResid = Dortetro.Analysis.NormalDistributionTests.ShapiroWilkComputation.Compute(residuals);
                residShapiroW = swResid.W;
                residShapiroP = swResid.PValue;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to compute Shapiro-Wilk on residuals");
                residShapiroW = double.NaN;
                residShapiroP = double.NaN;
            }
        }

        // Normality per Group: Shapiro-Wilk on cluster means per group.
        // Cluster-level assumption: cluster means should be normally
        // distributed within each group.
        var shapiroWilkPerGroup = new List<(string Group, double W, double PValue)>();
        // Each of the two groups always gets exactly one entry. It is NaN when the group has fewer
        // than 3 or more than 5000 clusters, or when the test throws.
        if (parameter.PerformNormalityTestPerGroup)
        {
            foreach (var gName in groupNames)
            {
                var groupClusterMeans = groupClusters[gName].Select(c => c.Mean).ToArray();
                if (groupClusterMeans.Length >= 3 && groupClusterMeans.Length <= 5000)
                {
                    try
                    {
                        var swOut = Dortetro.Analysis.NormalDistributionTests.ShapiroWilkComputation.Compute(groupClusterMeans);
                        shapiroWilkPerGroup.Add((gName, swOut.W, swOut.PValue));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute Shapiro-Wilk for group {Group}", gName);
                        shapiroWilkPerGroup.Add((gName, double.NaN, double.NaN));
                    }
                }
                else
                {
                    shapiroWilkPerGroup.Add((gName, double.NaN, double.NaN));
                }
            }
        }

        // Mann-Whitney U (Wilcoxon rank-sum) on the cluster means.
        double mwU = double.NaN, mwP = double.NaN;
        // The cluster means are passed, so the rank test compares clusters, not single
        // observations.
        if (parameter.PerformWilcoxonTest)
        {
            (mwU, mwP) = NestedTTestComputation.ComputeMannWhitneyU(meansG1.ToArray(), meansG2.ToArray());
        }

        double glassDelta1 = double.NaN, glassDelta2 = double.NaN;
        // Each delta uses one group's cluster SD as the scale; it stays NaN when that SD is zero.
        if (parameter.ComputeGlassDelta)
        {
            if (sdClusters1 > 0) glassDelta1 = meanDiff / sdClusters1;
            if (sdClusters2 > 0) glassDelta2 = meanDiff / sdClusters2;
        }

        double tostLower = double.NaN;
        double tostUpper = double.NaN;
        double toptLower = double.NaN;
        double toptUpper = double.NaN;
        double equivBound = double.NaN;
        bool isEquivalent = false;
        // EquivalenceBound is in units of d and is turned into raw units through the pooled SD.
        // Example: bound 0.5 with sPooled 4 gives equivBound 2.
        if (parameter.PerformEquivalenceTest && sPooled > 0 && ses > 0 && df > 0)
        {
            equivBound = parameter.EquivalenceBound * sPooled;
            (tostLower, tostUpper, toptLower, toptUpper, isEquivalent) = NestedTTestComputation.ComputeTOST(meanDiff, ses, df, parameter.EquivalenceBound, sPooled, parameter.Alpha);
        }

        double bf10 = double.NaN;
        // Uses t and the cluster counts; √2 / 2 ≈ 0.707 is passed as the last argument.
        if (parameter.ComputeBayesFactor && df > 0)
        {
            bf10 = NestedTTestComputation.ComputeBF10(t, k1, k2, Math.Sqrt(2.0) / 2.0);
        }

        double iccCILower = double.NaN, iccCIUpper = double.NaN;
        if (parameter.ComputeICCCI)
        {
            // The ICC interval has its own clamped replicate count and a fixed seed of 123.
            int iccBootReps = Math.Max(1000, Math.Min(100000, parameter.ICCCIBootstrapCount));
            (iccCILower, iccCIUpper) = NestedTTestComputation.ComputeICCBootstrapCI(groupClusters, groupNames, iccBootReps, parameter.ConfidenceLevel, 123);
        }

        int requiredClustersPerGroup = 0;
        // Skipped when d is zero. The average cluster size is N / kTotal; example: 70 observations
        // in 7 clusters gives 10.
        if (parameter.ShowRequiredClusters && Math.Abs(dCohen) > 0)
        {
            double avgClusterSize = (double)nTotalAll / kTotal;
            requiredClustersPerGroup = NestedTTestComputation.ComputeRequiredClusters(dCohen, iccValue, avgClusterSize, parameter.TargetPower, parameter.Alpha, parameter.TwoTailed);
        }

        double etaSquared = double.NaN, omegaSquared = double.NaN;
        // Built from the nested ANOVA sums of squares computed above, not from the REML estimates.
        if (parameter.ShowEtaOmega)
        {
            (etaSquared, omegaSquared) = NestedTTestComputation.ComputeEtaOmega(ssBetween, ssClusters, ssError, dfBetween, msClusters);
        }

        string methodRecommendation = "";
        // The enable flags are passed with the values; a test that did not run leaves its value as
        // NaN or its list empty.
        if (parameter.ShowMethodRecommendation)
        {
            methodRecommendation = NestedTTestComputation.GenerateMethodRecommendation(
                shapiroWilkPerGroup, brownForsytheP, leveneP, iccValue, kTotal,
                residSkewness, residKurtosis, parameter.Alpha,
                parameter.PerformNormalityTestPerGroup, parameter.PerformBrownForsytheTest,
                parameter.PerformLeveneTest, parameter.ShowResidualDiagnostics);
        }

        var loco = new List<(string Deleted, string Group, double MeanDiff, double TStat, double PValue)>();
        // Cook's distance later reads this list, so enabling Cook's without leave-one-cluster-out
        // hands it an empty list.
        if (parameter.ShowLeaveOneClusterOut)
        {
            loco = NestedTTestComputation.ComputeLeaveOneClusterOut(groupClusters, groupNames);
        }

        double hetSigmaE2_1 = double.NaN, hetSigmaE2_2 = double.NaN;
        bool usedHeteroscedastic = false;
        // Needs REML as well; unlike the other REML-only options, no validation warning is added
        // when REML is off.
        if (parameter.UseHeteroscedasticREML && parameter.UseREML)
        {
            (hetSigmaE2_1, hetSigmaE2_2) = NestedTTestComputation.ComputeHeteroscedasticREML(clusters1, clusters2, nTotal1, nTotal2);
            usedHeteroscedastic = true;
        }

        double minDetectableEffect = double.NaN;
        // A NaN or non-positive df leaves the minimum detectable effect as NaN.
        if (parameter.ShowMDE && df > 0)
        {
            minDetectableEffect = NestedTTestComputation.ComputeMDE(k1, k2, df, parameter.TargetPower, parameter.Alpha, parameter.TwoTailed);
        }

        var forestData = new List<(string ClusterID, string Group, double Mean, double CI_Lower, double CI_Upper, int N)>();
        // One forest-plot row per cluster of both groups, taken from allClusters.
        if (parameter.ShowForestPlotData)
        {
            forestData = NestedTTestComputation.ComputeForestPlotData(allClusters, parameter.ConfidenceLevel);
        }

        double clusterCV = double.NaN;
        int minCluster = 0, maxCluster = 0;
        string imbalanceWarning = "";
        if (parameter.ShowClusterImbalance)
        {
            (clusterCV, minCluster, maxCluster, imbalanceWarning) = NestedTTestComputation.AssessClusterImbalance(allClusters);
        }

        double profileCILower = double.NaN, profileCIUpper = double.NaN;
        // Builds on meanDiff, ses, df and tCrit. Any warning text returned is appended to the
        // validation warnings.
        if (parameter.UseProfileLikelihoodCI && parameter.UseREML && ses > 0 && df > 0)
        {
            (profileCILower, profileCIUpper, string profWarnMsg) = NestedTTestComputation.ComputeProfileLikelihoodCI(meanDiff, ses, df, parameter.ConfidenceLevel, tCrit);
            if (!string.IsNullOrEmpty(profWarnMsg))
                result.ValidationWarnings.Add(profWarnMsg);
        }

        double neff1 = double.NaN, neff2 = double.NaN;
        double deff1 = double.NaN, deff2 = double.NaN;
        // The effective N and design effect per group use the ICC computed above.
        if (parameter.ShowEffectiveNPerGroup)
        {
            (neff1, neff2, deff1, deff2) = NestedTTestComputation.ComputeEffectiveN(k1, k2, nTotal1, nTotal2, iccValue);
        }

        double winsorizedT = double.NaN, winsorizedP = double.NaN, winsorizedMeanDiff = double.NaN;
        // Winsorizes the cluster means with the fraction clamped during validation.
        if (parameter.UseWinsorizedMeans)
        {
            (winsorizedT, winsorizedP, winsorizedMeanDiff) = NestedTTestComputation.ComputeWinsorizedTest(meansG1, meansG2, parameter.WinsorFraction);
        }

        double predLower = double.NaN, predUpper = double.NaN;
        // The interval uses both variance components and alpha from ConfidenceLevel.
        if (parameter.ShowPredictionInterval && df > 0)
        {
            (predLower, predUpper) = NestedTTestComputation.ComputePredictionInterval(
                meanDiff, ses, sigmaB2, sigmaE2, df, alpha);
        }

        double robustSE_cr2 = double.NaN, robustT_cr2 = double.NaN, robustP_cr2 = double.NaN;
        // Stays NaN unless both flags are set; the omnibus row for CR2 is added only when the t is
        // a number.
        if (parameter.UseClusterRobustSE && parameter.UseREML)
        {
            (robustSE_cr2, robustT_cr2, robustP_cr2) = NestedTTestComputation.ComputeClusterRobustSE(
                groupClusters, groupNames, clusters1, clusters2, ssError, nTotalAll,
                meanDiff, kTotal, 2);
        }

        double cliffsDelta = double.NaN, cliffsDeltaLow = double.NaN, cliffsDeltaUpp = double.NaN;
        double cles = double.NaN;
        // The cluster means are passed, so the pairs are clusters; alpha sets the interval width.
        if (parameter.ComputeCliffsDelta)
        {
            (cliffsDelta, cliffsDeltaLow, cliffsDeltaUpp) = NestedTTestComputation.ComputeCliffsDelta(
                meansG1.ToArray(), meansG2.ToArray(), alpha);
        }

        // cles is declared with the Cliff's delta variables and filled here.
        double iCES = double.NaN;
        if (parameter.ComputeCLES)
        {
            cles = NestedTTestComputation.ComputeCLES(meansG1.ToArray(), meansG2.ToArray());
        }

        // Scales by the within-cluster SD only. Example: meanDiff 3 and sigmaE2 9 give 1.
        if (parameter.ComputeICES && sigmaE2 > 0)
        {
            iCES = meanDiff / Math.Sqrt(sigmaE2);
        }

        var clusterResidSW = new List<(string Group, double W, double PValue)>();
        // The residuals are cluster means minus a group centre. Under REML that centre is the GLS
        // mean; otherwise it is the plain average of cluster means, so the residuals then sum to
        // zero.
        if (parameter.PerformClusterResidualNormality)
        {
            foreach (string gName in groupNames)
            {
                // Position 0 or 1 in groupNames picks grandMean1 or grandMean2.
                int gIdx = groupNames.IndexOf(gName);
                double groupMean = parameter.UseREML
                    ? (gIdx == 0 ? grandMean1 : grandMean2)
                    : groupClusters[gName].Average(c => c.Mean);
                double[] gResiduals = groupClusters[gName]
                    .Select(c => c.Mean - groupMean).ToArray();

                if (gResiduals.Length >= 3 && gResiduals.Length <= 5000)
                {
                    try
                    {
                        var swOut = Dortetro.Analysis.NormalDistributionTests
                            .ShapiroWilkComputation.Compute(gResiduals);
                        clusterResidSW.Add((gName, swOut.W, swOut.PValue));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Failed to compute Shapiro-Wilk for cluster residuals in group {Group}", gName);
                        clusterResidSW.Add((gName, double.NaN, double.NaN));
                    }
                }
                else
                {
                    clusterResidSW.Add((gName, double.NaN, double.NaN));
                }
            }
        }

        var cooksResult = new List<(string Deleted, string Group, double CooksD, bool IsInfluential)>();
        // Reads the leave-one-cluster-out list, together with the full-data meanDiff and ses.
        if (parameter.ShowCooksDistance && parameter.UseREML)
        {
            cooksResult = NestedTTestComputation.ComputeCooksDistance(
                loco, groupClusters, groupNames, meanDiff, ses, kTotal);
        }

        // When VpcFixed is NaN, the three VPC fields of the result are left untouched.
        if (parameter.ShowVPC)
        {
            var vpcR = NestedTTestComputation.ComputeVPC(grandMean1, grandMean2, nTotal1, nTotal2, nTotalAll, sigmaB2, sigmaE2);
            if (!double.IsNaN(vpcR.VpcFixed))
            {
                result.VPC_Fixed = vpcR.VpcFixed;
                result.VPC_Cluster = vpcR.VpcCluster;
                result.VPC_Residual = vpcR.VpcResidual;
            }
        }

        // Compares a full and a null model; the REML criteria, AIC, BIC and the likelihood-ratio
        // test come back together.
        if (parameter.ShowModelComparison && parameter.UseREML)
        {
            var mcResult = NestedTTestComputation.ComputeModelComparison(
                groupClusters, groupNames, allClusters, ssError, nTotalAll, 2);

            result.FullRemlCriterion = mcResult.FullREML;
            result.FullAIC = mcResult.FullAIC;
            result.FullBIC = mcResult.FullBIC;
            result.NullRemlCriterion = mcResult.NullREML;
            result.NullAIC = mcResult.NullAIC;
            result.NullBIC = mcResult.NullBIC;
            result.ModelCompLRT_Chi2 = mcResult.LRT_Chi2;
            result.ModelCompLRT_P = mcResult.LRT_P;
        }

        // Works per observation from the raw rows and the cluster summaries, using both variance
        // components.
        if (parameter.ShowStandardizedResiduals && parameter.UseREML)
        {
            var studRes = NestedTTestComputation.ComputeStudentizedResiduals(
                y, groups, clusters, n, clusterInfos, sigmaE2, sigmaB2);
            result.StandardizedResiduals.AddRange(studRes);
        }

        // Reproduction code (R + Python scripts).
        if (parameter.ShowReproductionCode)
        {
            (result.RCode, result.PythonCode) = NestedTTestComputation.GenerateReproductionCode(
                result.VariableName, parameter.GroupColumnName, parameter.ClusterColumnName,
                parameter.DegreesOfFreedomMethod,
                parameter.UseProfileLikelihoodCI);
        }

        // Also needs a positive sigmaB2; when it is zero the data is skipped without a warning.
        if (parameter.ShowCaterpillarPlotData && parameter.UseREML && sigmaB2 > 0)
        {
            var catData = NestedTTestComputation.ComputeCaterpillarPlotData(
                groupClusters, groupNames, grandMean1, grandMean2,
                sigmaB2, sigmaE2, dfC, parameter.ConfidenceLevel);
            result.CaterpillarPlotData.AddRange(catData);
        }

        string methodsSection = "";
        if (parameter.ShowMethodsSection)
        {
            // The bootstrap count passed here is the value clamped during validation.
            methodsSection = NestedTTestComputation.GenerateMethodsSection(
                parameter.UseREML, parameter.DegreesOfFreedomMethod,
                parameter.TwoTailed, k1, k2, g1Name, g2Name,
                nTotal1, nTotal2,
                parameter.PerformNormalityTest, parameter.PerformNormalityTestPerGroup,
                parameter.PerformBrownForsytheTest, parameter.PerformLeveneTest,
                parameter.PerformPermutationTest, parameter.PermutationCount,
                parameter.BootstrapCI, parameter.BootstrapCount, parameter.UseBCaBootstrap,
                parameter.Alpha);
        }

        // --- Populate result ---
        result.NClusters1 = k1;
        // Copies the core values into the result; the optional values keep their NaN, zero or
        // empty defaults when their flags were off.
        result.NClusters2 = k2;
        result.NTotal1 = nTotal1;
        result.NTotal2 = nTotal2;
        result.GrandMean1 = grandMean1;
        result.GrandMean2 = grandMean2;
        result.SDClusters1 = sdClusters1;
        result.SDClusters2 = sdClusters2;

        result.MeanDiff = meanDiff;
        result.SEDiff = ses;
        result.T = t;
        result.Df = df;
        // DfContainment is always kTotal - 2, whatever df method was used.
        result.DfContainment = dfC;
        result.DfSatterthwaite = dfSatterthwaite;
        // T_KR / P_KR / DfKenwardRoger worden alleen gevuld in de UseREML-branch.
        // Welch-pad heeft geen KR-equivalent.
        result.PValue = p;
        // Cohen's d and Hedges' g are on the cluster-mean scale; CohensDReml uses the variance
        // components.
        result.CohensD = dCohen;
        result.HedgesG = dHedges;
        result.CohensDReml = dReml;
        result.CohensDCILower = ciDLower;
        result.CohensDCIUpper = ciDUpper;
        result.BootstrapCILower = bootCILower;
        result.BootstrapCIUpper = bootCIUpper;
        // The interval is symmetric around meanDiff using tCrit. Example: meanDiff 3, ses 1, tCrit
        // 2.2 gives [0.8, 5.2].
        result.DiffCILower = meanDiff - tCrit * ses;
        result.DiffCIUpper = meanDiff + tCrit * ses;
        result.Clusters = clusterInfos;
        result.ICC = iccValue;
        // The square roots of the variance components, as SDs.
        result.NestedSD = Math.Sqrt(sigmaB2);
        result.ResidualSD = Math.Sqrt(sigmaE2);
        result.LeveneF = leveneF;
        result.LeveneP = leveneP;
        result.BrownForsytheF = brownForsytheF;
        result.BrownForsytheP = brownForsytheP;
        result.PermutationPValue = permutationP;
        result.PermutationCount = permCount;
        result.ResidualSkewness = residSkewness;
        result.ResidualKurtosis = residKurtosis;
        result.PostHocPower = postHocPower;
        result.MarginalR2 = r2Marginal;
        result.ConditionalR2 = r2Conditional;
        result.ShapiroWilkPerGroup = shapiroWilkPerGroup;
        result.ResidualShapiroWilkW = residShapiroW;
        result.ResidualShapiroWilkP = residShapiroP;
        result.BCaBootstrapCILower = bcaLower;
        result.BCaBootstrapCIUpper = bcaUpper;
        result.WilcoxonU = mwU;
        result.WilcoxonP = mwP;
        result.GlassDelta1 = glassDelta1;
        result.GlassDelta2 = glassDelta2;
        result.TOSTtLower = tostLower;
        result.TOSTtUpper = tostUpper;
        result.TOSTpLower = toptLower;
        result.TOSTpUpper = toptUpper;
        result.EquivalenceBound = equivBound;
        result.IsEquivalent = isEquivalent;
        result.BayesFactor10 = bf10;
        result.ICCCILower = iccCILower;
        result.ICCCIUpper = iccCIUpper;
        result.RequiredClustersPerGroup = requiredClustersPerGroup;
        result.EtaSquared = etaSquared;
        result.OmegaSquared = omegaSquared;
        result.MethodRecommendation = methodRecommendation;
        result.LeaveOneClusterOut = loco;
        result.HetSigmaE2_1 = hetSigmaE2_1;
        result.HetSigmaE2_2 = hetSigmaE2_2;
        result.UsedHeteroscedastic = usedHeteroscedastic;
        result.MinDetectableEffect = minDetectableEffect;
        result.ForestPlotData = forestData;
        result.ClusterSizeCV = clusterCV;
        result.MinClusterSize = minCluster;
        result.MaxClusterSize = maxCluster;
        result.ClusterImbalanceWarning = imbalanceWarning;

        result.ProfileCILower = profileCILower;
        result.ProfileCIUpper = profileCIUpper;
        result.EffectiveN1 = neff1;
        result.EffectiveN2 = neff2;
        result.DEFF1 = deff1;
        result.DEFF2 = deff2;
        result.WinsorizedT = winsorizedT;
        result.WinsorizedP = winsorizedP;
        result.WinsorizedMeanDiff = winsorizedMeanDiff;
        result.PredictionCILower = predLower;
        result.PredictionCIUpper = predUpper;
        result.ClusterRobustSE = robustSE_cr2;
        result.ClusterRobustT = robustT_cr2;
        result.ClusterRobustP = robustP_cr2;
        result.CliffsDelta = cliffsDelta;
        result.CliffsDeltaCILower = cliffsDeltaLow;
        result.CliffsDeltaCIUpper = cliffsDeltaUpp;
        result.CLES = cles;
        result.ICES = iCES;
        result.ClusterResidualSWPerGroup = clusterResidSW;
        result.CooksDistances = cooksResult;
        result.MethodsSectionText = methodsSection;

        // Design effect from the mean cluster size and the ICC. Example: 10 observations per
        // cluster and ICC 0.1 give 1.9.
        double kBar = (double)nTotalAll / kTotal;
        result.MeanClusterSize = kBar;
        result.DesignEffect = 1.0 + (kBar - 1.0) * iccValue;

        // Overall normality of the pooled cluster means: correlation of the sorted
        // means with normal scores (Shapiro-Francia style), p from a log-normal approximation.
        if (parameter.PerformNormalityTest)
        {
            // Pools both groups' cluster means and sorts them ascending, so they pair with the
            // rising normal scores below.
            double[] pooledMeans = meansG1.Concat(meansG2).OrderBy(v => v).ToArray();
            if (pooledMeans.Length >= 3 && pooledMeans.Length <= 5000)
            {
                try
                {
                    int nPooled = pooledMeans.Length;
                    var stdNormal = new Normal(0, 1);
                    double[] normalScores = new double[nPooled];
                    for (int idx = 0; idx < nPooled; idx++)
                        normalScores[idx] = stdNormal.InverseCumulativeDistribution((idx + 1 - 0.375) / (nPooled + 0.25));

                    double meanScore = normalScores.Average();
                    double meanObserved = pooledMeans.Average();
                    double sxy = 0, sxx = 0, syy = 0;
                    for (int idx = 0; idx < nPooled; idx++)
                    {
                        double dx = normalScores[idx] - meanScore;
                        double dy = pooledMeans[idx] - meanObserved;
                        sxy += dx * dy;
                        sxx += dx * dx;
                        syy += dy * dy;
                    }
                    // When all means are equal (or the scores have zero spread), r falls back to
                    // 1. W is then 1, ln(1 - W) is negative infinity, z is negative infinity, and
                    // p comes out as 1.
                    double rCorr = sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 1.0;
                    result.ShapiroWilkW = rCorr * rCorr;

                    double lnN = Math.Log(nPooled);
                    double lnOneMinusW = Math.Log(1.0 - result.ShapiroWilkW);
                    double muLog, sigmaLog;
                    // For at most 11 pooled means the z statistic uses the log of one minus W
                    // with Royston's Shapiro-Francia mean and spread in u = ln n and v = ln u; the
                    // else branch uses the same log with Royston's fit in ln n for larger samples.
                    // Swapping the signs or the threshold shifts every p-value.
                    if (nPooled <= 11)
                    {
                        // nPooled is at least 3 here, so ln n > 1 and ln ln n is finite and
                        // positive.
                        double lnLnN = Math.Log(lnN);
                        muLog = -1.2725 + 1.0521 * (lnLnN - lnN);
                        sigmaLog = 1.0308 - 0.26758 * (lnLnN + 2.0 / lnN);
                        double zSmall = (lnOneMinusW - muLog) / sigmaLog;
                        // Upper-tail p, clamped to [0, 1].
                        result.ShapiroWilkP = Math.Max(0, Math.Min(1, 1.0 - stdNormal.CumulativeDistribution(zSmall)));
                    }
                    else
                    {
                        muLog = 0.0038915 * lnN * lnN * lnN - 0.083751 * lnN * lnN - 0.31082 * lnN - 1.5861;
                        sigmaLog = Math.Exp(0.0030302 * lnN * lnN - 0.082676 * lnN - 0.4803);
                        double zLarge = (lnOneMinusW - muLog) / sigmaLog;
                        result.ShapiroWilkP = Math.Max(0, Math.Min(1, 1.0 - stdNormal.CumulativeDistribution(zLarge)));
                    }
                }
                catch (Exception ex)
                {
                    // On failure both values are set to NaN, so no partial result is left behind.
                    _logger.LogDebug(ex, "Failed to compute Shapiro-Wilk test");
                    result.ShapiroWilkW = double.NaN;
                    result.ShapiroWilkP = double.NaN;
                }
            }
        }

        // Whole df values print as integers, others rounded to one decimal: 5 gives "5" and 5.88
        // gives "5.9".
        string dfStrFormatted = df == Math.Floor(df) ? $"{(int)df}" : $"{Math.Round(df, 1)}";
        // The first row always carries this label, even when the Welch branch produced t and p.
        result.OmnibusSummary.Add(("REML / GLS t-test", t, p, dfStrFormatted));
        // The Kenward-Roger row appears only when the REML branch set a numeric T_KR.
        if (!double.IsNaN(result.T_KR))
        {
            result.OmnibusSummary.Add(("Kenward-Roger", result.T_KR, result.PValue_KR,
                $"{Math.Round(result.DfKenwardRoger, 1)}"));
        }
        if (!double.IsNaN(permutationP))
        {
            // A permutation test has no t or df, so those columns hold NaN and a dash.
            result.OmnibusSummary.Add(($"Permutation (n={permCount})", double.NaN, permutationP, "—"));
        }
        if (!double.IsNaN(winsorizedT))
        {
            // The label shows the clamped fraction as a percentage (0.1 gives "Winsorized (10%)"),
            // and the row reuses the main test's df text.
            result.OmnibusSummary.Add(($"Winsorized ({parameter.WinsorFraction * 100:0}%)",
                winsorizedT, winsorizedP, dfStrFormatted));
        }
        if (!double.IsNaN(robustT_cr2))
        {
            // The CR2 row reports the cluster-level df kTotal - 2.
            result.OmnibusSummary.Add(("Cluster-Robust (CR2)", robustT_cr2, robustP_cr2,
                $"{dfError}"));
        }
        if (!double.IsNaN(mwP))
        {
            // The U statistic goes in the t column; df shows as a dash.
            result.OmnibusSummary.Add(("Mann-Whitney U", mwU, mwP, "—"));
        }

        // The same result object also holds the warnings added during validation.
        return result;
    }
}
