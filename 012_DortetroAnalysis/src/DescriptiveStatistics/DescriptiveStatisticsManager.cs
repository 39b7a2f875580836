/*
 * Computes descriptive statistics for numeric data columns, either whole or split by a group
 * column, and then adds pairwise group effect sizes, Levene tests, Pearson and Spearman
 * correlation matrices, missing-value and assumption summaries, R and Python reproduction scripts,
 * and frequency and cross-tab tables for categorical columns. PerformDescriptiveStatistics is the
 * entry point. It drops NaN values per column, and per group when grouping, and passes each subset
 * to CalculateDescriptives, which fills one result entry through the static helpers below. The
 * summary sections read entries already stored in the result, so they must run after the
 * per-column loops. Rows are matched across the data columns and the group column by index, and
 * each loop stops at the shorter list.
 */
using System.Globalization;
using System.Text;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.NormalDistributionTests;

namespace Dortetro.Analysis.DescriptiveStatistics;

/// <summary>
/// Performs comprehensive descriptive statistics: central tendency, dispersion,
/// location, percentiles, skewness, kurtosis, outlier detection,
/// Shapiro-Wilk normality test, confidence intervals, and optional group-wise analysis.
/// </summary>
public class DescriptiveStatisticsManager
{
    /// <summary>
    /// Holds no instance state; each call to PerformDescriptiveStatistics builds a fresh result,
    /// and the class's only field is the static logger that the helpers' catch blocks write to.
    /// </summary>
    public DescriptiveStatisticsManager()
    {
    }

    /// <summary>
    /// Builds one result entry per column, or per column and group, then fills the optional
    /// sections. Each later section reads values computed earlier, so the order of the blocks below
    /// matters: comparisons and Levene tests come before the assumption summary that reports them,
    /// and every entry exists before the omnibus table is assembled.
    /// </summary>
    public DescriptiveStatisticsResult
        PerformDescriptiveStatistics(DescriptiveStatisticsParameter parameter)
    {
        var result = new DescriptiveStatisticsResult();

        // A null or empty group column sends the call down the ungrouped branch, so an empty list
        // is treated the same as no grouping.
        if (parameter.GroupColumn is { Count: > 0 })
        {
            // Null or empty labels are not filtered out here, unlike in the categorical code, so
            // they form their own group. The order of result.Groups decides which group becomes
            // Group1 in each comparison, and therefore the sign of Cohen's d and of Welch's t.
            var groups = parameter.GroupColumn.Distinct().ToList();
            foreach (var group in groups)
            {
                result.Groups.Add(group);
                // Extra names or extra columns beyond the shorter list are ignored. A null
                // DataColumns gives a count of zero, so the group is still recorded in Groups but
                // gets no entries.
                var colCount = Math.Min(parameter.DataColumnNames.Count,
                    parameter.DataColumns?.Count ?? 0);

                for (var i = 0; i < colCount; i++)
                {
                    var entry = new DescriptiveStatisticsResultEntry
                    {
                        ColumnName = parameter.DataColumnNames[i],
                        GroupName = group
                    };

                    var data = new List<double>();
                    var dataRowIndices = new List<int>();
                    var dataCol = parameter.DataColumns![i];
                    // Rows past the end of either the group column or this data column are never
                    // read. For example, a 10-row group column with an 8-row data column uses rows
                    // 0 to 7.
                    var n = Math.Min(parameter.GroupColumn.Count, dataCol.Count);
                    for (var j = 0; j < n; j++)
                    {
                        if (parameter.GroupColumn[j] != group)
                        {
                            continue;
                        }

                        var val = dataCol[j];
                        // NaN stands for a missing value and is dropped, while dataRowIndices
                        // keeps the original row number j. This lets histogram bins point back to
                        // dataset rows even after rows have been removed.
                        if (double.IsNaN(val))
                        {
                            continue;
                        }

                        data.Add(val);
                        dataRowIndices.Add(j);
                    }

                    // CalculateDescriptives looks up NMissing by column name only, so every
                    // group's entry for a column receives the same column-level missing count
                    // rather than a per-group one.
                    CalculateDescriptives(entry, data, parameter, dataRowIndices);
                    result.ResultEntries.Add(entry);
                    // Stores the NaN-free values under a key made of the column name followed by
                    // the group name, so that each group's values can be found again later.
                    result.RawData[entry.ColumnName + entry.GroupName] = data.ToArray();
                }
            }
        }
        else
        {
            // Ungrouped path: one entry per column, using every non-NaN row of that column.
            var colCount = Math.Min(parameter.DataColumnNames.Count,
                parameter.DataColumns?.Count ?? 0);
            for (var i = 0; i < colCount; i++)
            {
                var entry = new DescriptiveStatisticsResultEntry
                {
                    ColumnName = parameter.DataColumnNames[i]
                };

                var data = new List<double>();
                var dataRowIndices = new List<int>();
                var dataCol = parameter.DataColumns![i];
                for (var j = 0; j < dataCol.Count; j++)
                {
                    var val = dataCol[j];
                    if (double.IsNaN(val))
                    {
                        continue;
                    }

                    data.Add(val);
                    dataRowIndices.Add(j);
                }

                CalculateDescriptives(entry, data, parameter, dataRowIndices);
                result.ResultEntries.Add(entry);
                // Same key scheme as the grouped branch; here the entry's GroupName is left unset.
                result.RawData[entry.ColumnName + entry.GroupName] = data.ToArray();
            }
        }

        // ── Group comparison metrics ─────────────────────────────────────
        if (result.Groups.Count >= 2)
        {
            // Each group's non-NaN values are gathered again, without row indices, using the same
            // row matching and NaN filtering as the grouped branch above.
            for (var ci = 0; ci < Math.Min(parameter.DataColumnNames.Count, parameter.DataColumns?.Count ?? 0); ci++)
            {
                var colName = parameter.DataColumnNames[ci];
                var groupData = new Dictionary<string, List<double>>();
                foreach (var g in result.Groups)
                {
                    var data = new List<double>();
                    var n = Math.Min(parameter.GroupColumn!.Count,
                        parameter.DataColumns![ci].Count);
                    for (var j = 0; j < n; j++)
                    {
                        if (parameter.GroupColumn[j] == g)
                        {
                            var val = parameter.DataColumns![ci][j];
                            if (!double.IsNaN(val))
                            {
                                data.Add(val);
                            }
                        }
                    }

                    groupData[g] = data;
                }

                // Generate all pairwise comparisons
                for (var gi = 0; gi < result.Groups.Count; gi++)
                {
                    for (var gj = gi + 1; gj < result.Groups.Count; gj++)
                    {
                        var g1n = result.Groups[gi];
                        var g2n = result.Groups[gj];
                        var d1 = groupData[g1n];
                        var d2 = groupData[g2n];
                        // A pair in which either group has fewer than two values gets no
                        // comparison entry at all, because a sample SD needs at least two values.
                        if (d1.Count < 2 || d2.Count < 2)
                        {
                            continue;
                        }

                        var m1 = d1.Average();
                        var m2 = d2.Average();
                        // MathNet's StandardDeviation is the sample SD, with an n − 1 denominator,
                        // which matches the pooled-variance weights used below.
                        var sd1 = MathNet.Numerics.Statistics.Statistics.StandardDeviation(d1);
                        var sd2 = MathNet.Numerics.Statistics.Statistics.StandardDeviation(d2);
                        var n1 = d1.Count;
                        var n2 = d2.Count;

                        // Pooled SD for Cohen's d
                        var sp = Math.Sqrt(((n1 - 1) * sd1 * sd1 + (n2 - 1) * sd2 * sd2) / (n1 + n2 - 2));
                        // The pooled SD is zero only when both groups are constant. d is then NaN,
                        // and the d confidence interval computed below also becomes NaN.
                        var cd = sp > 0 ? (m1 - m2) / sp : double.NaN;

                        var ge = new GroupComparisonEntry
                        {
                            ColumnName = colName,
                            Group1 = g1n,
                            Group2 = g2n,
                            CohensD = cd
                        };

                        // ── Welch's t-test ───────────────────────────
                        var welchSe = Math.Sqrt(sd1 * sd1 / n1 + sd2 * sd2 / n2);
                        // welchSe is zero only when both groups have zero variance. In that case
                        // WelchT, WelchDf and WelchP keep their default values.
                        if (welchSe > 0)
                        {
                            ge.WelchT = (m1 - m2) / welchSe;
                            var a = sd1 * sd1 / n1;
                            var b = sd2 * sd2 / n2;
                            // Welch–Satterthwaite degrees of freedom. Example: sd1 = 2 and sd2 = 1
                            // with n1 = n2 = 5 give a = 0.8 and b = 0.2, so df = 1 / (0.64/4 +
                            // 0.04/4) = 1/0.17 ≈ 5.88. If one variance is zero, the df reduces to
                            // the other group's n − 1.
                            ge.WelchDf = (a + b) * (a + b) / (a * a / (n1 - 1) + b * b / (n2 - 1));
                            if (ge.WelchDf > 0)
                            {
                                var tDist = new StudentT(0, 1, ge.WelchDf);
                                // Two-sided p-value: twice the upper-tail area beyond |t|.
                                ge.WelchP = 2 * (1 - tDist.CumulativeDistribution(Math.Abs(ge.WelchT)));
                            }
                        }

                        // ── Cohen's d confidence interval ────────────
                        var seD = Math.Sqrt((double)(n1 + n2) / (n1 * n2) + cd * cd / (2.0 * (n1 + n2)));
                        // The multiplier is fixed at 1.96, so this interval is 95% whatever
                        // ConfidenceLevel is set to.
                        ge.CohensDCILo = cd - 1.96 * seD;
                        ge.CohensDCIHi = cd + 1.96 * seD;

                        // ── Cliff's delta ────────────────────────────
                        int dominance = 0, subordinance = 0;
                        // Compares every value in group 1 with every value in group 2, which costs
                        // n1 × n2 steps. Ties count toward neither tally, so the delta lies in
                        // [−1, 1]. Example: d1 = {1, 3} and d2 = {2} give dominance 1 and
                        // subordinance 1, so the delta is 0.
                        foreach (var a in d1)
                        {
                            foreach (var b in d2)
                            {
                                if (a > b)
                                {
                                    dominance++;
                                }
                                else if (a < b)
                                {
                                    subordinance++;
                                }
                            }
                        }

                        ge.CliffsDelta = (double)(dominance - subordinance) / (n1 * n2);

                        // ── Rank biserial correlation ────────────────
                        var combinedLen = n1 + n2;
                        // Pools both groups into one array and labels each value 0 or 1, so that
                        // the group labels follow their values through the sort.
                        var combinedVals = new double[combinedLen];
                        var combinedGroups = new int[combinedLen];
                        for (var k = 0; k < n1; k++)
                        {
                            combinedVals[k] = d1[k];
                            combinedGroups[k] = 0;
                        }

                        for (var k = 0; k < n2; k++)
                        {
                            combinedVals[n1 + k] = d2[k];
                            combinedGroups[n1 + k] = 1;
                        }

                        // Sort combined by value (keep group labels)
                        Array.Sort(combinedVals, combinedGroups);
                        // Compute typical ranks with tie handling
                        var ranks = new double[combinedLen];
                        var i = 0;
                        while (i < combinedLen)
                        {
                            var j = i;
                            while (j < combinedLen - 1 && combinedVals[j + 1] == combinedVals[i])
                            {
                                j++;
                            }

                            // Tied runs share the average of their 1-based positions. Example:
                            // sorted values {2, 5, 5, 7} get ranks 1, 2.5, 2.5 and 4.
                            var rank = (i + 1 + j + 1) / 2.0;
                            for (var k = i; k <= j; k++)
                            {
                                ranks[k] = rank;
                            }

                            i = j + 1;
                        }

                        var r1 = 0.0;
                        for (var k = 0; k < combinedLen; k++)
                        {
                            if (combinedGroups[k] == 0)
                            {
                                r1 += ranks[k];
                            }
                        }

                        // U is group 1's rank sum minus its smallest possible rank sum. With
                        // midranks it counts the pairs where group 1 is larger plus half of the
                        // ties, so 2U/(n1·n2) − 1 comes out equal to the Cliff's delta above.
                        // Example: d1 = {3, 1} and d2 = {2} give r1 = 4 and U = 1, so the result
                        // is 0.
                        var u = r1 - (n1 * (n1 + 1.0) / 2.0);
                        ge.RankBiserial = 2.0 * u / (n1 * n2) - 1.0;

                        result.GroupComparisons.Add(ge);
                    }
                }

                // Levene's test for homogeneity of variances
                {
                    // All groups for this column enter one Levene test. If any group has fewer
                    // than two values, no Levene entry is added for the column.
                    var groupArrays = new double[result.Groups.Count][];
                    for (var gi = 0; gi < result.Groups.Count; gi++)
                    {
                        groupArrays[gi] = groupData[result.Groups[gi]].ToArray();
                    }

                    if (groupArrays.All(g => g.Length >= 2))
                    {
                        var levene = CalculateLeveneTest(groupArrays);
                        levene.ColumnName = colName;
                        result.LeveneTests.Add(levene);
                    }
                }
            }
        }

        // Correlation matrix (for multiple data columns)
        if (parameter.DataColumnNames is { Count: > 0 })
        {
            // Column names are copied whenever present, independent of the correlation option, so
            // consumers can label matrix rows and other outputs.
            result.DataColumnNames = parameter.DataColumnNames.ToList();
        }

        // The matrix size comes from DataColumns.Count, not from the number of names, and at least
        // two columns are required.
        if (parameter.ShowCorrelationMatrix && parameter.DataColumns is { Count: >= 2 })
        {
            var k = parameter.DataColumns.Count;
            result.CorrelationMatrix = new double[k, k];
            result.SpearmanMatrix = new double[k, k];
            result.CorrelationPValues = new double[k, k];

            // Diagonal is 1.0 for both Pearson and Spearman; zero for p-values
            // (a variable is perfectly correlated with itself, so the test is trivially significant).
            // Cache: per-column NaN presence and shared rank vectors.
            var hasNaN = new bool[k];
            for (var i = 0; i < k; i++)
            {
                // NaN presence is checked once per column and reused for every pair that includes
                // that column.
                hasNaN[i] = parameter.DataColumns[i].Any(double.IsNaN);
            }

            // Ranks are filled lazily and only on the fast path, where whole-column ranks are
            // valid because no rows are dropped. Pairwise-filtered ranks are computed fresh for
            // each pair and are never cached.
            var rankCache = new double[k][];

            for (var i = 0; i < k; i++)
            {
                result.CorrelationMatrix[i, i] = 1.0;
                result.SpearmanMatrix[i, i] = 1.0;
                result.CorrelationPValues[i, i] = 0.0;

                for (var j = i + 1; j < k; j++)
                {
                    var colI = parameter.DataColumns[i];
                    var colJ = parameter.DataColumns[j];

                    // Fast path: no NaN in either column (and equal lengths) — reuse full arrays
                    // for Spearman and use whole-column Pearson. Otherwise compute pair-wise filter.
                    IList<double> xArr;
                    IList<double> yArr;
                    double[] rankX;
                    double[] rankY;

                    // The fast path also needs equal lengths. Otherwise the lists are trimmed to
                    // the shorter one in the filtered branch, even when they contain no NaN.
                    if (!hasNaN[i] && !hasNaN[j] && colI.Count == colJ.Count)
                    {
                        xArr = colI;
                        yArr = colJ;
                        rankX = rankCache[i] ?? (rankCache[i] = ComputeRanks(colI));
                        rankY = rankCache[j] ?? (rankCache[j] = ComputeRanks(colJ));
                    }
                    else
                    {
                        // Pair-wise NaN deletion (pre-sized for worst case)
                        var pairMax = Math.Min(colI.Count, colJ.Count);
                        // Each pair keeps only the rows where both values are present, so
                        // different cells of the matrix can rest on different N.
                        var xFiltered = new List<double>(pairMax);
                        var yFiltered = new List<double>(pairMax);
                        for (var idx = 0; idx < pairMax; idx++)
                        {
                            if (!double.IsNaN(colI[idx]) && !double.IsNaN(colJ[idx]))
                            {
                                xFiltered.Add(colI[idx]);
                                yFiltered.Add(colJ[idx]);
                            }
                        }

                        xArr = xFiltered;
                        yArr = yFiltered;
                        // With fewer than three complete pairs, the rank arrays are left empty.
                        // They are never used, because n < 3 makes rho NaN below.
                        rankX = xFiltered.Count >= 3 ? ComputeRanks(xFiltered) : [];
                        rankY = yFiltered.Count >= 3 ? ComputeRanks(yFiltered) : [];
                    }

                    var n = Math.Min(xArr.Count, yArr.Count);
                    // Spearman's rho is computed as Pearson's r on the midranks. Fewer than three
                    // pairs gives NaN for both coefficients.
                    var r = n >= 3 ? PearsonCorrelation(xArr, yArr) : double.NaN;
                    var rho = n >= 3 ? PearsonCorrelation(rankX, rankY) : double.NaN;

                    // Constant variables → suppress correlation (upstream R/Python: NA).
                    // PearsonCorrelation returns 0 for a zero-variance column, which would
                    // otherwise be reported as a real correlation.
                    if (n >= 3 && (HasZeroVariance(xArr) || HasZeroVariance(yArr)))
                    {
                        // Clearing both coefficients also makes the p-value below NaN, because
                        // that branch keys on r.
                        r = double.NaN;
                        rho = double.NaN;
                    }

                    // p-value for r via t-distribution
                    double p;
                    if (double.IsNaN(r))
                    {
                        p = double.NaN;
                    }
                    else if (Math.Abs(r) >= 1.0)
                    {
                        // Perfect correlation → p = 0
                        p = 0.0;
                    }
                    else
                    {
                        // t = r·√((n − 2)/(1 − r²)). Example: r = 0.5 and n = 12 give t = 0.5 ×
                        // √(10/0.75) ≈ 1.83 with 10 df. Only Pearson's r gets a p-value; the
                        // Spearman matrix has none.
                        var t = r * Math.Sqrt((n - 2.0) / (1.0 - r * r));
                        var tDist = new StudentT(0, 1, n - 2);
                        p = 2 * (1 - tDist.CumulativeDistribution(Math.Abs(t)));
                    }

                    // Both triangles are written, so each matrix is symmetric and can be read in
                    // either index order.
                    result.CorrelationMatrix[i, j] = r;
                    result.CorrelationMatrix[j, i] = r;
                    result.SpearmanMatrix[i, j] = rho;
                    result.SpearmanMatrix[j, i] = rho;
                    result.CorrelationPValues[i, j] = p;
                    result.CorrelationPValues[j, i] = p;
                }
            }
        }

        // Missing value diagnostics
        if (parameter.ShowMissingDiagnostics && parameter.MissingValues != null)
        {
            // One diagnostic row per column name. Absent totals or missing counts default to 0,
            // and the percentage is 0 when the total is 0. Example: 5 missing out of 50 gives 10%.
            result.MissingDiagnostics = [];
            foreach (var colName in parameter.DataColumnNames)
            {
                var total = parameter.TotalObservations.TryGetValue(colName, out var t) ? t : 0;
                var missing = parameter.MissingValues.TryGetValue(colName, out var m) ? m : 0;
                var pct = total > 0 ? (double)missing / total * 100 : 0;
                result.MissingDiagnostics.Add((colName, total, missing, pct));
            }

            // Listwise N = row count of the first data column
            if (parameter.DataColumns is { Count: > 0 })
            {
                // Counts every row of the first column, NaN rows included.
                result.ListwiseN = parameter.DataColumns[0].Count;
            }
        }

        // Assumption checking summary
        if (parameter.ShowAssumptionSummary)
        {
            // The summary reads ResultEntries and LeveneTests, so it has to run after the
            // per-column loop and the group comparisons above.
            result.AssumptionSummary = GenerateAssumptionSummary(result, parameter);
        }

        // SPSS-style omnibus table
        if (parameter.ShowOmnibusSummary)
        {
            result.OmnibusSummary = [];
            foreach (var entry in result.ResultEntries)
            {
                // One row per entry, with a null group name shown as an empty string. The last
                // three values (kurtosis, Shapiro–Wilk p as NaN when the test did not run, and
                // total outliers) sit in a nested tuple.
                result.OmnibusSummary.Add((
                    entry.ColumnName,
                    entry.GroupName ?? "",
                    entry.N,
                    entry.Mean,
                    entry.SD,
                    entry.Median,
                    entry.Skewness,
                    (entry.Kurtosis,
                        entry.ShapiroWilkPerformed ? entry.ShapiroWilkPValue : double.NaN,
                        entry.OutliersMild + entry.OutliersExtreme)));
            }
        }

        // Reproduction code (R and Python)
        if (parameter.ShowReproductionCode)
        {
            // Both scripts are built from the parameter alone, not from computed results, so they
            // reflect the selected columns and the reference value.
            result.RCode = GenerateRCode(parameter);
            result.PythonCode = GeneratePythonCode(parameter);
        }

        // ── Categorical column frequency tables ──────────────────────────
        ComputeCategoricalEntries(parameter, result);

        // ── Cross-tabulation: each categorical × group column ────────────
        ComputeCrossTabs(parameter, result);

        return result;
    }

    /// <summary>
    /// Build a <see cref="DescriptiveCategoricalEntry"/> per (categorical column × group) combination:
    /// frequency table with N / Pct / CumulativePct / RowIndices, plus Mode and LevelCount.
    /// <para>When no grouping column is provided, one ungrouped entry per column with <c>GroupName = ""</c>.
    /// Missing/empty values are counted in NMissing and excluded from the frequency table.</para>
    /// </summary>
    internal static void ComputeCategoricalEntries(DescriptiveStatisticsParameter parameter, DescriptiveStatisticsResult result)
    {
        // Nothing is produced unless at least one categorical column name is given and the column
        // dictionary exists.
        if (parameter.CategoricalDataColumnNames is not { Count: > 0 })
        {
            return;
        }

        if (parameter.CategoricalDataColumns == null)
        {
            return;
        }

        var hasGrouping = parameter.GroupColumn is { Count: > 0 };
        // Unlike the numeric branch, null or empty group labels are excluded here. Without
        // grouping, a single empty-string group stands for the whole column.
        var groupNames = hasGrouping
            ? parameter.GroupColumn!.Where(g => !string.IsNullOrEmpty(g)).Distinct().ToList()
            : [string.Empty];

        foreach (var colName in parameter.CategoricalDataColumnNames)
        {
            // Names with no matching column, or with a null column, are skipped silently.
            if (!parameter.CategoricalDataColumns.TryGetValue(colName, out var colValues) || colValues == null)
            {
                continue;
            }

            foreach (var group in groupNames)
            {
                var entry = new DescriptiveCategoricalEntry { ColumnName = colName, GroupName = group };
                // Fills one entry with counts, modes and the frequency table for the rows of this
                // group.
                PopulateCategoricalEntry(entry, colValues, parameter.GroupColumn, group, hasGrouping);
                result.CategoricalResultEntries.Add(entry);
            }
        }
    }

    /// <summary>
    /// Scans the rows once. In grouped mode it keeps only the rows whose label equals groupFilter,
    /// then counts levels with ordinal, case-sensitive keys, so "a" and "A" are separate levels.
    /// Levels keep the order in which they first appear rather than being sorted.
    /// </summary>
    private static void PopulateCategoricalEntry(
        DescriptiveCategoricalEntry entry,
        List<string> values,
        List<string>? groupColumn,
        string groupFilter,
        bool grouped)
    {
        var firstSeenOrder = new List<string>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var rowsByLevel = new Dictionary<string, List<int>>(StringComparer.Ordinal);

        var nonMissingTotal = 0;
        var missing = 0;

        for (var r = 0; r < values.Count; r++)
        {
            if (grouped)
            {
                // Rows beyond the end of the group column cannot be assigned to a group, so the
                // scan stops there.
                if (r >= groupColumn!.Count)
                {
                    break;
                }

                if (groupColumn[r] != groupFilter)
                {
                    continue;
                }
            }

            var value = values[r];
            // Null and empty strings count as missing and are left out of N, the levels and the
            // percentages.
            if (string.IsNullOrEmpty(value))
            {
                missing++;
                continue;
            }

            nonMissingTotal++;
            // The first time a level is seen, it is recorded in firstSeenOrder and given an empty
            // row list. That order later drives both the mode list and the row order of the table.
            if (!counts.TryGetValue(value, out var c))
            {
                c = 0;
                firstSeenOrder.Add(value);
                rowsByLevel[value] = [];
            }

            counts[value] = c + 1;
            rowsByLevel[value].Add(r);
        }

        entry.N = nonMissingTotal;
        entry.NMissing = missing;
        entry.NTotal = nonMissingTotal + missing;
        entry.LevelCount = firstSeenOrder.Count;

        // Mode(s): highest count, tie-break = first seen order
        var maxCount = 0;
        // Every level tied at the highest count becomes a mode, listed in first-seen order.
        // maxCount stays 0 only when there are no non-missing values, which leaves Modes empty.
        foreach (var kv in counts.Values)
        {
            if (kv > maxCount)
            {
                maxCount = kv;
            }
        }

        if (maxCount > 0)
        {
            foreach (var level in firstSeenOrder)
            {
                if (counts[level] == maxCount)
                {
                    entry.Modes.Add(level);
                }
            }
        }

        // With no non-missing values, N, NMissing and LevelCount are already set but the frequency
        // table stays empty, which avoids dividing by zero.
        if (nonMissingTotal == 0)
        {
            return;
        }

        var cumulative = 0.0;
        foreach (var level in firstSeenOrder)
        {
            var n = counts[level];
            // Percentages use non-missing rows as the denominator. Example: counts a = 3 and b = 1
            // give 75% and 25%, with cumulative values 75 and 100, the last subject to floating
            // rounding.
            var pct = (double)n / nonMissingTotal * 100;
            cumulative += pct;
            entry.Rows.Add(new FrequencyRow
            {
                Level = level,
                N = n,
                Pct = pct,
                CumulativePct = cumulative,
                RowIndices = rowsByLevel.TryGetValue(level, out var rows) ? rows.ToArray() : null
            });
        }
    }

    /// <summary>
    /// Compute a cross-tabulation for each categorical column × group column pair.
    /// Rows = categorical column levels; Columns = group column levels.
    /// </summary>
    internal static void ComputeCrossTabs(DescriptiveStatisticsParameter parameter, DescriptiveStatisticsResult result)
    {
        // A cross-tab also needs a group column name, because it becomes the ColumnVariable label.
        if (parameter.CategoricalDataColumnNames is not { Count: > 0 } ||
            parameter.CategoricalDataColumns == null ||
            parameter.GroupColumn is not { Count: > 0 } ||
            string.IsNullOrEmpty(parameter.GroupColumnName))
        {
            return;
        }

        var colLevels = new List<string>();
        var colMap = new Dictionary<string, int>(StringComparer.Ordinal);
        // Column levels come from the whole group column in first-seen order, skipping empty
        // labels. The same list object is shared by every cross-tab built below.
        for (var j = 0; j < parameter.GroupColumn.Count; j++)
        {
            var g = parameter.GroupColumn[j];
            if (!string.IsNullOrEmpty(g) && !colMap.ContainsKey(g))
            {
                colMap[g] = colLevels.Count;
                colLevels.Add(g);
            }
        }

        if (colLevels.Count == 0)
        {
            return;
        }

        foreach (var colName in parameter.CategoricalDataColumnNames)
        {
            if (!parameter.CategoricalDataColumns.TryGetValue(colName, out var colValues) || colValues == null)
            {
                continue;
            }

            var rowLevels = new List<string>();
            var rowMap = new Dictionary<string, int>(StringComparer.Ordinal);
            // Only rows present in both lists are tabulated.
            var n = Math.Min(colValues.Count, parameter.GroupColumn.Count);
            for (var i = 0; i < n; i++)
            {
                var v = colValues[i];
                // Row levels come from the non-empty values within those rows, in first-seen
                // order.
                if (!string.IsNullOrEmpty(v) && !rowMap.ContainsKey(v))
                {
                    rowMap[v] = rowLevels.Count;
                    rowLevels.Add(v);
                }
            }

            if (rowLevels.Count == 0)
            {
                continue;
            }

            var nRows = rowLevels.Count;
            var nCols = colLevels.Count;
            var cellCounts = new int[nRows, nCols];
            var rowTotals = new int[nRows];
            var colTotals = new int[nCols];
            var grandTotal = 0;

            for (var i = 0; i < n; i++)
            {
                var v = colValues[i];
                var g = parameter.GroupColumn[i];
                // A row missing either value is left out of the cells and all totals, so
                // GrandTotal can be smaller than n.
                if (string.IsNullOrEmpty(v) || string.IsNullOrEmpty(g))
                {
                    continue;
                }

                // Both lookups succeed for every non-empty pair, because the two maps were built
                // from these same rows.
                if (rowMap.TryGetValue(v, out var ri) && colMap.TryGetValue(g, out var ci))
                {
                    cellCounts[ri, ci]++;
                    rowTotals[ri]++;
                    colTotals[ci]++;
                    grandTotal++;
                }
            }

            result.CrossTabResults.Add(new DescriptiveCrossTab
            {
                RowVariable = colName,
                ColumnVariable = parameter.GroupColumnName!,
                RowLevels = rowLevels,
                ColumnLevels = colLevels,
                CellCounts = cellCounts,
                RowTotals = rowTotals,
                ColumnTotals = colTotals,
                GrandTotal = grandTotal
            });
        }
    }

    /// <summary>
    /// Levene's test for homogeneity of variances: uses median-centered absolute deviations (Z)
    /// and computes the F-statistic from a group-mean ANOVA on Z.
    /// </summary>
    private static LeveneTestEntry CalculateLeveneTest(double[][] groupArrays)
    {
        // Takes absolute deviations from each group's median, then runs a one-way ANOVA on those
        // deviations. Each group is expected to hold at least two values, which the caller checks.
        var numGroups = groupArrays.Length;
        var totalN = groupArrays.Sum(g => g.Length);

        // Step 1: compute group medians and Z_ij = |X_ij - group median|
        var medians = new double[numGroups];
        for (var gi = 0; gi < numGroups; gi++)
        {
            // Sorting a clone leaves the caller's arrays in their original order.
            var sorted = (double[])groupArrays[gi].Clone();
            Array.Sort(sorted);
            // Example: a group {4, 1, 3, 2} sorts to 1, 2, 3, 4, so its median is (2 + 3)/2 = 2.5.
            medians[gi] = sorted.Length % 2 == 0
                ? (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0
                : sorted[sorted.Length / 2];
        }

        var zArrays = new double[numGroups][];
        for (var gi = 0; gi < numGroups; gi++)
        {
            zArrays[gi] = groupArrays[gi].Select(v => Math.Abs(v - medians[gi])).ToArray();
        }

        // Step 2: grand mean of Z
        var grandMeanZ = zArrays.SelectMany(a => a).Average();
        var groupMeansZ = zArrays.Select(a => a.Average()).ToArray();

        // Step 3: between-group sum of squares (treatment)
        double ssBetween = 0;
        for (var gi = 0; gi < numGroups; gi++)
        {
            ssBetween += zArrays[gi].Length * Math.Pow((groupMeansZ[gi] - grandMeanZ), 2);
        }

        // Step 4: within-group sum of squares (error)
        double ssWithin = 0;
        for (var gi = 0; gi < numGroups; gi++)
        {
            ssWithin += zArrays[gi].Sum(v => Math.Pow(v - groupMeansZ[gi], 2));
        }

        var df1 = numGroups - 1;
        var df2 = totalN - numGroups;

        // F is 0 when there is no within-group error term, either because df2 is not positive or
        // because every deviation equals its group mean. p then stays at 1.0.
        var fStat = df2 > 0 && ssWithin > 0
            ? (ssBetween / df1) / (ssWithin / df2)
            : 0.0;

        // Step 5: F-distribution p-value
        var pValue = 1.0;
        if (fStat > 0 && df1 > 0 && df2 > 0)
        {
            // If the F distribution throws, the warning is logged and p keeps its default of 1.0.
            try
            {
                var fDist = new FisherSnedecor(df1, df2);
                pValue = 1.0 - fDist.CumulativeDistribution(fStat);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Descriptive statistics computation error");
            }
        }

        return new LeveneTestEntry
        {
            FStatistic = fStat,
            PValue = pValue,
            Df1 = df1,
            Df2 = df2
        };
    }

    /// <summary>
    /// Fills one entry from NaN-free values: counts, central tendency, dispersion, percentiles and
    /// shape, and then each optional test or table that its parameter flag turns on. An optional
    /// per-column shift is applied before most statistics, so everything except SD describes the
    /// shifted values. Each section has its own minimum n.
    /// </summary>
    private void CalculateDescriptives(
        DescriptiveStatisticsResultEntry entry,
        List<double> data,
        DescriptiveStatisticsParameter param,
        List<int>? dataRowIndices = null)
    {
        var n = data.Count;
        // A non-positive Alpha falls back to 0.05, and a confidence level outside (0, 100) falls
        // back to 95. For 95, ciAlpha is 0.05, which is split into 0.025 per tail below.
        var alpha = param is { Alpha: > 0 } ? param.Alpha : 0.05;
        var mu0 = param?.ReferenceValue ?? 0;
        var confLevel = param is { ConfidenceLevel: > 0, ConfidenceLevel: < 100 }
            ? param.ConfidenceLevel
            : 95;
        var ciAlpha = 1.0 - confLevel / 100.0;

        entry.N = n;
        // The missing count comes from the parameter's per-column map, not from the NaN values
        // dropped by the caller.
        entry.NMissing = param?.MissingValues?.ContainsKey(entry.ColumnName) == true
            ? param.MissingValues[entry.ColumnName]
            : 0;
        entry.NTotal = entry.N + entry.NMissing;
        entry.ReferenceValue = mu0;

        // An empty subset returns here with only the counts and the reference value set. Every
        // statistic keeps its default.
        if (n == 0)
        {
            return;
        }

        // ── Optional per-column shift ──
        // A configured shift is added to every value; mean and sum are moved by it,
        // while SD is unaffected.
        var shift = 0.0;
        // A shift is used only when the map has an entry for this column name. Otherwise the shift
        // is 0 and the data is used as given.
        if (param?.ColumnShifts != null && param.ColumnShifts.TryGetValue(entry.ColumnName, out var s))
        {
            shift = s;
        }

        // Compute mean/sd/sum of the unshifted data
        ComputeShiftedMeanSdSum(data, out var meanShift, out var sdShift, out var sumShift);

        // Mean, SD and sum were computed on the unshifted values above. From here on, data holds
        // the shifted values, so median, percentiles, extremes and the tests all describe the
        // shifted data.
        if (shift != 0.0)
        {
            var shifted = new List<double>(n);
            for (var i = 0; i < n; i++)
            {
                shifted.Add(data[i] + shift);
            }

            data = shifted;
        }

        // A sorted copy is kept for order-based statistics (extremes, percentiles, trimmed means
        // and the normality tests), while data keeps the input order for the Z-scores and row
        // indices.
        var sorted = data.OrderBy(v => v).ToList();

        // ── Central tendency ──────────────────────────────────────────
        entry.Mean = meanShift + shift;
        entry.Median = MathNet.Numerics.Statistics.Statistics.Median(data);
        entry.Sum = sumShift + (shift * n);
        // The geometric mean and SD need every value to be strictly positive. A single zero or
        // negative value leaves them, and their interval, unset.
        if (data.All(v => v > 0))
        {
            var logData = data.Select(v => Math.Log(v)).ToList();
            var logMean = logData.Average();
            // The sample SD of the logs, which is 0 for a single value.
            var logSd = n >= 2 ? Math.Sqrt(logData.Sum(v => ((v - logMean) * (v - logMean))) / (n - 1)) : 0.0;
            entry.GeometricMean = Math.Exp(logMean);
            entry.GeometricSD = Math.Exp(logSd);

            // CI for geometric mean (t-distribution on log-scale, then back-transform)
            if (n >= 2)
            {
                var se = logSd / Math.Sqrt(n);
                // The t quantile is taken at 1 − (1 − ConfidenceLevel/100)/2 with n − 1 df; for 95
                // that is the 0.975 quantile. The interval is symmetric on the log scale, so it
                // becomes asymmetric once the ends are exponentiated.
                var t = StudentT.InvCDF(0, 1, n - 1, 1.0 - (1.0 - (param!.ConfidenceLevel / 100.0)) / 2.0);
                entry.GeometricMeanCILower = Math.Exp(logMean - (t * se));
                entry.GeometricMeanCIUpper = Math.Exp(logMean + (t * se));
            }
        }

        if (data.All(v => v > 0))
        {
            // n divided by the sum of reciprocals. Example: {1, 2, 4} gives 3/1.75 ≈ 1.714.
            entry.HarmonicMean = n / data.Sum(v => 1.0 / v);
        }

        // Every trimmed, Winsorized and interquartile mean expects the ascending list.
        entry.TrimmedMean5 = TrimmedMean(sorted, 0.05);
        entry.TrimmedMean10 = TrimmedMean(sorted, 0.10);
        entry.WinsorizedMean5 = WinsorizedMean(sorted, 0.05);
        entry.WinsorizedMean10 = WinsorizedMean(sorted, 0.10);
        entry.InterquartileMean = InterquartileMean(sorted);

        // Mode (first mode if multiple exist)
        CalculateMode(entry, data);

        // ── Dispersion ────────────────────────────────────────────────
        entry.SD = sdShift;
        // For n = 1 the SEM is 0, which switches off the mean CI, the one-sample t-test and TOST
        // below.
        entry.SEM = n >= 2 ? entry.SD / Math.Sqrt(n) : 0;
        entry.Min = sorted[0];
        entry.Max = sorted[^1];
        entry.Range = entry.Max - entry.Min;
        // Expressed as a percentage of the absolute mean. It is set to 0 when the mean is exactly
        // 0, avoiding division by zero.
        entry.CoefficientOfVariation = entry.Mean != 0 ? entry.SD / Math.Abs(entry.Mean) * 100 : 0;

        // MAD: Median Absolute Deviation (raw — unscaled by 1.4826)
        var absDev = data.Select(v => Math.Abs(v - entry.Median)).OrderBy(v => v).ToList();
        // The median of the absolute deviations, taken with the same interpolating Percentile as
        // the quartiles.
        entry.MAD = absDev.Count > 0 ? Percentile(absDev, 0.5) : 0;

        // ── Biweight midvariance (Tukey robust scale estimator) ────────────
        if (n >= 5)
        {
            // The raw MAD is passed in, and the helper rescales it. With a MAD of 0 it returns 0.
            entry.BiweightMidvariance = CalculateBiweightMidvariance(data, entry.Median, entry.MAD);
        }

        // ── Confidence interval of the mean ──────────────────────────
        if (n >= 2)
        {
            // A t-based interval with n − 1 df at the configured level, centred on the shifted
            // mean.
            var tDist = new StudentT(0, 1, n - 1);
            var tCrit = tDist.InverseCumulativeDistribution(1.0 - (ciAlpha / 2.0));
            entry.CILower = entry.Mean - (tCrit * entry.SEM);
            entry.CIUpper = entry.Mean + (tCrit * entry.SEM);
        }

        // ── Percentiles ───────────────────────────────────────────────
        entry.P5 = Percentile(sorted, 0.05);
        entry.P10 = Percentile(sorted, 0.10);
        entry.FirstQuartile = Percentile(sorted, 0.25);
        entry.ThirdQuartile = Percentile(sorted, 0.75);
        entry.P90 = Percentile(sorted, 0.90);
        entry.P95 = Percentile(sorted, 0.95);
        entry.IQR = entry.ThirdQuartile - entry.FirstQuartile;

        // ── Non-parametric CI for Median ──
        // Uses binomial CDF inversion over the order statistics
        if (n >= 4)
        {
            try
            {
                // Worked case, n = 10 at 95%: the Binomial(10, 0.5) CDF is 0.0107 at 1 and 0.0547
                // at 2, so lowIdx = 2 and the lower bound is sorted[1]. The CDF is 0.9453 at 7 and
                // 0.9893 at 8, so highIdx = 8 and the upper bound is sorted[8].
                var binomial = new Binomial(0.5, n);
                var loAlpha = ciAlpha / 2.0;
                var hiAlpha = 1.0 - (ciAlpha / 2.0);

                // Lower order statistic: one below the smallest k such that
                // CDF(k) >= loAlpha, so the chance that the median lies below
                // it stays under loAlpha (the mirror of the upper one).
                var lowIdx = n - 1;
                var lo = 0;
                var hi = n - 1;
                while (lo <= hi)
                {
                    var mid = lo + ((hi - lo) / 2);
                    if (binomial.CumulativeDistribution(mid) >= loAlpha)
                    {
                        lowIdx = mid;
                        hi = mid - 1;
                    }
                    else
                    {
                        lo = mid + 1;
                    }
                }

                // Upper order statistic: largest k such that
                // CDF(k - 1) <= hiAlpha, found via binary search; 0 if no such index exists.
                var highIdx = 0;
                lo = 0;
                hi = n - 1;
                while (lo <= hi)
                {
                    var mid = lo + ((hi - lo) / 2);
                    if (binomial.CumulativeDistribution(mid - 1) <= hiAlpha)
                    {
                        highIdx = mid;
                        lo = mid + 1;
                    }
                    else
                    {
                        hi = mid - 1;
                    }
                }

                // Clamping keeps both indices inside the sorted list, even when a search leaves
                // its default value.
                entry.MedianCILo = sorted[Math.Max(0, lowIdx - 1)];
                entry.MedianCIHi = sorted[Math.Min(n - 1, highIdx)];
            }
            catch (Exception ex)
            {
                // On failure the median CI stays unset and the warning is logged. The remaining
                // statistics still run.
                _logger.LogWarning(ex, "Descriptive statistics computation error");
            }
        }

        // ── Skewness (bias-corrected) ────────────────────────────────
        if (n >= 3 && entry.SD > 0)
        {
            // Sums cubed deviations standardised by the sample SD and scales them by n/((n − 1)(n
            // − 2)), so at least three values and a nonzero SD are required.
            double nn = n;
            entry.Skewness = (nn / ((nn - 1) * (nn - 2))) *
                             data.Sum(v => Math.Pow((v - entry.Mean) / entry.SD, 3));
        }

        // ── Excess kurtosis (bias-corrected) ──────────────────────────
        if (n >= 4 && entry.SD > 0)
        {
            double nn = n;
            // Needs n ≥ 4 because of the (n − 3) factors. The subtracted term makes the result
            // excess kurtosis, centred near 0 for normal data.
            entry.Kurtosis = ((nn * (nn + 1)) / ((nn - 1) * (nn - 2) * (nn - 3)) *
                              data.Sum(v => Math.Pow((v - entry.Mean) / entry.SD, 4))) -
                             (3.0 * (nn - 1) * (nn - 1) / ((nn - 2) * (nn - 3)));
        }

        // ── Outlier detection (1.5×IQR mild, 3.0×IQR extreme) ─────────
        var lowerFence = entry.FirstQuartile - (1.5 * entry.IQR);
        var upperFence = entry.ThirdQuartile + (1.5 * entry.IQR);
        var lowerExtreme = entry.FirstQuartile - (3.0 * entry.IQR);
        var upperExtreme = entry.ThirdQuartile + (3.0 * entry.IQR);
        // Extreme outliers are subtracted, so the mild count covers only values between the
        // 1.5×IQR and 3×IQR fences. Example: Q1 = 10 and Q3 = 20 give fences at −5/35 and −20/50,
        // so 40 counts as mild and 55 as extreme.
        entry.OutliersMild = data.Count(v => v < lowerFence || v > upperFence) -
                              data.Count(v => v < lowerExtreme || v > upperExtreme);
        entry.OutliersExtreme = data.Count(v => v < lowerExtreme || v > upperExtreme);

        // ── Shapiro-Wilk normality test ───────────────────────────────
        if (param.PerformShapiroWilk && n is >= 3 and <= 5000)
        {
            // The full-sample test runs on the sorted shifted values for 3 ≤ n ≤ 5000.
            CalculateShapiroWilk(entry, sorted);
        }
        // Subsampled Shapiro–Wilk fallback for 5001 <= n <= 50000
        else if (param.PerformShapiroWilk && n is > 5000 and <= 50000)
        {
            // A fixed seed makes the ten subsamples, and therefore W and p, repeat exactly across
            // runs on the same data.
            var rng = new Random(42);
            double logPSum = 0;
            const int reps = 10;
            double wSum = 0;
            for (var r = 0; r < reps; r++)
            {
                // Random keys shuffle the data, the first 5000 are taken, and the sample is sorted
                // again, because CalculateShapiroWilk expects ascending input.
                var sample = data.OrderBy(_ => rng.Next()).Take(5000).OrderBy(v => v).ToList();
                ComputeShiftedMeanSdSum(sample, out var rMean, out var rSd, out _);
                var stats = new DescriptiveStatisticsResultEntry { Mean = rMean, SD = rSd };
                // A throwaway entry receives this replicate's W and p, so the real entry is not
                // overwritten mid-loop.
                CalculateShapiroWilk(stats, sample);
                if (stats.ShapiroWilkPerformed)
                {
                    wSum += stats.ShapiroWilkW;
                    // The floor keeps Log finite when a replicate's p-value underflows to 0.
                    var p = Math.Max(stats.ShapiroWilkPValue, 1e-300);
                    logPSum += Math.Log(p);
                }
            }

            entry.ShapiroWilkW = wSum / reps;
            // Fisher's method: -2 * sum(ln p) ~ chi-squared(2 * k)
            var chiSq = -2.0 * logPSum;
            // Fisher's combination with 20 df. Example: ten p-values of 0.5 give χ² ≈ 13.86 and a
            // combined p of roughly 0.83. If no replicate runs the test, χ² is 0 and the p-value
            // comes out as 1.
            entry.ShapiroWilkPValue = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(2 * reps, chiSq);
            entry.ShapiroWilkPValue = Math.Max(0.0, Math.Min(1.0, entry.ShapiroWilkPValue));
            entry.ShapiroWilkPerformed = true;
            entry.ShapiroWilkSubsampled = true;
        }

        // ── Anderson-Darling normality test ───────────────────────────
        if (param.PerformAndersonDarling && n >= 8)
        {
            // Runs on the sorted shifted values, using the shifted mean and the sample SD stored
            // in the entry.
            CalculateAndersonDarling(entry, sorted);
        }

        // ── Kolmogorov-Smirnov normality test ─────────────────────────
        if (param.PerformKS && n >= 5)
        {
            // Uses the same mean and SD as Anderson–Darling, estimated from the data itself.
            CalculateKolmogorovSmirnov(entry, sorted);
        }

        // ── D'Agostino-Pearson omnibus normality test ──────────────────
        if (param.PerformDAgostino && n >= 20)
        {
            // Uses its own population-moment estimates, not the entry's bias-corrected skewness
            // and kurtosis.
            CalculateDAgostinoPearson(entry, data, n);
        }

        // ── R-style summary strings ──────────────────────────────────────
        entry.SummaryMeanSD = $"{Math.Round(entry.Mean, 2)} ± {Math.Round(entry.SD, 2)} (N={n})";
        entry.SummaryMedianIQR = $"{Math.Round(entry.Median, 2)} [{Math.Round(entry.FirstQuartile, 2)}–{Math.Round(entry.ThirdQuartile, 2)}]";

        // One-sample t-test against reference value
        if (param.PerformOneSampleT && n >= 2 && entry.SEM > 0)
        {
            // t = (mean − μ0)/SEM with n − 1 df. Example: mean 10.5, μ0 = 10 and SEM 0.25 give t =
            // 2.
            entry.OneSampleTDf = n - 1;
            entry.OneSampleT = (entry.Mean - mu0) / entry.SEM;
            var tDist = new StudentT(0, 1, entry.OneSampleTDf);
            entry.OneSampleTPValue = 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(entry.OneSampleT)));

            // Cohen's d: (mean - mu0) / SD
            entry.CohensD = entry.SD > 0 ? (entry.Mean - mu0) / entry.SD : 0;

            // Hedges' g correction factor: g = d × (1 - 3/(4×(n-1) - 1))
            var correction = 1.0 - (3.0 / ((4.0 * (n - 1)) - 1.0));
            // Example: n = 10 gives a factor of 1 − 3/35 ≈ 0.914, so d shrinks by about 9%.
            entry.HedgesG = entry.CohensD * correction;

            // Cohen's d 95% CI: d ± 1.96 × SE(d), SE(d) = sqrt(1/n + d²/(2n))
            var se = Math.Sqrt((1.0 / n) + ((entry.CohensD * entry.CohensD) / (2.0 * n)));
            entry.CohensDCILo = entry.CohensD - (1.96 * se);
            entry.CohensDCIHi = entry.CohensD + (1.96 * se);
        }

        // ── Equivalence testing (TOST) ─────────────────────────────────────
        if (param.ComputeEquivalenceTest && n >= 2 && entry.SEM > 0 && entry.SD > 0)
        {
            // The equivalence bound is given in SD units. Example: a bound of 0.5 with SD 4 gives
            // a margin of 2, so around μ0 = 10 the interval is [8, 12]. TOSTp is the larger of the
            // two one-sided p-values, and equivalence is declared only if it falls below alpha.
            var margin = param.EquivalenceBound * entry.SD;
            var tLower = (entry.Mean - (mu0 - margin)) / entry.SEM;
            var tUpper = (entry.Mean - (mu0 + margin)) / entry.SEM;
            var tDist = new StudentT(0, 1, n - 1);
            var pLower = 1.0 - tDist.CumulativeDistribution(tLower);
            var pUpper = tDist.CumulativeDistribution(tUpper);
            entry.TOSTp = Math.Max(pLower, pUpper);
            entry.TOSTConclusion = entry.TOSTp < alpha ? "Equivalent" : "Not equivalent";
        }

        // ── W-value (Wilcoxon signed-rank statistic) ────────────────────
        if (param.PerformWilcoxon && n >= 2)
        {
            // Works on the shifted values, with differences taken from the same reference value as
            // the t-test.
            CalculateWilcoxon(entry, data, mu0);
        }

        // ── Huber M-estimator of location ──────────────────────────────────
        if (param.ShowRobust && n >= 5 && entry.MAD > 0)
        {
            // Needs a positive MAD because it is the scale for the IRLS weights.
            CalculateHuberM(entry, data);
        }

        // ── Percentile bootstrap CIs for Mean and Median (parallel) ────────
        if (param.ComputeBootstrapCIs && n >= 10)
        {
            // B is clamped to [100, 10000]. Example: a requested count of 50 becomes 100.
            var B = Math.Max(100, Math.Min(param.BootstrapCount, 10000));
            CalculateBootstrapCIs(entry, data, n, B, ciAlpha);
        }

        // ── Z-scores and percentile ranks ──────────────────────────────────
        if (param.ShowZScores && n >= 2 && entry.SD > 0)
        {
            // Both arrays follow the order of data, not sorted order, so index i lines up with
            // RawRowIndices when plot data is produced.
            entry.ZScores = new double[n];
            entry.PercentileRanks = new double[n];
            for (var i = 0; i < n; i++)
            {
                entry.ZScores[i] = (data[i] - entry.Mean) / entry.SD;
                // The share of values at or below this one, counted by a scan over all n values.
                // Example: in {1, 2, 2, 5}, the value 2 gets 3/4 = 75.
                var rank = data.Count(v => v <= data[i]);
                entry.PercentileRanks[i] = (double)rank / n * 100.0;
            }
        }

        // ── Frequency table (for discrete / categorical data) ──────────────
        if (param.ShowFrequencyTable)
        {
            // Distinct exact double values. With more than 20 of them, FrequencyTable stays unset.
            var distinct = data.Distinct().OrderBy(v => v).ToList();
            if (distinct.Count <= 20) // only for low-cardinality data
            {
                entry.FrequencyTable = [];
                double cumPct = 0;
                foreach (var val in distinct)
                {
                    var freq = data.Count(v => v == val);
                    var pct = (double)freq / n * 100.0;
                    cumPct += pct;
                    entry.FrequencyTable.Add((val, freq, pct, cumPct));
                }
            }
        }

        // ── Diagnostic plot data (Q-Q, histogram, box plot stats) ───────────
        if (param.ShowDiagnosticPlotData && n >= 3)
        {
            // Q-Q data: theoretical normal quantiles vs sorted observations
            entry.QQData = [];
            for (var i = 0; i < n; i++)
            {
                // Blom's formula: p_i = (i + 1 - 0.375) / (n + 0.25)
                var p = (i + 1 - 0.375) / (n + 0.25);
                // The normal quantile paired with the i-th smallest observation gives one Q-Q
                // point.
                var theoreticalZ = Normal.InvCDF(0, 1, p);
                entry.QQData.Add((theoreticalZ, sorted[i]));
            }

            // Histogram binning: raw values for client-side auto computation
            entry.RawValues = [.. data];
            // A copy, so later changes to the caller's list do not reach the entry.
            entry.RawRowIndices = dataRowIndices == null ? null : new List<int>(dataRowIndices);

            // The bin count is √n clamped to [5, 30]. Examples: n = 10 gives 5, n = 100 gives 10,
            // and n = 2000 gives 30.
            var numBins = Math.Min(Math.Max((int)Math.Sqrt(n), 5), 30);
            entry.HistogramBins = [];
            // A zero range, meaning all values are equal, gives a width of 0 and leaves
            // HistogramBins empty.
            var binWidth = entry.Range / numBins;
            if (binWidth > 0)
            {
                for (var b = 0; b < numBins; b++)
                {
                    var lo = entry.Min + (b * binWidth);
                    var hi = entry.Min + ((b + 1) * binWidth);
                    var mid = (lo + hi) / 2.0;
                    if (dataRowIndices != null)
                    {
                        // Build per-bin row indices that point back into the dataset rows
                        var indices = new List<int>();
                        for (var i = 0; i < data.Count; i++)
                        {
                            var v = data[i];
                            // Bins are half-open, except the last one, which is closed on the
                            // right so that the maximum is counted.
                            var inBin = (b < numBins - 1) ? v >= lo && v < hi : v >= lo && v <= hi;
                            if (inBin)
                            {
                                indices.Add(dataRowIndices[i]);
                            }
                        }

                        entry.HistogramBins.Add((mid, indices.Count, indices.ToArray()));
                    }
                    else
                    {
                        var count = b < numBins - 1
                            ? data.Count(v => v >= lo && v < hi)
                            : data.Count(v => v >= lo && v <= hi);
                        entry.HistogramBins.Add((mid, count, null));
                    }
                }
            }

            // Box plot stats: min, Q1, median, Q3, max
            entry.BoxPlotData = (entry.Min, entry.FirstQuartile, entry.Median, entry.ThirdQuartile, entry.Max);
        }

        // ── Interpretation ────────────────────────────────────────────
        entry.InterpretationText = GenerateInterpretation(entry);
    }

    /// <summary>
    /// Percentile bootstrap confidence intervals for Mean and Median.
    /// Bootstrap resampling is parallelised across B replicates because each
    /// iteration only reads <paramref name="data"/> (captured immutably) and writes to a
    /// distinct slot in <c>bootMeans</c>/<c>bootMedians</c>.
    /// </summary>
    private static void CalculateBootstrapCIs(
        DescriptiveStatisticsResultEntry entry,
        List<double> data,
        int n,
        int B,
        double ciAlpha)
    {
        // Each replicate writes only its own slot in these arrays, so the parallel body needs no
        // locking.
        var bootMeans = new double[B];
        var bootMedians = new double[B];
        var dataArr = data.ToArray();

        Parallel.For(0, B, b =>
        {
            // Deterministic per-iteration seed so results are reproducible across parallel runs.
            var localRng = new Random(42 + b);
            var resample = new double[n];
            var sum = 0.0;
            for (var i = 0; i < n; i++)
            {
                // Sampling with replacement from a per-replicate Random seeded 42 + b, so each
                // replicate's draw does not depend on thread scheduling.
                resample[i] = dataArr[localRng.Next(n)];
                sum += resample[i];
            }

            bootMeans[b] = sum / n;
            Array.Sort(resample);
            bootMedians[b] = n % 2 == 0
                ? (resample[(n / 2) - 1] + resample[n / 2]) / 2.0
                : resample[n / 2];
        });

        // Sort bootstrap distributions for percentile CIs (sequential — single pair of arrays)
        Array.Sort(bootMeans);
        Array.Sort(bootMedians);

        // Index-based percentiles. Example: B = 1000 and ciAlpha = 0.05 give lo = (int)(0.025 ×
        // 999) = 24 and hi = (int)(0.975 × 999) = 974.
        var lo = (int)((ciAlpha / 2.0) * (B - 1));
        var hi = (int)((1.0 - (ciAlpha / 2.0)) * (B - 1));
        lo = Math.Max(0, Math.Min(B - 1, lo));
        hi = Math.Max(0, Math.Min(B - 1, hi));
        entry.BootstrapCIMeanLo = bootMeans[lo];
        entry.BootstrapCIMeanHi = bootMeans[hi];
        entry.BootstrapCIMedianLo = bootMedians[lo];
        entry.BootstrapCIMedianHi = bootMedians[hi];
    }

    /// <summary>
    /// Huber M-estimator of location with MAD-scaled k = 1.345.
    /// Uses iteratively reweighted least squares (IRLS).
    /// </summary>
    private static void CalculateHuberM(DescriptiveStatisticsResultEntry entry, List<double> data)
    {
        var k = 1.345; // tuning constant for 95% efficiency under Gaussian
        var n = data.Count;
        var M = entry.Median; // initial estimate = median (robust start)
        // The raw MAD is scaled so that the tuning constant applies in SD-like units.
        var mad = entry.MAD * 1.4826; // scale similar to sigma

        if (mad < 1e-15)
        {
            return;
        }

        // At most 50 IRLS steps. Points within k scaled units keep weight 1, points farther out
        // get weight k/|u|, and the loop stops once the estimate moves by less than 1e-10.
        for (var iter = 0; iter < 50; iter++)
        {
            double numerator = 0, denominator = 0;
            foreach (var x in data)
            {
                double u = (x - M) / mad;
                double w = Math.Abs(u) <= k ? 1.0 : k / Math.Abs(u);
                numerator += w * x;
                denominator += w;
            }

            var newM = denominator > 0 ? numerator / denominator : M;
            if (Math.Abs(newM - M) < 1e-10)
            {
                M = newM;
                break;
            }

            M = newM;
        }

        entry.HuberM = M;

        // Compute asymptotic SE for Huber M-estimator
        // SE_HuberM = sqrt( sum(psi(u_i)^2 * s^2) / (sum(psi'(u_i)))^2 )
        double sumPsi2 = 0, sumPsi = 0;
        foreach (var x in data)
        {
            var u = (x - M) / mad;
            // The Huber ψ is u clipped to [−k, k], and its derivative is 1 inside the band and 0
            // outside.
            var psi = Math.Max(-k, Math.Min(k, u));
            var dpsi = Math.Abs(u) <= k ? 1.0 : 0.0;
            sumPsi2 += psi * psi * mad * mad;
            sumPsi += dpsi;
        }

        // If every point lies outside the band, the derivative sum is 0 and the SE is NaN.
        entry.HuberSE = sumPsi > 0 ? Math.Sqrt(sumPsi2 / (sumPsi * sumPsi)) : double.NaN;
    }

    /// <summary>
    /// Generate a quick assumption-checking summary for each variable.
    /// </summary>
    private static List<(string Assumption, string Status, string Detail)>
        GenerateAssumptionSummary(DescriptiveStatisticsResult descriptiveResult, DescriptiveStatisticsParameter param)
    {
        var summary = new List<(string Assumption, string Status, string Detail)>();

        // Normality
        var normalCount = 0;
        var normalTotal = 0;
        foreach (var e in descriptiveResult.ResultEntries)
        {
            if (e.ShapiroWilkPerformed)
            {
                normalTotal++;
                // This count uses a fixed 0.05 threshold, while the Levene row below uses the
                // parameter's Alpha.
                if (e.ShapiroWilkPValue >= 0.05)
                {
                    normalCount++;
                }
            }
        }

        if (normalTotal > 0)
        {
            // Integer division halves the total. Example: with 5 tests, 3 normal gives WARN and 2
            // normal gives FAIL.
            var status = normalCount == normalTotal ? "PASS" : normalCount > normalTotal / 2 ? "WARN" : "FAIL";
            summary.Add(("Normality (Shapiro-Wilk)", status,
                $"{normalCount}/{normalTotal} variables normal (p ≥ .05)"));
        }

        // Outliers
        var outlierCount = descriptiveResult.ResultEntries.Count(e => e.OutliersMild + e.OutliersExtreme > 0);
        if (descriptiveResult.ResultEntries.Count > 0)
        {
            var status = outlierCount == 0 ? "PASS" : "WARN";
            summary.Add(("Outlier Presence", status,
                outlierCount == 0 ? "No outliers detected" : $"{outlierCount} variable(s) with outliers"));
        }

        // Sample size adequacy
        var minN = descriptiveResult.ResultEntries.Count > 0
            ? descriptiveResult.ResultEntries.Min(e => e.N) : 0;
        // Fewer than 10 values in any entry gives FAIL, and 10 to 29 gives WARN. With no entries,
        // minN is 0 and the row reads FAIL.
        var sampleStatus = minN >= 30 ? "PASS" : minN >= 10 ? "WARN" : "FAIL";
        summary.Add(("Sample Size ≥ 30", sampleStatus, $"Min N = {minN}"));

        // Missing data
        var anyMissing = descriptiveResult.ResultEntries.Sum(e => e.NMissing);
        if (anyMissing > 0)
        {
            // The worst column's missing share drives the status. Entries with NTotal 0 are
            // skipped to avoid dividing by zero.
            var maxPct = descriptiveResult.ResultEntries.Where(e => e.NTotal > 0)
                .Select(e => (double)e.NMissing / e.NTotal * 100).DefaultIfEmpty(0).Max();
            var missingStatus = maxPct < 5 ? "PASS" : maxPct < 20 ? "WARN" : "FAIL";
            summary.Add(("Missing Data < 5%", missingStatus, $"Max = {maxPct:F1}% missing"));
        }
        else
        {
            summary.Add(("Missing Data", "PASS", "No missing values"));
        }

        // Variance equality (Levene) — only for grouped data
        if (descriptiveResult.LeveneTests.Count > 0)
        {
            // Counts the Levene tests whose p-value is at or above alpha. Any heterogeneous column
            // turns the row to WARN.
            var allPass = descriptiveResult.LeveneTests.Count(l => l.PValue >= (param?.Alpha ?? 0.05));
            var varStatus = allPass == descriptiveResult.LeveneTests.Count ? "PASS" : "WARN";
            summary.Add(("Homogeneity of Variance", varStatus, $"{allPass}/{descriptiveResult.LeveneTests.Count} variables homogeneous"));
        }

        return summary;
    }

    /// <summary>
    /// Generate R reproduction code for the descriptive statistics.
    /// </summary>
    private static string GenerateRCode(DescriptiveStatisticsParameter param)
    {
        // Each name is wrapped in double quotes for an R character vector. The script expects a
        // data frame called df in the R session.
        var vars = string.Join(", ", param.DataColumnNames.Select(v => "\"" + v + "\""));
        var groupCode = !string.IsNullOrEmpty(param.GroupColumnName)
            ? "\n# Grouped by: " + param.GroupColumnName + "\nby(dat, dat$" + param.GroupColumnName + ", psych::describe)\n"
            : "";

        // ReferenceValue is written with ToString, which follows the current culture.
        return
            "library(psych)\r\n\r\n# Select variables\r\nvars <- c(" + vars + ")\r\ndat <- df[, vars]\r\n\r\n# Descriptive statistics\r\npsych::describe(dat)\r\n" + groupCode + "\r\n# Normality tests\r\nfor (v in vars) {\r\n  cat(v, \": \")\r\n  print(shapiro.test(dat[[v]]))\r\n}\r\n\r\n# One-sample t-test (μ₀ = " + param.ReferenceValue.ToString() + ")\r\nfor (v in vars) {\r\n  print(t.test(dat[[v]], mu = " + param.ReferenceValue.ToString() + "))\r\n}\r\n";
    }

    /// <summary>
    /// Generate Python reproduction code.
    /// </summary>
    private static string GeneratePythonCode(DescriptiveStatisticsParameter param)
    {
        var vars = string.Join(", ", param.DataColumnNames.Select(v => "\"" + v + "\""));
        return
            "import pandas as pd\r\nimport scipy.stats as stats\r\nimport numpy as np\r\n\r\n# Select variables\r\nvars = [" + vars + "]\r\ndat = df[vars]\r\n\r\n# Descriptive statistics\r\nprint(dat.describe())\r\nprint(f\"Skewness:\\n{dat.skew()}\")\r\nprint(f\"Kurtosis:\\n{dat.kurtosis()}\")\r\n\r\n# Normality tests (Shapiro-Wilk)\r\nfor v in vars:\r\n    stat, p = stats.shapiro(dat[v].dropna())\r\n    print(f\"{v}: W = {stat:.4f}, p = {p:.4f}\")\r\n\r\n# One-sample t-test (μ₀ = " + param.ReferenceValue.ToString() + ")\r\nfor v in vars:\r\n    stat, p = stats.ttest_1samp(dat[v].dropna(), " + param.ReferenceValue.ToString() + ")\r\n    print(f\"{v}: t = {stat:.4f}, p = {p:.4f}\")\r\n";
    }

    /// <summary>
    /// Builds a one-sentence, APA-style summary in invariant culture. The normality clause appears
    /// only when Shapiro–Wilk ran, and the skew clause appears only when |skewness| exceeds 1.
    /// </summary>
    private static string GenerateInterpretation(DescriptiveStatisticsResultEntry e)
    {
        var sb = new StringBuilder();
        sb.Append(CultureInfo.InvariantCulture, $"The distribution of {e.ColumnName}");

        if (!string.IsNullOrEmpty(e.GroupName))
        {
            sb.Append(CultureInfo.InvariantCulture, $" ({e.GroupName})");
        }

        if (e.ShapiroWilkPerformed)
        {
            if (e.ShapiroWilkPValue >= 0.05)
            {
                sb.Append(CultureInfo.InvariantCulture, $" is approximately normal (W = {e.ShapiroWilkW:F3}, p = {e.ShapiroWilkPValue:F3})");
            }
            else
            {
                sb.Append(CultureInfo.InvariantCulture, $" departs significantly from normality (W = {e.ShapiroWilkW:F3}, p {(e.ShapiroWilkPValue < 0.001 ? "< .001" : $"= {e.ShapiroWilkPValue:F3}")})");
            }
        }

        // G4 keeps four significant digits, so large values may appear in exponent form.
        sb.Append(CultureInfo.InvariantCulture, $" with M = {e.Mean:G4}, SD = {e.SD:G4}, Mdn = {e.Median:G4}");

        if (Math.Abs(e.Skewness) > 1.0)
        {
            sb.Append(CultureInfo.InvariantCulture, $", substantially skewed ({(e.Skewness > 0 ? "right" : "left")}, skew = {e.Skewness:F2})");
        }

        var outliers = e.OutliersMild + e.OutliersExtreme;
        if (outliers == 0)
        {
            sb.Append(". No outliers detected.");
        }
        else
        {
            sb.Append(CultureInfo.InvariantCulture, $". {outliers} outlier(s) detected ({e.OutliersExtreme} extreme).");
        }

        return sb.ToString();
    }

    // ── Dispersion & central tendency ──────────────────────────────────
    internal static double PearsonCorrelation(IList<double> x, IList<double> y)
    {
        // Pairs the first n elements of each list. Fewer than three pairs, or a zero-variance
        // side, returns 0, which callers must tell apart from a real zero correlation.
        var n = Math.Min(x.Count, y.Count);
        if (n < 3)
        {
            return 0.0;
        }

        double meanX = 0, meanY = 0;
        for (var i = 0; i < n; i++)
        {
            meanX += x[i];
            meanY += y[i];
        }

        meanX /= n;
        meanY /= n;

        double ssXY = 0, ssX = 0, ssY = 0;
        for (var i = 0; i < n; i++)
        {
            var dx = x[i] - meanX;
            var dy = y[i] - meanY;
            ssXY += dx * dy;
            ssX += dx * dx;
            ssY += dy * dy;
        }

        var denom = Math.Sqrt(ssX * ssY);
        return denom > 0 ? ssXY / denom : 0.0;
    }

    /// <summary>
    /// Returns true if every element equals the first — i.e. a constant-valued column.
    /// Used to suppress correlation reports when variance is zero (otherwise Pearson
    /// returns 0, which would look like a real "no correlation" result).
    /// </summary>
    private static bool HasZeroVariance(IList<double> data)
    {
        // Empty and one-element lists count as constant.
        for (var i = 1; i < data.Count; i++)
        {
            if (data[i] != data[0])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Compute 1-based midranks (fractional, tie-averaged) for a vector of doubles.
    /// Ties receive the average of their tied positions (e.g. two-way tie at ranks 3-4 → both get 3.5).
    /// </summary>
    private static double[] ComputeRanks(IList<double> data)
    {
        var n = data.Count;

        // Pair each value with its original index and sort by value
        var indexed = data.Select((v, i) => (Value: v, Index: i)).OrderBy(x => x.Value).ToArray();
        // Ranks are written back at each value's original index, so the output lines up with the
        // input order.
        var result = new double[n];

        var i = 0;
        while (i < n)
        {
            var j = i;
            while (j < n - 1 && indexed[j + 1].Value == indexed[i].Value)
            {
                j++;
            }

            // Midrank = (first rank + last rank) / 2, using 1-based ranks
            var midRank = (i + 1 + j + 1) / 2.0;
            for (var k = i; k <= j; k++)
            {
                // Example: {7, 3, 7} sorts to 3, 7, 7, giving the ranks 2.5, 1 and 2.5 in input
                // order.
                result[indexed[k].Index] = midRank;
            }

            i = j + 1;
        }

        return result;
    }

    /// <summary>
    /// Compute mean, sample SD, and sum of <paramref name="data"/> in one pass using
    /// Welford's algorithm after a change of origin at <c>data[0]</c>.
    /// Shifting the reference point to the first element gives a well-conditioned
    /// starting point at 0, reducing float cancellation error for
    /// extreme-offset data (e.g. 1e9 + 0..10).
    /// </summary>
    internal static void ComputeShiftedMeanSdSum(IList<double> data, out double mean, out double sd, out double sum)
    {
        var n = data.Count;
        sum = 0.0;
        if (n == 0)
        {
            mean = double.NaN;
            sd = double.NaN;
            return;
        }

        // Example: {1e9, 1e9 + 2, 1e9 + 4} becomes 0, 2, 4. The shifted mean is 2, so the mean is
        // 1e9 + 2, M2 = 8, and the SD is √(8/2) = 2.
        var offset = data[0];
        double meanShift = 0;  // Welford mean, accumulated in shifted coordinates
        double m2 = 0;         // Welford M2

        for (var i = 0; i < n; i++)
        {
            var v = data[i];
            sum += v;

            var shifted = v - offset;
            var delta = shifted - meanShift;
            // Welford update: delta is taken before the mean moves and delta2 after, so M2 gains
            // delta × delta2.
            meanShift += delta / (i + 1);
            var delta2 = shifted - meanShift;
            m2 += delta * delta2;
        }

        mean = meanShift + offset;
        // Sample SD, reported as 0 rather than NaN for a single value.
        sd = n >= 2 ? Math.Sqrt(m2 / (n - 1)) : 0.0;
    }

    internal static double TrimmedMean(List<double> sorted, double trimPct)
    {
        var n = sorted.Count;
        // Example: n = 20 at 5% trims one value from each end and averages 18. At n = 10, the
        // floor gives zero trimmed, so the plain mean results.
        var trimCount = (int)Math.Floor(n * trimPct);
        if ((trimCount * 2) >= n)
        {
            return sorted[n / 2];
        }

        var subset = sorted.Skip(trimCount).Take(n - (2 * trimCount)).ToList();
        return subset.Count == 0 ? 0.0 : subset.Average();
    }

    internal static double Percentile(List<double> sorted, double p)
    {
        var n = sorted.Count;
        if (n == 0)
        {
            return 0;
        }

        if (n == 1)
        {
            return sorted[0];
        }

        // Linear interpolation at position p(n+1) (PERCENTILE.EXC style, clamped to the ends)
        var index = (p * (n + 1)) - 1.0;
        // Example: n = 9 at p = 0.25 gives index 1.5, halfway between sorted[1] and sorted[2]. n =
        // 4 at p = 0.05 gives index −0.75, which clamps to sorted[0].
        if (index <= 0)
        {
            return sorted[0];
        }

        if (index >= n - 1)
        {
            return sorted[n - 1];
        }

        var lower = (int)Math.Floor(index);
        var upper = (int)Math.Ceiling(index);
        if (lower == upper)
        {
            return sorted[lower];
        }

        var weight = index - lower;
        return (sorted[lower] * (1 - weight)) + (sorted[upper] * weight);
    }

    // ── Mode ───────────────────────────────────────────────────────────
    private static void CalculateMode(DescriptiveStatisticsResultEntry entry, List<double> data)
    {
        // Count frequencies of the exact value (rounded to 10 decimal places to handle float representation)
        var freq = new Dictionary<double, int>();
        foreach (var v in data)
        {
            // Values are rounded to 10 decimals before counting, so near-identical doubles count
            // as one value.
            var key = Math.Round(v, 10);
            freq[key] = freq.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        // The caller returns early when n is 0, so the dictionary is never empty here.
        var maxFreq = freq.Values.Max();

        if (maxFreq > 1)
        {
            // A value that appears only once in every case gives no mode, and ModeExists stays
            // false. Among tied modes, the first one the dictionary enumerates is taken.
            entry.Mode = freq.First(kv => kv.Value == maxFreq).Key;
            entry.ModeExists = true;
        }
    }

    // ── Shapiro-Wilk test (Royston 1995, AS R94: ShapiroWilkComputation) ──
    private static void CalculateShapiroWilk(DescriptiveStatisticsResultEntry entry, List<double> sorted)
    {
        int n = sorted.Count;
        if (n < 3)
        {
            return;
        }

        var mean = sorted.Average();
        var sumSqDev = sorted.Sum(v => ((v - mean) * (v - mean)));
        // Constant data would make W undefined, so the entry stays marked as not performed.
        if (sumSqDev < 1e-15)
        {
            return; // zero variance
        }

        // The library's one Shapiro–Wilk: Royston's weights and p-value, as the normality tests use.
        var sw = ShapiroWilkComputation.Compute(sorted.ToArray());
        entry.ShapiroWilkW = sw.W;
        entry.ShapiroWilkPValue = sw.PValue;
        entry.ShapiroWilkPerformed = true;
    }

    // ── Winsorized mean ────────────────────────────────────────────────
    internal static double WinsorizedMean(List<double> sorted, double trimPct)
    {
        var n = sorted.Count;
        // Example: n = 20 at 10% gives k = 2. The two smallest values are set to sorted[2] and the
        // two largest to sorted[17].
        var k = (int)Math.Floor(n * trimPct);
        if ((k * 2) >= n)
        {
            return sorted[n / 2];
        }

        var winsorized = new List<double>(sorted);
        for (var i = 0; i < k; i++)
        {
            winsorized[i] = sorted[k]; // replace smallest k with the (k+1)-th smallest
        }

        for (var i = n - k; i < n; i++)
        {
            winsorized[i] = sorted[n - k - 1]; // replace largest k with (n-k)-th largest
        }

        return winsorized.Average();
    }

    // ── Interquartile mean ─────────────────────────────────────────────
    internal static double InterquartileMean(List<double> sorted)
    {
        var n = sorted.Count;
        if (n < 4)
        {
            return sorted.Average();
        }

        // Remove lowest and highest quartiles
        var lo = (int)Math.Ceiling(n * 0.25);
        // Example: n = 8 gives lo = 2 and hi = 6, so sorted[2..5] is averaged. n = 5 gives lo = 2
        // and hi = 3, so only sorted[2] is averaged. Lists shorter than four use the plain mean.
        var hi = (int)Math.Floor(n * 0.75);
        if (lo >= hi)
        {
            return sorted[n / 2];
        }

        return sorted.Skip(lo).Take(hi - lo).Average();
    }

    // ── Biweight midvariance (Tukey 1977) ──────────────────────────────
    internal static double CalculateBiweightMidvariance(List<double> data, double median, double mad)
    {
        if (mad < 1e-15)
        {
            return 0;
        }

        // Observations at or beyond c scaled MADs from the median get zero weight in both sums.
        var c = 9.0; // tuning constant for Gaussian efficiency
        var s = mad * 1.4826; // scale factor (consistent with sigma for Gaussian)
        double sumNum = 0, sumDen = 0;
        foreach (var x in data)
        {
            // u measures the distance from the median in units of c times the scaled MAD, and |u|
            // < 1 selects the points that contribute.
            var u = (x - median) / (c * s);
            if (Math.Abs(u) < 1.0)
            {
                double u2 = u * u;
                sumNum += (x - median) * (x - median) * Math.Pow(1 - u2, 4);
                sumDen += (1 - u2) * (1 - (5 * u2));
            }
        }

        var n = data.Count;
        // A zero denominator returns 0 instead of dividing by zero.
        return sumDen == 0 ? 0 : n * sumNum / (sumDen * sumDen);
    }

    // ── Anderson-Darling test for normality (Stephens 1974) ─────────
    private static void CalculateAndersonDarling(
        DescriptiveStatisticsResultEntry entry, List<double> sorted)
    {
        var n = sorted.Count;
        var m = entry.Mean;
        var s = entry.SD;
        if (s < 1e-15)
        {
            return;
        }

        // Z_i = (X_i - m) / s
        // z_i = Phi(Z_i) = P(Z <= X_i)
        // A² = -n - (1/n) * Σ_{i=1}^{n} (2i-1) [ln(z_i) + ln(1-z_{n+1-i})]
        var z = sorted.Select(x => (x - m) / s).Select(v => Normal.CDF(0, 1, v)).ToList();
        double sum = 0;
        for (var i = 0; i < n; i++)
        {
            // Both CDF terms are floored at 1e-15, so Log stays finite for points deep in the
            // tails.
            var zi = Math.Max(z[i], 1e-15);
            var zi_rev = Math.Max(1.0 - z[n - 1 - i], 1e-15);
            sum += (2 * (i + 1) - 1) * (Math.Log(zi) + Math.Log(zi_rev));
        }

        // The sum runs over i = 1..n, pairing each z with its mirror z at n + 1 − i.
        var a2 = -n - sum / n;

        // Small-sample correction: A*² = A² * (1 + 0.75/n + 2.25/n²)
        a2 *= 1 + (0.75 / n) + (2.25 / (n * n));

        entry.AndersonDarlingA2 = a2;
        entry.AndersonDarlingPerformed = true;

        // Piecewise approximation for p-value
        if (a2 >= 0.600)
        {
            // The p-value comes from a piecewise exponential fit over the corrected statistic,
            // with one branch per interval. The result is clamped to [0, 1] below.
            entry.AndersonDarlingPValue = Math.Exp(1.2937 - (5.709 * a2) + (0.0186 * a2 * a2));
        }
        else if (a2 >= 0.340)
        {
            entry.AndersonDarlingPValue = Math.Exp(0.9177 - (4.279 * a2) - (1.38 * a2 * a2));
        }
        else if (a2 >= 0.200)
        {
            entry.AndersonDarlingPValue = 1.0 - Math.Exp(-8.318 + (42.796 * a2) - (59.938 * a2 * a2));
        }
        else
        {
            entry.AndersonDarlingPValue = 1.0 - Math.Exp(-13.436 + (101.14 * a2) - (223.73 * a2 * a2));
        }

        entry.AndersonDarlingPValue = Math.Max(0, Math.Min(1, entry.AndersonDarlingPValue));
    }

    // ── Kolmogorov-Smirnov test for normality ──────────────────────────
    private static void CalculateKolmogorovSmirnov(
        DescriptiveStatisticsResultEntry entry, List<double> sorted)
    {
        var n = sorted.Count;
        var m = entry.Mean;
        var s = entry.SD;
        if (s < 1e-15)
        {
            return;
        }

        // D = max(|F(x_(i)) - (i)/n|, |F(x_(i)) - (i-1)/n|)
        // Compare empirical CDF (right-continuous step) against normal CDF
        double d = 0;
        for (var i = 0; i < n; i++)
        {
            // Both sides of each ECDF step are compared, so the largest gap is found even where it
            // sits just before a jump.
            var empRight = (i + 1.0) / n; // ECDF right-side step
            var empLeft = (double)i / n;  // ECDF left-side step
            var normCdf = Normal.CDF(0, 1, (sorted[i] - m) / s); // standard normal CDF
            d = Math.Max(d, Math.Max(Math.Abs(empRight - normCdf), Math.Abs(empLeft - normCdf)));
        }

        entry.KolmogorovSmirnovD = d;
        entry.KolmogorovSmirnovPerformed = true;

        // Approximate p-value from the scaled statistic lambda
        var sqrtN = Math.Sqrt(n);
        // Scaling D by √n + 0.12 + 0.11/√n gives λ. Example: n = 25 and D = 0.1 give λ ≈ 0.5142.
        var lambda = d * (sqrtN + 0.12 + (0.11 / sqrtN));
        if (lambda >= 0.631)
        {
            var pLambda = Math.Exp((-7.01256 * lambda * lambda) + (2.78019 * lambda) + 0.001);
            entry.KolmogorovSmirnovPValue = pLambda;
        }
        else if (lambda >= 0.303)
        {
            var term = -1.2337141 / (lambda * lambda);
            var pLambda = Math.Exp(term + (2.177 / lambda) - 1.37);
            entry.KolmogorovSmirnovPValue = pLambda;
        }
        else
        {
            // Very small λ means the sample fits the normal closely, so p is set to 1.
            entry.KolmogorovSmirnovPValue = 1.0;
        }

        entry.KolmogorovSmirnovPValue = Math.Max(0, Math.Min(1, entry.KolmogorovSmirnovPValue));
    }

    // ── D'Agostino-Pearson omnibus K² test ──────────────────────────
    private static void CalculateDAgostinoPearson(
        DescriptiveStatisticsResultEntry entry, List<double> data, int n)
    {
        try
        {
            var mean = data.Average();
            // Population moments, divided by n, unlike the bias-corrected skewness and kurtosis in
            // the entry.
            var var_ = data.Sum(x => (x - mean) * (x - mean)) / n;
            var skew = data.Sum(x => Math.Pow(x - mean, 3)) / n;
            var kurt = data.Sum(x => Math.Pow(x - mean, 4)) / n;
            if (var_ < 1e-30)
            {
                return;
            }

            // Sample skewness (moment estimator)
            var g1 = skew / Math.Pow(var_, 1.5);
            // Sample excess kurtosis (moment estimator)
            var g2 = (kurt / (var_ * var_)) - 3.0;
            // D'Agostino (1970): Z-transform for skewness
            // b2 = 3(n²+27n-70)(n+1)(n+3) / ((n-2)(n+5)(n+7)(n+9))
            var y = g1 * Math.Sqrt((n + 1.0) * (n + 3.0) / (6.0 * (n - 2)));
            // The expected value of the squared skewness statistic under normality, which sets w²
            // and, through it, δ and α of the transform.
            var b2 = 3.0 * (1.0 * n * n + 27 * n - 70) * (n + 1) * (n + 3) / ((n - 2.0) * (n + 5) * (n + 7) * (n + 9));
            var w2 = -1.0 + Math.Sqrt(2.0 * (b2 - 1));
            var delta = 1.0 / Math.Sqrt(Math.Log(Math.Sqrt(w2)));
            var alpha = 2.0 / (w2 - 1.0);
            // An asinh-type transform of y to an approximately standard normal Z.
            var zSkew = delta * Math.Log((y / Math.Sqrt(alpha)) + Math.Sqrt((y * y / alpha) + 1));
            // D'Agostino (1970): Z-transform for kurtosis
            // mean_g2 = -6/(n+1), var_g2 = 24n(n-2)(n-3) / ((n+1)²(n+3)(n+5))
            // m for Anscombe-Glynn approximation
            var meanG2 = -6.0 / (n + 1);
            var varG2 = 24.0 * n * (n - 2) * (n - 3) / ((n + 1.0) * (n + 1.0) * (n + 3.0) * (n + 5.0));
            var sqrtB2 = Math.Sqrt(varG2);
            var z2Num = (g2 - meanG2) / sqrtB2;
            var denomM = 6.0 * (1.0 * n * n - 5 * n + 2) / ((n + 7.0) * (n + 9.0)) *
                         Math.Sqrt(6.0 * (n + 3) * (n + 5) / (n * (n - 2.0) * (n - 3.0)));
            var term1 = 6.0 + (8.0 / denomM) * (2.0 / denomM + Math.Sqrt(1 + (4.0 / (denomM * denomM))));
            var term2 = 1 - (2.0 / (9.0 * term1));
            var term2Root = Math.Pow((1.0 - (2.0 / term1)) / (1 + (z2Num * Math.Sqrt(2.0 / (term1 - 4)))), 1.0 / 3.0);
            // Guards the cube-root branch when 1 − 2/term1 is effectively zero.
            if (Math.Abs(1.0 - 2.0 / term1) <= 1e-10)
            {
                term2Root = Math.Pow(1 - (2.0 / (9.0 * term1)), 3.0);
            }

            var zKurt = (term2Root - term2) / Math.Sqrt(2.0 / (9.0 * term1));
            // D'Agostino-Pearson K² = Z₁² + Z₂²
            // K² ~ chi-squared with 2 df
            var k2 = (zSkew * zSkew) + (zKurt * zKurt);
            // K² is referred to a χ² distribution with 2 df, and the p-value is clamped to [0, 1].
            var pValue = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(2, k2);
            entry.DAgostinoPearsonK2 = k2;
            entry.DAgostinoPearsonPValue = Math.Max(0, Math.Min(1, pValue));
            entry.DAgostinoPearsonPerformed = true;
        }
        catch (Exception ex)
        {
            // Numeric failures, such as a log of a non-positive value, are logged, and the test
            // stays marked as not performed.
            _logger.LogWarning(ex, "Descriptive statistics computation error");
        }
    }

    // ── Wilcoxon signed-rank W-value ────────────────────────────────
    private static void CalculateWilcoxon(DescriptiveStatisticsResultEntry entry, List<double> data, double mu0)
    {
        // Zero differences are dropped before ranking, so n counts only the nonzero differences.
        var diffs = data.Select(v => v - mu0).Where(v => v != 0).ToList();
        var n = diffs.Count;
        if (n < 2)
        {
            return;
        }

        // Rank the absolute differences
        var absVals = diffs.Select(v => Math.Abs(v)).ToArray();
        var signs = diffs.Select(v => Math.Sign(v)).ToArray();
        // The positions are ordered by absolute difference. Ties then receive the average of their
        // 1-based positions, written back to each original index.
        var order = Enumerable.Range(0, n).OrderBy(i => absVals[i]).ToArray();
        var ranks = new double[n];
        var pos = 0;
        while (pos < n)
        {
            var end = pos;
            while (end < n - 1 && absVals[order[end + 1]] == absVals[order[pos]])
            {
                end++;
            }

            var avgRank = (pos + 1 + end + 1) / 2.0;
            for (var k = pos; k <= end; k++)
            {
                ranks[order[k]] = avgRank;
            }

            pos = end + 1;
        }

        // W = sum of ranks for positive differences
        double W = 0;
        for (var i = 0; i < n; i++)
        {
            if (signs[i] > 0)
            {
                W += ranks[i];
            }
        }

        entry.WilcoxonW = W;

        // Normal approximation for p-value
        var mu = n * (n + 1.0) / 4.0;
        // The mean and SD of W under the null, used for a z approximation. Example: n = 10 gives μ
        // = 27.5 and σ ≈ 9.81.
        var sigma = Math.Sqrt(n * (n + 1.0) * ((2.0 * n) + 1.0) / 24.0);
        if (sigma > 0)
        {
            var z = (W - mu) / sigma;
            var normal = new Normal(0, 1);
            // Two-sided p-value from the standard normal.
            entry.WilcoxonPValue = 2.0 * (1.0 - normal.CumulativeDistribution(Math.Abs(z)));
        }
    }

    /// <summary>
    /// Static because the catch blocks live in static helpers. It is shared by every instance.
    /// </summary>
    private static readonly ILogger<DescriptiveStatisticsManager> _logger = LogHost.For<DescriptiveStatisticsManager>();
}
