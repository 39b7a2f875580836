/*
 * Runs a one-way repeated-measures ANOVA, with an optional between-subjects factor, on long-format
 * rows that each give a value, a within-level label, a subject label and optionally a group label,
 * and returns the statistics in an RmAnovaResult. PerformRmAnova pivots the rows into a
 * subject-by-condition matrix and keeps only subjects with a value in every condition, optionally
 * after a log10 transform. That complete matrix D and its per-row group labels then feed every
 * later step: sums of squares, F tests, sphericity epsilons, Mauchly's test, multivariate tests,
 * effect sizes, marginal means, residual outliers and the optional follow-ups. ComputeREML reads
 * MSWithin from the result, so it runs only after the univariate fields are stored.
 * ComputeGenericPostHoc and CollapseCellsToEffectRm work from the raw parameter arrays rather than
 * from D.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.VarianceTests;

namespace Dortetro.Analysis.RepeatedMeasuresAnova;

/// <summary>
/// Holds no per-call state; every call to PerformRmAnova builds and returns its own result object,
/// and only the static logger is shared.
/// </summary>
public class RmAnovaManager
{
    /// <summary>
    /// Shared by all methods, including the static helpers, to log caught numeric failures without
    /// stopping the analysis.
    /// </summary>
    private static readonly ILogger<RmAnovaManager> _logger = LogHost.For<RmAnovaManager>();

    /// <summary>
    ///     Returns the items of <paramref name="present"/> in the order given by
    ///     <paramref name="order"/>; unlisted present items keep their appearance
    ///     order, appended at the end (explicit declaration wins, consistent data
    ///     is never lost).
    /// </summary>
    private static System.Collections.Generic.List<string> ReorderByCategoryOrder(
        System.Collections.Generic.List<string> present,
        System.Collections.Generic.IReadOnlyList<string> order)
    {
        // Membership uses ordinal, case-sensitive comparison. Example: present [B, A, C] with
        // order [A, X, B, A] gives [A, B, C]: X is skipped because it is absent, the second A is
        // skipped because it was already emitted, and C is appended in its appearance order.
        var presentSet = new System.Collections.Generic.HashSet<string>(present, System.StringComparer.Ordinal);
        // Tracks what is already in the result, so a label repeated in the order list or in
        // present is emitted once.
        var emitted = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var result = new System.Collections.Generic.List<string>(present.Count);
        foreach (string cat in order)
        {
            if (presentSet.Contains(cat) && emitted.Add(cat))
            {
                result.Add(cat);
            }
        }
        // The second pass appends present labels that the order list never named, in their
        // original first-appearance order.
        foreach (string item in present)
        {
            if (emitted.Add(item))
            {
                result.Add(item);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns a mostly empty result when a required array is null, when there are no rows, when
    /// fewer than two complete subjects remain, or when there are fewer than two within levels. The
    /// within, subject and between arrays are indexed up to NumericVector.Length, so each must be
    /// at least that long. The cancellation token is checked only on entry.
    /// </summary>
    public RmAnovaResult PerformRmAnova(RmAnovaParameter parameter, System.Threading.CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = new RmAnovaResult();
        double[] numericVector = parameter.NumericVector;
        string[] withinData = parameter.WithinFactorData;
        string[] subjectData = parameter.SubjectData;
        string[] betweenData = parameter.BetweenFactorData;

        // A null between array is allowed and makes the design one-way. The other three arrays are
        // required.
        if (numericVector == null || withinData == null || subjectData == null) { return result; }

        // n comes from the value array; the label arrays are read at the same indices.
        int n = numericVector.Length;
        if (n == 0) { return result; }

        var withinLevelsRaw = new System.Collections.Generic.List<string>();
        var subjectsRaw = new System.Collections.Generic.List<string>();
        var betweenLevelsRaw = new System.Collections.Generic.List<string>();

        // Distinct labels are collected in order of first appearance with a linear Contains
        // search. That order fixes the subject row order and the default level order.
        for (int i = 0; i < n; i++)
        {
            if (!withinLevelsRaw.Contains(withinData[i])) { withinLevelsRaw.Add(withinData[i]); }
            if (!subjectsRaw.Contains(subjectData[i])) { subjectsRaw.Add(subjectData[i]); }
            if (betweenData != null && !betweenLevelsRaw.Contains(betweenData[i])) { betweenLevelsRaw.Add(betweenData[i]); }
        }

        var withinLevels = withinLevelsRaw;
        // An explicit level order is applied only when it is non-empty. Labels missing from it
        // still keep their place at the end, so no data is dropped by reordering.
        if (parameter.WithinLevelOrder is { Count: > 0 })
        {
            withinLevels = ReorderByCategoryOrder(withinLevelsRaw, parameter.WithinLevelOrder);
        }

        var betweenLevels = betweenLevelsRaw;
        if (betweenData != null && parameter.BetweenLevelOrder is { Count: > 0 })
        {
            betweenLevels = ReorderByCategoryOrder(betweenLevelsRaw, parameter.BetweenLevelOrder);
        }

        // p, s and g are counts of distinct within levels, subjects and between levels in the raw
        // rows, before incomplete subjects are removed.
        int p = withinLevels.Count;
        int s = subjectsRaw.Count;
        int g = betweenLevels.Count;
        // A between column with only one distinct level is treated as absent. The design then runs
        // as one-way, and the result carries no between name and an empty level list.
        bool hasBetween = betweenData != null && g >= 2;

        result.WithinFactorName = parameter.WithinFactorName;
        result.WithinLevels = withinLevels;
        result.BetweenFactorName = hasBetween ? parameter.BetweenFactorName : null;
        result.BetweenLevels = hasBetween ? betweenLevels : new System.Collections.Generic.List<string>();
        result.Subjects = subjectsRaw;

        // Build subject × within data matrix (raw, nullable for missing values)
        var rawMatrix = new double?[s, p];
        var subjectGroupMap = new string[s]; // between-group label per subject
        for (int i = 0; i < n; i++)
        {
            // Both lookups are linear searches. If a subject has two rows for the same level, the
            // later row overwrites the earlier value. Likewise the last row seen sets that
            // subject's group label.
            int si = subjectsRaw.IndexOf(subjectData[i]);
            int wi = withinLevels.IndexOf(withinData[i]);
            rawMatrix[si, wi] = numericVector[i];
            if (hasBetween) { subjectGroupMap[si] = betweenData[i]; }
        }

        // Identify complete rows (no missing values across all within levels)
        var completeRowIndices = new System.Collections.Generic.List<int>();
        // A subject is kept only if every one of the p conditions has a value. Any gap removes the
        // whole subject from all later statistics.
        for (int i = 0; i < s; i++)
        {
            bool complete = true;
            for (int j = 0; j < p; j++)
            {
                if (!rawMatrix[i, j].HasValue) { complete = false; break; }
            }
            if (complete) { completeRowIndices.Add(i); }
        }

        int sc = completeRowIndices.Count;
        // At least two complete subjects and two conditions are needed. Otherwise the result is
        // returned with only names, levels and subjects filled.
        if (sc < 2 || p < 2) { return result; }

        // Extract complete data sub-matrix
        var D = new double[sc, p];
        // Without a real between factor every row is labelled "All". Later group-wise code, such
        // as the pooled sphericity covariance, then treats all subjects as one group.
        var D_group = new string[sc];
        for (int i = 0; i < sc; i++)
        {
            // ri maps each D row back to its row in the raw matrix and to its subject label.
            int ri = completeRowIndices[i];
            D_group[i] = hasBetween ? subjectGroupMap[ri] : "All";
            for (int j = 0; j < p; j++)
            {
                D[i, j] = rawMatrix[ri, j].Value;
            }
        }

        // Optional log transform for within-subjects data (log₁₀, matching OriginPro)
        if (parameter.UseLogTransform)
        {
            // Apply log₁₀ to all data values
            for (int i = 0; i < sc; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    // Non-positive values have no log10, so they become NaN. Example: 100 becomes
                    // 2, 0.1 becomes −1, and 0 or −3 become NaN.
                    D[i, j] = D[i, j] > 0 ? System.Math.Log10(D[i, j]) : double.NaN;
                }
            }

            // Identify valid rows AFTER log transform (drop rows with any NaN
            // introduced by log10(0) or log10(negative)); copies the surviving
            // subjects into fresh arrays
            var validRows = new System.Collections.Generic.List<int>();
            // After the transform, a subject is kept only if none of its p logged values is NaN.
            // This is the same all-or-nothing rule as the completeness check.
            for (int i = 0; i < sc; i++)
            {
                bool rowValid = true;
                for (int j = 0; j < p; j++)
                {
                    if (double.IsNaN(D[i, j])) { rowValid = false; break; }
                }
                if (rowValid) { validRows.Add(i); }
            }
            // The matrices are rebuilt only when at least one subject was dropped; otherwise D is
            // used as it is.
            if (validRows.Count < sc)
            {
                var Dt = new double[validRows.Count, p];
                var Dt_group = new string[validRows.Count];
                for (int i = 0; i < validRows.Count; i++)
                {
                    Dt_group[i] = D_group[validRows[i]];
                    for (int j = 0; j < p; j++) { Dt[i, j] = D[validRows[i], j]; }
                }
                D = Dt;
                D_group = Dt_group;
                // The original subject indices are remapped so the outlier report can still find
                // subject labels. Example: complete rows [0, 2, 5] with surviving D rows [0, 2]
                // become [0, 5].
                completeRowIndices = validRows.Select(v => completeRowIndices[v]).ToList();
                sc = validRows.Count;
                // The analysis stops here when the log transform leaves fewer than two subjects.
                if (sc < 2) { return result; }
            }
        }

        // === One-way RM-ANOVA decomposition (over the complete data) ===

        // Grand mean
        double grandMean = 0;
        // Every remaining subject contributes exactly p values, so the design is balanced across
        // conditions and totalObs = sc·p.
        int totalObs = sc * p;
        for (int i = 0; i < sc; i++)
        {
            for (int j = 0; j < p; j++)
            {
                grandMean += D[i, j];
            }
        }
        // The grand mean is the plain mean of all sc·p cells. Because the design is balanced, it
        // also equals the mean of the condition means and the mean of the subject means.
        grandMean /= totalObs;
        result.GrandMean = grandMean;

        // Condition means (across all subjects)
        var condMeans = new double[p];
        for (int j = 0; j < p; j++)
        {
            for (int i = 0; i < sc; i++)
            {
                condMeans[j] += D[i, j];
            }
            // Each condition mean divides by sc, because every complete subject has a value in
            // that condition.
            condMeans[j] /= sc;
        }

        // Subject means (across conditions)
        var subjectMeans = new double[sc];
        for (int i = 0; i < sc; i++)
        {
            for (int j = 0; j < p; j++)
            {
                subjectMeans[i] += D[i, j];
            }
            // Each subject mean averages that subject's p conditions. These means feed the subject
            // sum of squares and the residuals.
            subjectMeans[i] /= p;
        }

        // Cell means for each between-subject group level
        if (hasBetween)
        {
            // Cells are keyed "group|level". A group with no complete subjects gets no entry, so
            // readers must not assume every key exists.
            foreach (string lv in betweenLevels)
            {
                foreach (string wl in withinLevels)
                {
                    var cellVals = new System.Collections.Generic.List<double>();
                    for (int i = 0; i < sc; i++)
                    {
                        if (D_group[i] == lv)
                        {
                            // The column index is looked up again on every value; the same
                            // withinLevels list gives the order used when D was built.
                            cellVals.Add(D[i, withinLevels.IndexOf(wl)]);
                        }
                    }
                    if (cellVals.Count > 0)
                    {
                        result.CellMeans[lv + "|" + wl] = cellVals.Average();
                        result.CellCounts[lv + "|" + wl] = cellVals.Count;
                    }
                }
            }
        }
        else
        {
            // In the one-way case the key is the level label alone, and every cell count equals
            // sc.
            for (int j = 0; j < p; j++)
            {
                result.CellMeans[withinLevels[j]] = condMeans[j];
                result.CellCounts[withinLevels[j]] = sc;
            }
        }

        // Save complete-data matrix for plotting
        result.SubjectDataMatrix = D;
        // The matrix saved for plotting is the complete, possibly log-transformed data, not the
        // raw input.
        result.SubjectBetweenGroups = hasBetween ? D_group : null;

        // === ANOVA sums of squares ===

        // SS_Total
        double ssTotal = 0;
        for (int i = 0; i < sc; i++)
        {
            for (int j = 0; j < p; j++)
            {
                // Total SS is the squared deviation of every cell from the grand mean; the sums
                // below partition it.
                ssTotal += System.Math.Pow(D[i, j] - grandMean, 2);
            }
        }

        // SS of the within-subjects factor: variability of condition means
        double ssWithinSubjectsTotal = 0;
        for (int j = 0; j < p; j++)
        {
            // Condition SS weights each condition mean's deviation by sc. Example: sc = 3,
            // condition means 4 and 6, grand mean 5 gives 3·(1 + 1) = 6.
            ssWithinSubjectsTotal += sc * System.Math.Pow(condMeans[j] - grandMean, 2);
        }

        // SS_Subjects: variability of subject means around the grand mean
        double ssSubjectsWithinGroups = 0;
        for (int i = 0; i < sc; i++)
        {
            // Subject SS weights each subject mean's deviation by p. This is the total subject
            // variability; with a between factor, SS_Between is split out of it below.
            ssSubjectsWithinGroups += p * System.Math.Pow(subjectMeans[i] - grandMean, 2);
        }

        // Between-subject (group) variability: SS_Between
        double ssBetween = 0, ssSubjectsWithinGroups2 = 0;
        int dfBetween = 0, dfSubjectsWithinGroups = 0;
        if (hasBetween)
        {
            // SS between groups
            var groupMeans = new System.Collections.Generic.Dictionary<string, double>();
            var groupCounts = new System.Collections.Generic.Dictionary<string, int>();
            // Every level starts at zero, so the dictionaries have a key for each between level
            // even if none of its subjects are complete.
            foreach (string lv in betweenLevels) { groupMeans[lv] = 0; groupCounts[lv] = 0; }
            for (int i = 0; i < sc; i++)
            {
                // Every D_group label is one of betweenLevels, because the levels were collected
                // from the same between column and reordering keeps all of them.
                groupMeans[D_group[i]] += subjectMeans[i];
                groupCounts[D_group[i]]++;
            }
            foreach (string lv in betweenLevels)
            {
                // A level whose subjects were all removed keeps count 0, so it adds nothing to
                // SS_Between below.
                if (groupCounts[lv] > 0) { groupMeans[lv] /= groupCounts[lv]; }
            }

            for (int lv_i = 0; lv_i < betweenLevels.Count; lv_i++)
            {
                string lv = betweenLevels[lv_i];
                // Each subject mean stands for p cells, so a group's deviation is weighted by its
                // subject count times p. Example: 4 subjects, p = 3, group mean 6, grand mean 5
                // adds 4·3·1 = 12.
                ssBetween += groupCounts[lv] * p * System.Math.Pow(groupMeans[lv] - grandMean, 2);
            }

            dfBetween = g - 1;
            // SS_Subjects(within groups) = SS_Subjects − SS_Between
            ssSubjectsWithinGroups2 = ssSubjectsWithinGroups - ssBetween;

            // The error df for the between test is complete subjects minus groups. Example: sc =
            // 10, g = 2 gives 8.
            dfSubjectsWithinGroups = sc - g;
        }
        else
        {
            // With no groups, all subject variability stays in one term with sc − 1 df.
            dfSubjectsWithinGroups = sc - 1;
            ssSubjectsWithinGroups2 = ssSubjectsWithinGroups;
        }

        // SS_Interaction (within_subject × group interaction)
        double ssInteraction = 0;
        if (hasBetween)
        {
            // Compute group means per condition
            var groupCondMeans = new double[betweenLevels.Count, p];
            var groupN = new int[betweenLevels.Count];
            for (int i = 0; i < sc; i++)
            {
                // The label's position in betweenLevels selects the row of groupCondMeans.
                int glIdx = betweenLevels.IndexOf(D_group[i]);
                groupN[glIdx]++;
                for (int j = 0; j < p; j++)
                {
                    groupCondMeans[glIdx, j] += D[i, j];
                }
            }
            for (int gl = 0; gl < betweenLevels.Count; gl++)
            {
                for (int j = 0; j < p; j++)
                {
                    // A group with no complete subjects keeps zero means, and its groupN weight of
                    // 0 removes it from the interaction sum.
                    if (groupN[gl] > 0) { groupCondMeans[gl, j] /= groupN[gl]; }
                }
            }

            // Group means across conditions
            var groupRowMeans = new double[betweenLevels.Count];
            for (int gl = 0; gl < betweenLevels.Count; gl++)
            {
                for (int j = 0; j < p; j++)
                {
                    groupRowMeans[gl] += groupCondMeans[gl, j];
                }
                // A group's row mean averages its p condition means, which equals the mean of that
                // group's subject means.
                groupRowMeans[gl] /= p;
            }

            // SS interaction
            for (int gl = 0; gl < betweenLevels.Count; gl++)
            {
                for (int j = 0; j < p; j++)
                {
                    // Each term measures how far a group-by-condition mean is from the additive
                    // prediction: group effect plus condition effect. It is weighted by the
                    // group's subject count. Example: cell 8, group row 6, condition 5, grand 5
                    // gives (8 − 6 − 5 + 5)² = 4 per subject.
                    ssInteraction += groupN[gl] * System.Math.Pow(
                        groupCondMeans[gl, j]
                        - groupRowMeans[gl]
                        - condMeans[j]
                        + grandMean, 2);
                }
            }
        }

        // SS_Error(within) = SS_Total − SS_Subjects − SS_Conditions − SS_Interaction
        double ssErrorWithin = ssTotal - ssSubjectsWithinGroups - ssWithinSubjectsTotal - ssInteraction;
        // Rounding can push the remainder slightly below zero, so it is clamped to 0.
        if (ssErrorWithin < 0) { ssErrorWithin = 0; }

        // Example with p = 3, sc = 10 and g = 2: dfWithin 2, dfInteraction 2, dfErrorWithin 2·8 =
        // 16, dfTotal 29.
        int dfWithin = p - 1;
        int dfInteraction = hasBetween ? (p - 1) * (g - 1) : 0;
        int dfErrorWithin = hasBetween ? (p - 1) * (sc - g) : (p - 1) * (sc - 1);
        int dfTotal = totalObs - 1;

        // A mean square is left at 0 whenever its df is 0, which avoids a division by zero.
        double msWithin = dfWithin > 0 ? ssWithinSubjectsTotal / dfWithin : 0;
        double msErrorWithin = dfErrorWithin > 0 ? ssErrorWithin / dfErrorWithin : 0;

        double msBetween = dfBetween > 0 ? ssBetween / dfBetween : 0;
        double msSubjectsWithinGroups = dfSubjectsWithinGroups > 0 ? ssSubjectsWithinGroups2 / dfSubjectsWithinGroups : 0;
        double msInteraction = dfInteraction > 0 ? ssInteraction / dfInteraction : 0;

        // An F of 0 marks a test that could not be formed, for example when the error MS is 0. The
        // matching p-value then stays at its default below.
        double fWithin = msErrorWithin > 0 ? msWithin / msErrorWithin : 0;
        double fBetween = msSubjectsWithinGroups > 0 ? msBetween / msSubjectsWithinGroups : 0;
        double fInteraction = msErrorWithin > 0 ? msInteraction / msErrorWithin : 0;

        // p-values default to 1 and change only when a valid F and positive dfs allow an
        // F-distribution lookup.
        double pWithin = 1, pBetween = 1, pInteraction = 1;

        // Greenhouse-Geisser and Huynh-Feldt corrections for within-subjects factor
        double epsGG = 1.0, epsHF = 1.0;

        if (dfWithin > 0 && dfErrorWithin > 0 && fWithin > 0)
        {
            // The upper-tail probability is 1 minus the F CDF at the observed statistic.
            try { pWithin = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(dfWithin, dfErrorWithin).CumulativeDistribution(fWithin); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute within-subjects p-value"); }
        }

        if (hasBetween && dfBetween > 0 && dfSubjectsWithinGroups > 0 && fBetween > 0)
        {
            // The between test divides by the subjects-within-groups mean square, not by the
            // within-subject error.
            try { pBetween = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(dfBetween, dfSubjectsWithinGroups).CumulativeDistribution(fBetween); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute between-subjects p-value"); }
        }

        if (hasBetween && dfInteraction > 0 && dfErrorWithin > 0 && fInteraction > 0)
        {
            // The interaction test shares the within-subject error term and its df with the
            // condition test.
            try { pInteraction = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(dfInteraction, dfErrorWithin).CumulativeDistribution(fInteraction); }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute interaction p-value"); }
        }

        // === Sphericity correction (GG, HF) ===
        if (p >= 3)
        {
            // Covariance matrix of the conditions, pooled within between-subject groups
            var sphCenter = new double[sc, p];
            // Each cell is centred on the mean of its own group for that condition, so the
            // covariance below is pooled within groups. cnt is always at least 1 because a row
            // always matches its own group.
            for (int k2 = 0; k2 < sc; k2++)
            {
                for (int j = 0; j < p; j++)
                {
                    double sm = 0; int cnt = 0;
                    for (int k3 = 0; k3 < sc; k3++)
                    {
                        if (D_group[k3] == D_group[k2]) { sm += D[k3, j]; cnt++; }
                    }
                    sphCenter[k2, j] = sm / cnt;
                }
            }
            // The divisor is complete subjects minus distinct groups, but never less than 1.
            // Without a between factor the single "All" group gives sc − 1.
            int sphDf = System.Math.Max(sc - D_group.Distinct().Count(), 1);
            var Sig = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(p, p);
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    double sum = 0;
                    for (int k2 = 0; k2 < sc; k2++)
                    {
                        sum += (D[k2, i] - sphCenter[k2, i]) * (D[k2, j] - sphCenter[k2, j]);
                    }
                    // Sig is the p×p condition covariance matrix, pooled over groups.
                    Sig[i, j] = sum / sphDf;
                }
            }

            // Double-center: S_ij = Σ_ij - (row_mean_i + col_mean_j - grand_mean)
            var rowMeans = new double[p];
            var colMeans = new double[p];
            double grandMeanCov = 0;
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    rowMeans[i] += Sig[i, j];
                    colMeans[j] += Sig[i, j];
                    grandMeanCov += Sig[i, j];
                }
            }
            for (int i = 0; i < p; i++)
            {
                rowMeans[i] /= p;
                colMeans[i] /= p;
            }
            // Dividing by p² gives the mean of all p·p covariance entries.
            grandMeanCov /= (p * p);

            var S_double = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(p, p);
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    S_double[i, j] = Sig[i, j] - rowMeans[i] - colMeans[j] + grandMeanCov;
                }
            }

            double tr = S_double.Trace();
            double trSSq = S_double.Multiply(S_double).Trace();

            // Greenhouse-Geisser epsilon
            epsGG = (tr * tr) / ((p - 1) * trSSq);
            if (epsGG > 1.0) { epsGG = 1.0; }
            // The value is clamped to [1/(p − 1), 1], the range the estimate can take. Example: p
            // = 4 gives a floor of 1/3.
            if (epsGG < 1.0 / (p - 1)) { epsGG = 1.0 / (p - 1); }

            // Huynh-Feldt epsilon
            epsHF = (sc * (p - 1) * epsGG - 2) / ((p - 1) * (sc - 1 - (p - 1) * epsGG));
            if (epsHF > 1.0) { epsHF = 1.0; }
            // HF is clamped between the GG value and 1.
            if (epsHF < epsGG) { epsHF = epsGG; }

            // Mauchly's test of sphericity
            try
            {
                // Compute eigenvalues of the doubly-centered covariance matrix
                var eigen = S_double.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Symmetric);
                // Double centring puts the all-ones direction in the null space, so the p − 1
                // largest eigenvalues are kept. Small negative values from rounding are raised to
                // 0.
                double[] eigenvalues = [.. eigen.EigenValues.Select(c => System.Math.Max(c.Real, 0)).OrderByDescending(v => v).Take(p - 1)];

                // Product of eigenvalues relative to their mean
                double meanEv = eigenvalues.Average();
                // W is the product of the eigenvalues, each divided by their mean. This is at most
                // 1 and equals 1 only when all are equal. Example: eigenvalues 2 and 1, mean 1.5,
                // give (2/1.5)·(1/1.5) ≈ 0.889.
                if (meanEv > 0)
                {
                    double product = 1.0;
                    foreach (double ev in eigenvalues)
                    {
                        product *= ev / meanEv;
                    }
                    // Min with 1 removes rounding overshoot above 1.
                    result.MauchlyW = System.Math.Min(product, 1.0);
                }
                else
                {
                    // If all eigenvalues are 0 there is no spread to test, so W is set to 1,
                    // meaning no departure from sphericity.
                    result.MauchlyW = 1.0;
                }

                // Test statistic: χ² = -(1 - (2p² - 3p + 3)/(6(p-1)(sc-1))) * (sc-1) * ln(W)
                double chi2 = -(1.0 - (2.0 * p * p - 3.0 * p + 3.0) / (6.0 * (p - 1) * (sc - 1))) * (sc - 1) * System.Math.Log(System.Math.Max(result.MauchlyW, 1e-300));
                // The chi-square df is p(p − 1)/2 − 1. Example: p = 3 gives 2 and p = 4 gives 5.
                int mauchlyDf = (p * (p - 1) / 2) - 1;
                if (mauchlyDf > 0)
                {
                    var chi2Dist = new MathNet.Numerics.Distributions.ChiSquared(mauchlyDf);
                    result.MauchlyPValue = 1.0 - chi2Dist.CumulativeDistribution(chi2);
                }

                // Sphericity counts as violated when Mauchly's p falls below the requested alpha.
                // If the code above throws before this line, the flag keeps its default.
                result.SphericityViolated = result.MauchlyPValue < parameter.Alpha;
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Mauchly sphericity test"); }
        }

        // Store epsilons and compute corrected p-values
        result.Epsilon_GG = epsGG;
        // Both epsilons are stored even when p is 2, in which case they are 1.
        result.Epsilon_HF = epsHF;

        if (dfWithin > 0 && dfErrorWithin > 0 && fWithin > 0)
        {
            try
            {
                // The corrections scale both F dfs by epsilon and keep the same F statistic.
                // Example: dfs 2 and 16 with GG 0.75 become 1.5 and 12.
                result.PValueWithin_GG = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfWithin * epsGG, dfErrorWithin * epsGG).CumulativeDistribution(fWithin);
                result.PValueWithin_HF = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfWithin * epsHF, dfErrorWithin * epsHF).CumulativeDistribution(fWithin);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute GG/HF corrected within-subjects p-values"); }
        }

        if (hasBetween && dfInteraction > 0 && dfErrorWithin > 0 && fInteraction > 0)
        {
            try
            {
                // The interaction uses the same epsilons as the condition effect, because both are
                // tested against the within-subject error.
                result.PValueInteraction_GG = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfInteraction * epsGG, dfErrorWithin * epsGG).CumulativeDistribution(fInteraction);
                result.PValueInteraction_HF = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfInteraction * epsHF, dfErrorWithin * epsHF).CumulativeDistribution(fInteraction);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute GG/HF corrected interaction p-values"); }
        }

        // Lower-bound epsilon correction: ε = 1/(p-1)
        double epsLB = p >= 2 ? 1.0 / (p - 1) : 1.0;
        result.Epsilon_LB = epsLB;
        if (dfWithin > 0 && dfErrorWithin > 0 && fWithin > 0)
        {
            try
            {
                result.PValueWithin_LB = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfWithin * epsLB, dfErrorWithin * epsLB).CumulativeDistribution(fWithin);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute lower-bound corrected within-subjects p-value"); }
        }
        if (hasBetween && dfInteraction > 0 && dfErrorWithin > 0 && fInteraction > 0)
        {
            try
            {
                result.PValueInteraction_LB = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfInteraction * epsLB, dfErrorWithin * epsLB).CumulativeDistribution(fInteraction);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute lower-bound corrected interaction p-value"); }
        }

        // === Store result ===
        result.SSWithin = ssWithinSubjectsTotal;
        result.DfWithin = dfWithin;
        result.MSWithin = msWithin;
        result.FWithin = fWithin;
        result.PValueWithin = pWithin;

        result.SSBetween = ssBetween;
        result.DfBetween = dfBetween;
        result.MSBetween = msBetween;
        result.FBetween = fBetween;
        result.PValueBetween = pBetween;

        result.SSInteraction = ssInteraction;
        result.DfInteraction = dfInteraction;
        result.MSInteraction = msInteraction;
        result.FInteraction = fInteraction;
        result.PValueInteraction = pInteraction;

        result.SSWithinError = ssErrorWithin;
        result.DfWithinError = dfErrorWithin;
        result.MSWithinError = msErrorWithin;
        result.SSSubjectsWithinGroups = ssSubjectsWithinGroups2;
        result.DfSubjectsWithinGroups = dfSubjectsWithinGroups;
        result.MSSubjectsWithinGroups = msSubjectsWithinGroups;

        result.SSTotal = ssTotal;
        result.DfTotal = dfTotal;

        // REML variance components and statistics
        try
        {
            // It receives the subjects-within-groups SS and MS, so with a between factor the group
            // part is already excluded from the subject variance. A failure is logged as a warning
            // and leaves the REML fields unset.
            ComputeREML(result, D, sc, p, hasBetween, ssSubjectsWithinGroups2, ssErrorWithin,
                msSubjectsWithinGroups, msErrorWithin, dfWithin, dfErrorWithin, epsGG);
        }
        catch (Exception ex)
        {
            _logger.LogConvergenceFailed(-1, double.NaN, double.NaN);
            _logger.LogWarning(ex, "RM-ANOVA REML computation failed");
        }

        // === Multivariate tests on consecutive condition-difference scores ===
        if (p >= 2 && sc > p)
        {
            try
            {
                int dfH = p - 1;
                var Dm = new double[sc, dfH];
                for (int i = 0; i < sc; i++)
                {
                    for (int j = 0; j < p - 1; j++)
                    {
                        // Example: a row [3, 5, 4] becomes the differences [2, −1].
                        Dm[i, j] = D[i, j + 1] - D[i, j];
                    }
                }

                if (hasBetween && g >= 2)
                {
                    // Group subjects by level
                    var grpIdx = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<int>>();
                    for (int i = 0; i < sc; i++)
                    {
                        if (!grpIdx.ContainsKey(D_group[i])) { grpIdx[D_group[i]] = []; }
                        grpIdx[D_group[i]].Add(i);
                    }

                    // Overall means
                    var overallMeans = new double[dfH];
                    for (int j = 0; j < dfH; j++)
                    {
                        for (int i = 0; i < sc; i++) { overallMeans[j] += Dm[i, j]; }
                        overallMeans[j] /= sc;
                    }

                    // Group means
                    var groupMeans = new System.Collections.Generic.Dictionary<string, double[]>();
                    foreach (var kv in grpIdx)
                    {
                        var gm = new double[dfH];
                        foreach (int i in kv.Value)
                        {
                            for (int j = 0; j < dfH; j++) { gm[j] += Dm[i, j]; }
                        }
                        for (int j = 0; j < dfH; j++) { gm[j] /= kv.Value.Count; }
                        groupMeans[kv.Key] = gm;
                    }

                    // Pooled within-group matrix (error)
                    var makeMatrix = new double[dfH, dfH];
                    foreach (var kv in grpIdx)
                    {
                        double[] gm = groupMeans[kv.Key];
                        foreach (int i in kv.Value)
                        {
                            for (int a = 0; a < dfH; a++)
                            {
                                for (int b = 0; b < dfH; b++)
                                {
                                    makeMatrix[a, b] += (Dm[i, a] - gm[a]) * (Dm[i, b] - gm[b]);
                                }
                            }
                        }
                    }
                    var errMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(makeMatrix);

                    // Condition effect: n * x̄ x̄'
                    var condMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(dfH, dfH);
                    for (int a = 0; a < dfH; a++)
                    {
                        for (int b = 0; b < dfH; b++)
                        {
                            // The condition hypothesis matrix is sc times the outer product of the
                            // overall mean difference vector. It is zero when the mean of every
                            // difference is zero.
                            condMatrix[a, b] = sc * overallMeans[a] * overallMeans[b];
                        }
                    }
                    // One hypothesis df against the pooled sc − g error df: b = 2 and N = sc − g + 2
                    var condStats = RmAnovaStatistics.ComputeMultivariateStats(condMatrix, errMatrix, dfH, 2, sc - g + 2);
                    result.PillaisTrace = condStats.Pillai;
                    result.PillaisF = condStats.PillaiF;
                    result.PillaisDf1 = condStats.PillaiDf1;
                    result.PillaisDf2 = condStats.PillaiDf2;
                    result.PillaisPValue = condStats.PillaiP;
                    result.WilksLambda = condStats.Wilks;
                    result.WilksF = condStats.WilksF;
                    result.WilksDf1 = condStats.WilksDf1;
                    result.WilksDf2 = condStats.WilksDf2;
                    result.WilksPValue = condStats.WilksP;
                    result.HotellingsT2 = condStats.Hotelling;
                    result.HotellingsF = condStats.HotellingF;
                    result.HotellingsDf1 = condStats.HotellingDf1;
                    result.HotellingsDf2 = condStats.HotellingDf2;
                    result.HotellingsPValue = condStats.HotellingP;
                    result.RoysLargestRoot = condStats.Roy;
                    result.RoysF = condStats.RoyF;
                    result.RoysDf1 = condStats.RoyDf1;
                    result.RoysDf2 = condStats.RoyDf2;
                    result.RoysPValue = condStats.RoyP;

                    // Group effect on the subject means across conditions (one variable): SS_Between
                    // against SS_Subjects(within groups), so it equals the univariate between test
                    var hypMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(1, 1, ssBetween);
                    var subjErrMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(1, 1, ssSubjectsWithinGroups2);

                    result.BetweenMultivariate = RmAnovaStatistics.ComputeMultivariateStats(hypMatrix, subjErrMatrix, 1, g, sc);

                    // Interaction hypothesis matrix: n_g * (x̄_g - x̄) (x̄_g - x̄)'
                    var intMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(dfH, dfH);
                    foreach (var kv in grpIdx)
                    {
                        double[] gm = groupMeans[kv.Key];
                        int ng = kv.Value.Count;
                        for (int a = 0; a < dfH; a++)
                        {
                            for (int b = 0; b < dfH; b++)
                            {
                                // The interaction hypothesis matrix sums, over groups, the group
                                // size times the outer product of that group's deviation from the
                                // overall mean difference vector.
                                intMatrix[a, b] += ng * (gm[a] - overallMeans[a]) * (gm[b] - overallMeans[b]);
                            }
                        }
                    }
                    // The interaction is tested against the same pooled within-group error matrix
                    // as the condition effect.
                    result.InteractionMultivariate = RmAnovaStatistics.ComputeMultivariateStats(intMatrix, errMatrix, dfH, g, sc);
                }
                else
                {
                    // No between factor — compute condition effect multivariate tests
                    // Test H0: mean of condition-difference scores = 0
                    var meanDm = new double[dfH];
                    for (int j = 0; j < dfH; j++)
                    {
                        for (int i = 0; i < sc; i++) { meanDm[j] += Dm[i, j]; }
                        meanDm[j] /= sc;
                    }
                    var varDm = new double[dfH, dfH];
                    for (int i = 0; i < sc; i++)
                    {
                        for (int a = 0; a < dfH; a++)
                        {
                            for (int b = 0; b < dfH; b++)
                            {
                                varDm[a, b] += (Dm[i, a] - meanDm[a]) * (Dm[i, b] - meanDm[b]);
                            }
                        }
                    }
                    for (int a = 0; a < dfH; a++)
                    {
                        for (int b = 0; b < dfH; b++)
                        {
                            // Dividing by sc − 1 gives the sample covariance of the difference
                            // scores.
                            varDm[a, b] /= (sc - 1);
                        }
                    }
                    var varMat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(varDm);
                    var inv = varMat.Inverse();
                    var mv = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(meanDm);

                    // Hotelling's T²
                    double t2 = sc * mv.DotProduct(inv.Multiply(mv));
                    int f1 = dfH; // numerator df for T²
                    int f2 = sc - dfH; // denominator df for T²
                    // T² is converted to an exact F with (p − 1, sc − p + 1) dfs. Example: sc =
                    // 10, p − 1 = 2, T² = 9 gives 9·8 / (2·9) = 4 on (2, 8) df.
                    double fT2 = f2 > 0 ? t2 * f2 / (dfH * (double)(sc - 1)) : 0;
                    double pT2 = 1;
                    if (f1 > 0 && f2 > 0 && fT2 > 0)
                    {
                        pT2 = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(f1, f2).CumulativeDistribution(fT2);
                    }

                    // Set Pillai/Wilks for single-factor mode
                    double pillai = t2 / (t2 + sc - 1);
                    result.PillaisTrace = pillai;
                    result.PillaisF = fT2;
                    result.PillaisDf1 = f1;
                    result.PillaisDf2 = f2;
                    result.PillaisPValue = pT2;
                    result.WilksLambda = 1.0 / (1.0 + t2 / (sc - 1));
                    result.WilksF = fT2; result.WilksDf1 = f1; result.WilksDf2 = f2; result.WilksPValue = pT2;
                    result.HotellingsT2 = t2; result.HotellingsF = fT2; result.HotellingsDf1 = f1; result.HotellingsDf2 = f2; result.HotellingsPValue = pT2;
                    result.RoysLargestRoot = t2 / (sc - 1);
                    result.RoysF = fT2; result.RoysDf1 = f1; result.RoysDf2 = f2; result.RoysPValue = pT2;
                }
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Multivariate test computation failed (singular matrix or insufficient data)"); }
        }

        // === Partial Eta-squared ===
        result.PartialEtaSqWithin = (ssWithinSubjectsTotal + ssErrorWithin) > 0 ? ssWithinSubjectsTotal / (ssWithinSubjectsTotal + ssErrorWithin) : 0;
        result.PartialEtaSqInteraction = (ssInteraction + ssErrorWithin) > 0 ? ssInteraction / (ssInteraction + ssErrorWithin) : 0;
        result.PartialEtaSqBetween = (ssBetween + ssSubjectsWithinGroups2) > 0 ? ssBetween / (ssBetween + ssSubjectsWithinGroups2) : 0;

        // === Generalized Eta-squared (Olejnik & Algina, 2003) ===
        // For the within-subjects factor: ηG² = SS_w / (SS_w + SS_s/g + SS_e)
        double denomErrWithin = ssSubjectsWithinGroups2 + ssErrorWithin;
        result.GenEtaSqWithin = ssWithinSubjectsTotal + denomErrWithin > 0 ? ssWithinSubjectsTotal / (ssWithinSubjectsTotal + denomErrWithin) : 0;

        // For interaction
        result.GenEtaSqInteraction = ssInteraction + denomErrWithin > 0 ? ssInteraction / (ssInteraction + denomErrWithin) : 0;

        // For between-subjects
        result.GenEtaSqBetween = ssBetween + denomErrWithin > 0 ? ssBetween / (ssBetween + denomErrWithin) : 0;

        // === Simple main effects (if between factor) ===
        if (hasBetween)
        {
            // Each group gets its own one-way repeated-measures ANOVA, using only its subjects and
            // its own error term rather than the pooled one.
            result.SimpleEffects = new System.Collections.Generic.List<SimpleEffectEntry>();
            foreach (string gl_ in betweenLevels)
            {
                var subjIdx = new System.Collections.Generic.List<int>();
                for (int i = 0; i < sc; i++) { if (D_group[i] == gl_) { subjIdx.Add(i); } }
                int ni = subjIdx.Count;
                // A group with fewer than two complete subjects gets no simple-effect entry.
                if (ni >= 2)
                {
                    double condMeanGL = 0;
                    var subMeansGL = new double[p];
                    for (int j = 0; j < p; j++)
                    {
                        foreach (int i in subjIdx) { subMeansGL[j] += D[i, j]; }
                        subMeansGL[j] /= ni;
                        condMeanGL += subMeansGL[j];
                    }
                    // The group's grand mean is the average of its condition means.
                    condMeanGL /= p;

                    // SS for subjects within this group × condition
                    var subjMeansWG = new double[ni];
                    for (int i = 0; i < ni; i++)
                    {
                        for (int j = 0; j < p; j++) { subjMeansWG[i] += D[subjIdx[i], j]; }
                        subjMeansWG[i] /= p;
                    }

                    double ssWithinAtGL = 0, ssErrorAtGL = 0;
                    for (int j = 0; j < p; j++)
                    {
                        ssWithinAtGL += ni * System.Math.Pow(subMeansGL[j] - condMeanGL, 2);
                    }
                    for (int i = 0; i < ni; i++)
                    {
                        for (int j = 0; j < p; j++)
                        {
                            // The error residual inside the group is the cell minus its condition
                            // mean and subject mean, plus the group grand mean.
                            ssErrorAtGL += System.Math.Pow(D[subjIdx[i], j] - subMeansGL[j] - subjMeansWG[i] + condMeanGL, 2);
                        }
                    }

                    int dfW = p - 1;
                    // Error df inside the group is (subjects − 1)(p − 1). Example: 5 subjects and
                    // p = 3 give 8.
                    int dfE = (ni - 1) * (p - 1);
                    double msW = dfW > 0 ? ssWithinAtGL / dfW : 0;
                    double msE = dfE > 0 ? ssErrorAtGL / dfE : 0;
                    double fStat = msE > 0 ? msW / msE : 0;
                    double pVal = 1;
                    if (dfW > 0 && dfE > 0 && fStat > 0)
                    {
                        try { pVal = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(dfW, dfE).CumulativeDistribution(fStat); }
                        catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute simple effects p-value"); }
                    }

                    result.SimpleEffects.Add(new SimpleEffectEntry
                    {
                        GroupLevel = gl_,
                        SS = ssWithinAtGL,
                        Df = dfW,
                        MS = msW,
                        FStatistic = fStat,
                        DfError = dfE,
                        PValue = pVal,
                        PartialEtaSq = (ssWithinAtGL + ssErrorAtGL) > 0 ? ssWithinAtGL / (ssWithinAtGL + ssErrorAtGL) : 0,
                        Significant = pVal < (parameter?.Alpha ?? 0.05)
                    });
                }
            }
        }

        // === Estimated Marginal Means with confidence intervals ===
        result.EstimatedMarginalMeans = new System.Collections.Generic.List<EMMEntry>();

        // Critical t-value for confidence intervals
        // CI formula: mean ± t_crit * SE
        // where t_crit = InvStudentT(0, 1, df, (100 + CL) / 200)
        // For 95% CI: percentile = (100 + 95) / 200 = 0.975
        double emmPercentile = 1.0 - ((100.0 - parameter.ConfidenceLevel) / 200.0);
        double tCritical = 1.96; // fallback for large df
        // The t quantile uses the within-subject error df, or 1 if that df is 0. The 1.96 value is
        // used only if the lookup throws.
        try { tCritical = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, dfErrorWithin > 0 ? dfErrorWithin : 1, emmPercentile); }
        catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute EMM critical t-value"); }

        if (hasBetween)
        {
            foreach (string glEmm in betweenLevels)
            {
                foreach (string wlEmm in withinLevels)
                {
                    string key = glEmm + "|" + wlEmm;
                    if (result.CellMeans.TryGetValue(key, out double mn) && result.CellCounts.TryGetValue(key, out int nEmm))
                    {
                        // The standard error pools the within-subject error mean square over the
                        // cell's subject count rather than using that cell's own variance. A zero
                        // error MS gives a zero-width interval.
                        double se = nEmm > 0 && msErrorWithin > 0 ? System.Math.Sqrt(msErrorWithin / nEmm) : 0;
                        result.EstimatedMarginalMeans.Add(new EMMEntry
                        {
                            WithinLevel = wlEmm,
                            BetweenLevel = glEmm,
                            Mean = mn,
                            SE = se,
                            N = nEmm,
                            CILower = mn - tCritical * se,
                            CIUpper = mn + tCritical * se
                        });
                    }
                }
            }
        }
        else
        {
            for (int j = 0; j < p; j++)
            {
                // Every level gets the same standard error, because the same error MS and the same
                // count sc apply to all of them.
                double se = sc > 0 && msErrorWithin > 0 ? System.Math.Sqrt(msErrorWithin / sc) : 0;
                result.EstimatedMarginalMeans.Add(new EMMEntry
                {
                    WithinLevel = withinLevels[j],
                    BetweenLevel = null,
                    Mean = condMeans[j],
                    SE = se,
                    N = sc,
                    CILower = condMeans[j] - tCritical * se,
                    CIUpper = condMeans[j] + tCritical * se
                });
            }
        }

        // === Residuals and outlier detection ===
        {
            var residuals = new System.Collections.Generic.List<double>();
            var residualIndices = new System.Collections.Generic.List<(int, int)>();
            for (int i = 0; i < sc; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    // Residuals come from the additive subject-plus-condition model and ignore
                    // groups. Example: value 7, subject mean 6, condition mean 5, grand mean 5
                    // gives a residual of 1.
                    residuals.Add(D[i, j] - subjectMeans[i] - condMeans[j] + grandMean);
                    residualIndices.Add((i, j));
                }
            }
            result.Residuals = [.. residuals];

            // Standardized residuals: r / s(r)
            double resMean = residuals.Average();
            // This is the sample standard deviation of all residuals. A near-zero value is
            // replaced by 1 so the scaling below does not divide by zero.
            double resStd = residuals.Count > 1 ? System.Math.Sqrt(residuals.Sum(r => (r - resMean) * (r - resMean)) / (residuals.Count - 1)) : 1.0;
            if (resStd < 1e-12) { resStd = 1.0; }

            result.Outliers = new System.Collections.Generic.List<OutlierEntry>();
            for (int r = 0; r < residuals.Count; r++)
            {
                double std = residuals[r] / resStd;
                // Cells whose scaled residual exceeds 3 in absolute value are reported. Example:
                // residual 2.4 with SD 0.7 scales to about 3.43 and is flagged.
                if (System.Math.Abs(std) > 3.0)
                {
                    var (i, j) = residualIndices[r];
                    result.Outliers.Add(new OutlierEntry
                    {
                        Subject = subjectsRaw[completeRowIndices[i]],
                        Condition = withinLevels[j],
                        Group = hasBetween ? D_group[i] : null,
                        Value = D[i, j],
                        Residual = residuals[r],
                        StudentizedResidual = std
                    });
                }
            }
        }

        // === Normal distribution tests on residuals ===
        if (parameter.PerformNormalDistributionTests)
        {
            // Normality is checked on the model residuals, not on the raw values.
            var ndtParam = new NormalDistributionTestParameter();
            ndtParam.Alpha = parameter.Alpha;
            ndtParam.Residuals = result.Residuals;

            var ndtResult = new NormalDistributionTestResult();
            NormalDistributionTestComputation.Compute(ndtParam, ndtResult, _logger);
            result.NormalDistributionTestResult = ndtResult;
        }

        // === Follow-up tests ===
        if (parameter.PerformFollowUpTest != FollowUpTestTypes.None)
        {
            // Build group arrays for Tukey (condition-level comparisons)
            var condArrays = new double[p][];
            var condIdDict = new System.Collections.Generic.Dictionary<string, int>();
            for (int j = 0; j < p; j++)
            {
                var vals = new double[sc];
                for (int i = 0; i < sc; i++) { vals[i] = D[i, j]; }
                condArrays[j] = vals;
                condIdDict[withinLevels[j]] = j;
            }

            if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups)
            {
                result.TukeyTestResult = Tukey.PerformTukeyTest(new TukeyTestParameter
                {
                    GroupArrays = condArrays,
                    GroupIdDictionary = condIdDict,
                    WithinDf = dfErrorWithin,
                    WithinMeanSquares = msErrorWithin,
                    alpha = parameter.Alpha
                });

                // Paired comparisons receive the full complete-data matrix, so each pair is
                // compared on the same subjects.
                result.PairedComparisons = RmAnovaPostHocTester.ComputePairedComparisons(D, sc, p, withinLevels, msErrorWithin, dfErrorWithin);

                // Apply Holm-Šidák correction to the paired comparisons (pooled p-values).
                // Holm step-down: sort ascending, p_holm_i = 1 − (1 − p_i)^(m − i + 1) for
                // 1-based rank i, then cumulative-max to preserve rank monotonicity.
                if (result.PairedComparisons != null && result.PairedComparisons.Count > 1)
                {
                    // The Holm-Šidák step-down ranks comparisons by pooled p, falling back to the
                    // plain p when the pooled value is NaN. The LINQ sort is stable, so ties keep
                    // their original order.
                    int m = result.PairedComparisons.Count;
                    var sortedIdx = System.Linq.Enumerable.Range(0, m)
                        .OrderBy(x => !double.IsNaN(result.PairedComparisons[x].PValuePooled)
                            ? result.PairedComparisons[x].PValuePooled
                            : result.PairedComparisons[x].PValue)
                        .ToList();
                    double prev = 0;
                    for (int k = 0; k < sortedIdx.Count; k++)
                    {
                        var pc = result.PairedComparisons[sortedIdx[k]];
                        double pUse = !double.IsNaN(pc.PValuePooled) ? pc.PValuePooled : pc.PValue;
                        // Example with m = 3 and sorted p values 0.01, 0.02 and 0.04: 1 − 0.99³ ≈
                        // 0.0297, 1 − 0.98² ≈ 0.0396, and 1 − 0.96 = 0.04.
                        double holm = 1.0 - System.Math.Pow(1.0 - pUse, m - k);  // rank (k+1), exponent = m - k
                        holm = System.Math.Min(holm, 1.0);
                        // The running maximum keeps adjusted values non-decreasing in rank order,
                        // so a later comparison never reports a smaller adjusted p than an earlier
                        // one.
                        holm = System.Math.Max(holm, prev);
                        pc.PValueHolmSidak = holm;
                        prev = holm;
                    }
                }
                else if (result.PairedComparisons?.Count == 1)
                {
                    // Single comparison — Holm-Šidák = pooled p
                    var pc = result.PairedComparisons[0];
                    double pUse = !double.IsNaN(pc.PValuePooled) ? pc.PValuePooled : pc.PValue;
                    // With one comparison there is nothing to adjust, so the adjusted value equals
                    // the p used.
                    pc.PValueHolmSidak = pUse;
                }

                // Trend contrasts use the withinLevels order as the order of the conditions.
                result.TrendContrasts = RmAnovaPostHocTester.ComputeTrendContrasts(D, sc, p, withinLevels, msErrorWithin, dfErrorWithin);
            }
        }

        // The Friedman test runs on every call that reaches this point, whatever follow-up option
        // was chosen, and writes directly into the result.
        RmAnovaPostHocTester.ComputeFriedmanTest(D, sc, p, withinLevels, result);

        // === Between-subject variance tests (if between factor exists) ===
        if (parameter.PerformVarianceTests && hasBetween && betweenLevels.Count >= 2)
        {
            try
            {
                // Compute per-subject average across conditions (for variance tests)
                var groupSubjectMeans = new double[betweenLevels.Count][];
                for (int g2 = 0; g2 < betweenLevels.Count; g2++)
                {
                    var means = new System.Collections.Generic.List<double>();
                    for (int i = 0; i < sc; i++)
                    {
                        if (D_group[i] == betweenLevels[g2])
                        {
                            double avg = 0;
                            for (int j = 0; j < p; j++) { avg += D[i, j]; }
                            means.Add(avg / p);
                        }
                    }
                    groupSubjectMeans[g2] = means.ToArray();
                }

                var varParam = new Dortetro.Analysis.VarianceTests.VarianceTestParameter
                {
                    Alpha = parameter.Alpha,
                    GroupArrays = groupSubjectMeans
                };
                var varManager = new Dortetro.Analysis.VarianceTests.VarianceTestManager();
                result.VarianceTestResult = varManager.PerformVarianceTest(varParam);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to perform variance homogeneity test"); }
        }

        // === Auto-applied sphericity decision (Mauchly p<alpha → need correction) ===
        if (string.Equals(parameter.SphericityCorrection, "Auto", System.StringComparison.OrdinalIgnoreCase)
            && p >= 3)
        {
            if (!result.SphericityViolated)
            {
                result.SphericityAutoDecision = "Sphericity assumed (Mauchly n.s.)";
            }
            else if (result.Epsilon_GG <= 0.75)
            {
                result.SphericityAutoDecision = $"Greenhouse-Geisser (ε = {result.Epsilon_GG:F3} ≤ 0.75)";
            }
            else
            {
                result.SphericityAutoDecision = $"Huynh-Feldt (ε = {result.Epsilon_GG:F3} > 0.75)";
            }
        }

        // === Effect-size confidence intervals ===
        double cl = parameter.ConfidenceLevel / 100.0;
        {
            // The within-effect eta-squared interval uses the GG-corrected dfs, consistent with
            // the corrected p-value.
            double gdfWithin = dfWithin * epsGG;
            double gdfError  = dfErrorWithin * epsGG;
            var (lo, hi) = StatisticalUtils.ComputeEtaSqCI(fWithin, gdfWithin, gdfError, cl);
            result.EtaSqCIWithinLower = lo;
            result.EtaSqCIWithinUpper = hi;

            // Post-hoc power at actually observed F and alpha
            if (parameter.PerformPowerAnalysis && fWithin > 0 && gdfWithin > 0 && gdfError > 0)
            {
                // The observed noncentrality is η²/(1 − η²) times the error df. Example: partial
                // η² 0.2 with 16 error df gives 0.25·16 = 4.
                double lambdaObs = (result.PartialEtaSqWithin / (1 - result.PartialEtaSqWithin)) * gdfError;
                result.PostHocPowerWithin = StatisticalUtils.FTestPower(gdfWithin, gdfError, lambdaObs, parameter.Alpha);
                // Partial eta squared is scanned upward in steps of 0.001 for the smallest value
                // that reaches 80% power at alpha. The minimum detectable effect stays unset if
                // none is found.
                for (double f2 = 0.001; f2 <= 1.0; f2 += 0.001)
                {
                    double l2 = f2 / (1 - f2) * gdfError;
                    if (StatisticalUtils.FTestPower(gdfWithin, gdfError, l2, parameter.Alpha) >= 0.80)
                    {
                        result.MDEWithin = f2; break;
                    }
                }
            }

            if (hasBetween && dfBetween > 0 && dfSubjectsWithinGroups > 0)
            {
                // The between interval uses the uncorrected dfs, because sphericity does not apply
                // to the between-subjects test.
                var ci = StatisticalUtils.ComputeEtaSqCI(fBetween, dfBetween, dfSubjectsWithinGroups, cl);
                result.EtaSqCIBetweenLower = ci.Lower;
                result.EtaSqCIBetweenUpper = ci.Upper;
                if (parameter.PerformPowerAnalysis && fBetween > 0)
                {
                    // The observed noncentrality follows the same η²/(1 − η²)·df rule, using the
                    // subjects-within-groups df.
                    double lobs2 = (result.PartialEtaSqBetween / (1 - result.PartialEtaSqBetween)) * dfSubjectsWithinGroups;
                    result.PostHocPowerBetween = StatisticalUtils.FTestPower(dfBetween, dfSubjectsWithinGroups, lobs2, parameter.Alpha);
                    for (double f2 = 0.001; f2 <= 1.0; f2 += 0.001)
                    {
                        double l2 = f2 / (1 - f2) * dfSubjectsWithinGroups;
                        if (StatisticalUtils.FTestPower(dfBetween, dfSubjectsWithinGroups, l2, parameter.Alpha) >= 0.80)
                        {
                            result.MDEBetween = f2; break;
                        }
                    }
                }
            }

            if (hasBetween && dfInteraction > 0 && dfErrorWithin > 0)
            {
                // The interaction interval and power use GG-scaled dfs, like the within effect.
                double gdfI = dfInteraction * epsGG;
                double gdfE2 = dfErrorWithin * epsGG;
                var ci = StatisticalUtils.ComputeEtaSqCI(fInteraction, gdfI, gdfE2, cl);
                result.EtaSqCIInteractionLower = ci.Lower;
                result.EtaSqCIInteractionUpper = ci.Upper;
                if (parameter.PerformPowerAnalysis && fInteraction > 0)
                {
                    double lobs2 = (result.PartialEtaSqInteraction / (1 - result.PartialEtaSqInteraction)) * gdfE2;
                    result.PostHocPowerInteraction = StatisticalUtils.FTestPower(gdfI, gdfE2, lobs2, parameter.Alpha);
                    for (double f2 = 0.001; f2 <= 1.0; f2 += 0.001)
                    {
                        double l2 = f2 / (1 - f2) * gdfE2;
                        if (StatisticalUtils.FTestPower(gdfI, gdfE2, l2, parameter.Alpha) >= 0.80)
                        {
                            result.MDEInteraction = f2; break;
                        }
                    }
                }
            }
        }

        // === Bayesian Bayes factors ===
        if (parameter.PerformBayesian)
        {
            // Every Bayes factor takes the total cell count sc·p as its sample size, alongside
            // each effect's F and dfs.
            result.BayesFactorWithin = StatisticalUtils.ComputeJZSBayesFactor(fWithin, dfWithin, dfErrorWithin, totalObs);
            if (hasBetween && dfBetween > 0)
            {
                result.BayesFactorBetween = StatisticalUtils.ComputeJZSBayesFactor(fBetween, dfBetween, dfSubjectsWithinGroups, totalObs);
            }
            if (hasBetween && dfInteraction > 0)
            {
                result.BayesFactorInteraction = StatisticalUtils.ComputeJZSBayesFactor(fInteraction, dfInteraction, dfErrorWithin, totalObs);
            }
        }

        // === Permutation F-test for within-subjects effect ===
        if (parameter.PerformPermutationF)
        {
            // The requested permutation count is kept within 1,000 to 100,000. Example: 500
            // becomes 1,000.
            int permN = System.Math.Clamp(parameter.PermutationN, 1000, 100000);
            result.PermutationCount = permN;
            result.PermutationPValueWithin = RmAnovaStatistics.ComputePermutationFWithin(D, sc, p, fWithin, permN);
        }

        // === Games-Howell between-subjects post-hoc ===
        if (hasBetween && betweenLevels.Count >= 2)
        {
            // Games-Howell compares groups using the matrix and the per-row group labels.
            result.GamesHowellBetween = RmAnovaPostHocTester.ComputeGamesHowellBetween(D, sc, p, D_group, betweenLevels);
        }

        // === Custom contrast coding ===
        if (!string.Equals(parameter.ContrastCoding, "None", System.StringComparison.OrdinalIgnoreCase))
        {
            // Contrasts run unless the coding is "None", compared without regard to case, and they
            // use the pooled within-subject error.
            result.ContrastResults = RmAnovaPostHocTester.ComputeContrastCoding(D, sc, p, withinLevels, parameter.ContrastCoding, msErrorWithin, dfErrorWithin);
        }

        // The warnings and the assumption summary read the finished result, so they come after all
        // the statistics are stored.
        result.ValidationWarnings = RmAnovaReporter.ComputeValidationWarnings(result, parameter, sc, p, hasBetween);
        result.AssumptionSummary = RmAnovaReporter.ComputeAssumptionSummary(result, parameter);

        if (parameter.ShowReproductionCode)
        {
            var (code, pyCode) = RmAnovaReporter.GenerateReproductionCode(parameter, result);
            result.RCode = code;
            result.PythonCode = pyCode;
        }

        // The extra post-hoc tests run last, because they read the error mean squares and dfs
        // already stored on the result.
        ComputeGenericPostHoc(parameter, result);

        // The logged count is the raw row count, not the number of complete cells used.
        _logger.LogAnalysisCompleted("RmAnova", numericVector.Length, result.FWithin, result.PValueWithin);
        return result;
    }

    /// <summary>
    /// REML variance components and likelihood statistics for RM-ANOVA.
    /// 
    /// The random-effects model for one-way RM-ANOVA is:
    ///   y_ij = μ + τ_j + u_i + ε_ij
    /// where u_i ~ N(0, σ²_u) is the random subject effect and ε_ij ~ N(0, σ²_e) is the residual.
    /// 
    /// REML variance components are estimated from the expected mean squares:
    ///   σ²_e = MSE (within-subject error)
    ///   σ²_u = (MS_S − MS_E) / k  (subject variance, truncated at zero)
    /// 
    /// The −2 log-likelihood (REML) is computed from the error and subject sums of squares
    /// and the variance components; a chi-square(1) matching test is performed for the
    /// subject variance component.
    /// 
    /// n = number of subjects, k = number of conditions
    /// f = n − 1, g = k − 1 (degrees of freedom)
    /// </summary>
    private static void ComputeREML(RmAnovaResult result, double[,] D, int n, int k, bool hasBetween,
        double SSSubjects, double SSError, double MSSubjects, double MSError,
        int dfWithin, int dfWithinError, double epsGG)
    {
        // ---- 1. REML variance components ----
        double sigma_e2 = MSError;   // Residual variance (REML: equals MSE)
        // The subject variance comes from the expected mean squares: E[MS_S] = σ²e + k·σ²u.
        // Example: MS_S 20, MSE 5 and k = 3 give 5. A negative estimate becomes 0.
        double sigma_u2 = System.Math.Max(0, (MSSubjects - MSError) / k);  // Subject variance, constrained to ≥ 0

        result.REML_ResidualVariance = sigma_e2;
        result.REML_ResidualSD = System.Math.Sqrt(sigma_e2);
        result.REML_SubjectVariance = sigma_u2;
        result.REML_SubjectSD = System.Math.Sqrt(sigma_u2);

        // ---- 2. REML-based main-effect F-test ----
        // Under a compound-symmetry error structure the REML condition-effect
        // F-test reduces to MSWithin / MSError.
        //
        // We store the REML F-statistic (same value) and corresponding df.
        double fREML = MSError > 0 ? result.MSWithin / MSError : 0;
        // The F is recomputed from the MSWithin already stored on the result, so it matches the
        // univariate within-subjects F.
        result.REML_FWithin = fREML;
        result.REML_DfNumerator = dfWithin;
        result.REML_DfDenominator = dfWithinError;

        // REML p-value for the within-subjects main effect
        if (dfWithin > 0 && dfWithinError > 0 && fREML > 0)
        {
            try
            {
                result.REML_PValueWithin = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(
                    dfWithin, dfWithinError).CumulativeDistribution(fREML);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute REML F-test p-value"); }

            // Greenhouse-Geisser-corrected REML F-test
            double gdfW = dfWithin * epsGG;
            double gdfE = dfWithinError * epsGG;
            result.REML_DfNumerator_GG = gdfW;
            result.REML_DfDenominator_GG = gdfE;
            try
            {
                result.REML_PValueWithin_GG = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(
                    gdfW, gdfE).CumulativeDistribution(fREML);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute REML GG-corrected p-value"); }
        }

        // ---- 3. REML likelihood ----
        // The −2 log-likelihood under REML is:
        //   −2L_REML = (n × k − k) × ln(2π) + (k−1)(n−1) × ln(σ²_e)
        //              + (n−1) × ln(σ²_e + k·σ²_u)
        //              + k × ln(n)
        //              + SS_error / σ²_e
        //              + SS_subjects / (σ²_e + k·σ²_u)
        double s = sigma_e2;
        // s2 is the variance of a subject mean scaled by k, that is σ²e + k·σ²u. It is the
        // denominator for the subject sum of squares.
        double s2 = sigma_e2 + k * sigma_u2;
        // Both variances must be positive before logarithms are taken. Otherwise no likelihood or
        // matching fields are set.
        if (s > 0 && s2 > 0)
        {
            double f = n - 1;
            double g = k - 1;

            // −2 log-likelihood (REML) — full form
            double neg2LL = (n * k - k) * System.Math.Log(2 * System.Math.PI)
                + (k - 1) * (n - 1) * System.Math.Log(s)
                + (n - 1) * System.Math.Log(s2)
                + k * System.Math.Log(n)
                + SSError / s
                + SSSubjects / s2;
            // Integer terms such as n·k − k are formed as ints before they multiply the logs.
            result.REML_Neg2LogLik = neg2LL;

            // Reduced model with a single pooled variance:
            // −2logL_REML_reduced = (nk−k)ln(2π) + (nk−k)*ln(MS_total) + k*ln(n) + (nk−k)
            double ssTotal = SSSubjects + SSError;
            // The reduced model pools subject and error SS over k(n − 1) df. Example: SS_S 40,
            // SS_E 20, k = 3, n = 11 give 60/30 = 2.
            double msTotal = ssTotal / (k * (n - 1));
            double neg2LLReduced = double.NaN;
            if (msTotal > 0)
            {
                neg2LLReduced = (n * k - k) * System.Math.Log(2 * System.Math.PI) // constant
                    + (n * k - k) * System.Math.Log(msTotal)
                    + k * System.Math.Log(n)
                    + (n * k - k); // SS_tot/MS_tot = n*k-k
                result.REML_Neg2LogLik_Reduced = neg2LLReduced;
            }

            // REML matching-procedure chi-square goodness-of-fit
            // χ² = (n−1) × [k * ln(MS_total) − (k−1) * ln(MSE) − ln(MS_subjects)]
            // Under H₀, χ² ~ χ²(1)
            if (sigma_u2 > 0 && MSSubjects > 0 && MSError > 0 && msTotal > 0)
            {
                // The matching statistic compares the pooled log variance with the separate error
                // and subject log variances. It is scaled by n − 1 and clamped at 0 below, and
                // referred to χ² with 1 df.
                double chiStatistic = f * (k * System.Math.Log(msTotal)
                    - g * System.Math.Log(MSError)
                    - System.Math.Log(MSSubjects));

                if (chiStatistic < 0) { chiStatistic = 0; }
                result.REML_MatchingChi2 = chiStatistic;
                result.REML_MatchingDf = 1;
                try
                {
                    result.REML_MatchingPValue = 1 - new MathNet.Numerics.Distributions.ChiSquared(1).CumulativeDistribution(chiStatistic);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "REML matching p-value computation failed");
                    result.REML_MatchingPValue = double.NaN;
                }
            }
            else if (sigma_u2 <= 0)
            {
                // If subject variance estimate is zero, matching test is degenerate
                result.REML_MatchingChi2 = 0;
                result.REML_MatchingDf = 1;
                result.REML_MatchingPValue = 1.0;
            }
        }
    }

    /// <summary>
    /// Computes each requested extra post-hoc test and stores the result under its key.
    /// Skipped (no entry) when:
    ///   * no registered test supports the requested effect,
    ///   * fewer than 2 cells are available,
    ///   * an effect involving the between factor is requested without one.
    /// </summary>
    private static void ComputeGenericPostHoc(RmAnovaParameter parameter, RmAnovaResult result)
    {
        // Nothing is computed unless extra tests were requested and the raw value and within
        // arrays are present and non-empty.
        if (parameter.ExtraPostHoc == null || parameter.ExtraPostHoc.Count == 0) { return; }
        if (parameter.NumericVector == null || parameter.WithinFactorData == null) { return; }
        if (parameter.NumericVector.Length == 0) { return; }

        // This between flag is worked out from the parameter alone: a non-empty name and a data
        // array of matching length. It does not require two levels, so it can differ from the flag
        // in PerformRmAnova.
        bool hasBetween = !string.IsNullOrEmpty(parameter.BetweenFactorName)
                          && parameter.BetweenFactorData is { Length: > 0 }
                          && parameter.BetweenFactorData.Length == parameter.NumericVector.Length;
        // Factor index 0 is the within factor and index 1 the between factor, so the factor count
        // tells the test which effects exist.
        int baseFactorCount = hasBetween ? 2 : 1;

        // Duplicate requested keys are removed, using the key type's own equality, so each test
        // and effect runs once.
        foreach (Dortetro.Analysis.MultipleComparisons.PostHocKey key in System.Linq.Enumerable.Distinct<Dortetro.Analysis.MultipleComparisons.PostHocKey>(parameter.ExtraPostHoc))
        {
            IPostHocTest? test = Dortetro.Analysis.MultipleComparisons.PostHocRegistry.GetById(key.TestId);
            if (test == null) { continue; }
            if (!test.SupportsEffect(baseFactorCount, key.Effect)) { continue; }

            // Effects involving the between factor require one.
            if (!hasBetween && key.Effect.FactorIndices.Any(i => i >= 1)) { continue; }

            // Cells are built from the raw rows, so they include subjects with missing conditions
            // and values without the log transform.
            Dictionary<string, double[]> cellGroups = CollapseCellsToEffectRm(parameter, key.Effect, hasBetween);
            if (cellGroups.Count < 2) { continue; }

            // Error term:
            //  * between-only effect → MS_subjects_within_groups
            //  * otherwise → within-subjects error MS
            bool isPureBetween = key.Effect.FactorIndices.Count == 1 && key.Effect.FactorIndices[0] == 1;
            double mse = isPureBetween ? result.MSSubjectsWithinGroups : result.MSWithinError;
            int df = isPureBetween ? result.DfSubjectsWithinGroups : result.DfWithinError;
            // Parametric tests need a positive error MS and at least 2 df. Nonparametric tests run
            // without that check.
            if (!test.IsNonParametric && (double.IsNaN(mse) || mse <= 0 || df < 2)) { continue; }

            var input = new PostHocInput
            {
                CellGroups = cellGroups,
                PooledMSE = mse,
                ResidualDf = df,
                Alpha = parameter.Alpha,
                ControlLabel = null
            };

            try
            {
                PostHocTable table = test.Compute(input);
                // The stored table keeps the test's id and rows but takes its Effect from the
                // requested key.
                result.PostHocResults[key] = new PostHocTable
                {
                    TestId = table.TestId,
                    Effect = key.Effect,
                    Rows = table.Rows
                };
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "RmAnova post-hoc {Key} failed", key);
            }
        }
    }

    /// <summary>
    /// Groups the raw values by the labels of the effect's factors. Example: rows (T1, A, 3), (T1,
    /// A, 5), (T2, B, 4) give {T1: [3, 5], T2: [4]} for effect [0], and {"T1|A": [3, 5], "T2|B":
    /// [4]} for effect [0, 1].
    /// </summary>
    private static Dictionary<string, double[]> CollapseCellsToEffectRm(
        RmAnovaParameter parameter,
        EffectId effect,
        bool hasBetween)
    {
        double[] values = parameter.NumericVector!;
        string[] within = parameter.WithinFactorData!;
        string[]? between = hasBetween ? parameter.BetweenFactorData : null;
        IReadOnlyList<int> idxs = effect.FactorIndices;

        var groups = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        for (int i = 0; i < values.Length; i++)
        {
            string key;
            if (idxs.Count == 1)
            {
                // A single index other than 0 selects the between label. When no between array is
                // in use, the key is an empty string.
                key = idxs[0] == 0 ? within[i] : (between != null ? between[i] : "");
            }
            else
            {
                // Effects with two or more indices are keyed as "within|between", the same
                // separator used for the cell means.
                key = within[i] + "|" + (between != null ? between[i] : "");
            }
            if (!groups.TryGetValue(key, out var list))
            {
                groups[key] = list = new List<double>();
            }
            list.Add(values[i]);
        }
        // The lists are copied into arrays, and the new dictionary keeps ordinal key comparison.
        return groups.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray(), StringComparer.Ordinal);
    }
}
