/*
 * Flags outliers column by column: NaN entries are dropped, a Tukey-biweight mean is iterated from
 * the median with a fixed MAD-based scale, each absolute residual becomes a two-sided Student-t
 * p-value, and Benjamini-Hochberg adjusted p-values below parameter.Q mark outliers. Columns with
 * fewer than four non-NaN values are skipped and add no entry to the result. Each ROUTColumnResult
 * keeps the non-NaN values, the outliers sorted by adjusted p, and one outlier flag per original
 * row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.ROUTOutlier;

public class ROUTOutlierManager
{
    /// <summary>
    /// Throws AnalysisValidationException when no columns are given; otherwise adds results in
    /// input column order.
    /// </summary>
    public ROUTResult PerformROUT(ROUTParameter parameter)
    {
        var result = new ROUTResult();

        if (parameter.DataColumns == null || parameter.DataColumns.Count == 0)
            throw new AnalysisValidationException("ROUT requires at least one numerical column.");

        for (int c = 0; c < parameter.DataColumns.Count; c++)
        {
            var colData = parameter.DataColumns[c].ToArray();
            // Falls back to a 1-based label such as "Column 3" when names are missing or fewer
            // than the columns.
            var colName = parameter.DataColumnNames != null && c < parameter.DataColumnNames.Count
                ? parameter.DataColumnNames[c] : $"Column {c + 1}";

            // Filter NaN
            var validIndices = new List<int>();
            var values = new List<double>();
            for (int i = 0; i < colData.Length; i++)
            {
                if (!double.IsNaN(colData[i]))
                {
                    // validIndices[i] holds the original row of arr[i], so results can be mapped
                    // back past removed NaNs.
                    validIndices.Add(i);
                    values.Add(colData[i]);
                }
            }

            int n = values.Count;
            if (n < 4) continue; // Need enough data for robust estimation

            var arr = values.ToArray();
            double q = parameter.Q;

            // Robust estimation: iteratively reweighted mean with Tukey biweight
            double median = Median(arr);
            double mad = MAD(arr);
            // Scale MAD to consistent estimator of standard deviation
            const double madScale = 1.4826;
            double robustSD = mad * madScale;
            // The floor keeps the biweight divisor and t statistics finite when more than half the
            // values are equal and MAD is zero.
            if (robustSD < 1e-10) robustSD = 1e-10;

            double robustMean = median;
            const double tuningConstant = 4.685;

            // Iteratively reweighted mean
            for (int iter = 0; iter < 50; iter++)
            {
                double sumW = 0, sumWX = 0;
                for (int i = 0; i < n; i++)
                {
                    // Weights fall smoothly to zero at 4.685 robust SDs; e.g. with robustSD 1 and
                    // a point 2.3425 from the mean, u = 0.5 and w = 0.5625, while points past the
                    // cutoff get w = 0.
                    double u = (arr[i] - robustMean) / (tuningConstant * robustSD);
                    double w = Math.Abs(u) < 1.0 ? (1.0 - u * u) * (1.0 - u * u) : 0.0;
                    sumW += w;
                    sumWX += w * arr[i];
                }
                // If every point gets zero weight the mean resets to the median; the loop ends
                // after 50 passes or once the change drops below 1e-10.
                double newMean = sumW > 0 ? sumWX / sumW : median;
                if (Math.Abs(newMean - robustMean) < 1e-10) break;
                robustMean = newMean;
            }

            // Compute robust residuals
            var residuals = new double[n];
            for (int i = 0; i < n; i++)
                residuals[i] = Math.Abs(arr[i] - robustMean);

            // Compute p-values using the t-distribution-like approximation
            // Under null hypothesis, robust residuals ~ scaled t-distribution
            var pValues = new double[n];
            int df = n - 1; // degrees of freedom for one-sample t-test
            for (int i = 0; i < n; i++)
            {
                double tStat = residuals[i] / robustSD;
                pValues[i] = PValueHelpers.TwoSidedStudentT(tStat, df);
            }

            // FDR correction (Benjamini-Hochberg)
            var sortedIndices = Enumerable.Range(0, n).OrderBy(i => pValues[i]).ToArray();
            var adjustedP = new double[n];
            for (int i = 0; i < n; i++)
                adjustedP[i] = pValues[i];

            // BH adjustment
            var adjustedArray = new double[n];
            // Walks from largest p to smallest so each adjusted value is capped by the next larger
            // one. Example with n = 3 and p = 0.01, 0.04, 0.03: ranks give 0.04*3/3 = 0.04, then
            // min(0.03*3/2 = 0.045, 0.04) = 0.04, then 0.01*3/1 = 0.03.
            for (int rank = n - 1; rank >= 0; rank--)
            {
                int idx = sortedIndices[rank];
                double adj = pValues[idx] * n / (rank + 1.0);
                if (rank < n - 1)
                    adj = Math.Min(adj, adjustedArray[sortedIndices[rank + 1]]);
                adjustedArray[idx] = Math.Min(adj, 1.0);
            }
            for (int i = 0; i < n; i++)
                adjustedP[sortedIndices[i]] = adjustedArray[sortedIndices[i]];

            // Determine outliers
            var isOutlier = new bool[n];
            var outlierEntries = new List<ROUTOutlierEntry>();
            int nOutliers = 0;

            for (int i = 0; i < n; i++)
            {
                // Strict comparison, so an adjusted p equal to Q is not an outlier.
                isOutlier[i] = adjustedP[i] < q;
                if (isOutlier[i])
                {
                    nOutliers++;
                    outlierEntries.Add(new ROUTOutlierEntry
                    {
                        RowIndex = validIndices[i],
                        Value = arr[i],
                        AbsResidual = residuals[i],
                        FDRAdjustedP = adjustedP[i]
                    });
                }
            }

            // Map back to full array
            var fullIsOutlier = new bool[colData.Length];
            // Rows that held NaN stay false.
            for (int i = 0; i < n; i++)
                fullIsOutlier[validIndices[i]] = isOutlier[i];

            // Data holds only non-NaN values while IsOutlier spans every original row, so their
            // lengths differ when NaNs were removed.
            result.Columns.Add(new ROUTColumnResult
            {
                ColumnName = colName,
                N = n,
                NOutliers = nOutliers,
                RobustMean = robustMean,
                RobustSD = robustSD,
                Outliers = outlierEntries.OrderBy(o => o.FDRAdjustedP).ToList(),
                Data = arr,
                IsOutlier = fullIsOutlier
            });
        }

        return result;
    }

    /// <summary>
    /// Sorts a copy; even counts average the two middle values, e.g. {1, 3, 8, 9} gives 5.5. An
    /// empty array throws, which the n &lt; 4 skip prevents.
    /// </summary>
    private static double Median(double[] data)
    {
        var sorted = data.OrderBy(v => v).ToArray();
        int n = sorted.Length;
        if (n % 2 == 0)
            return (sorted[n / 2 - 1] + sorted[n / 2]) / 2.0;
        return sorted[n / 2];
    }

    /// <summary>
    /// E.g. {1, 2, 3, 4, 100} has median 3, deviations {2, 1, 0, 1, 97}, so MAD is 1.
    /// </summary>
    private static double MAD(double[] data)
    {
        double med = Median(data);
        var absDevs = data.Select(v => Math.Abs(v - med)).ToArray();
        return Median(absDevs);
    }
}

/// <summary>
/// PerformROUT fills only Columns.
/// </summary>
public class ROUTResult : IAnalysisResult
{
    public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.ROUTOutlier;
    public List<string> ValidationWarnings { get; set; } = new();
    public List<ROUTColumnResult> Columns { get; set; } = new();
}

/// <summary>
/// N counts non-NaN values; NOutliers equals the Outliers count.
/// </summary>
public class ROUTColumnResult
{
    public string ColumnName { get; set; }
    public int N { get; set; }
    public int NOutliers { get; set; }
    public double RobustMean { get; set; }
    public double RobustSD { get; set; }
    public List<ROUTOutlierEntry> Outliers { get; set; } = new();
    public double[] Data { get; set; }
    public bool[] IsOutlier { get; set; }
}

/// <summary>
/// RowIndex is the position in the original column, NaN rows included; AbsResidual is the distance
/// from RobustMean.
/// </summary>
public class ROUTOutlierEntry
{
    public int RowIndex { get; set; }
    public double Value { get; set; }
    public double AbsResidual { get; set; }
    public double FDRAdjustedP { get; set; }
}
