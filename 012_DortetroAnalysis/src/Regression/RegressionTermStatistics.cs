/*
 * Fits ordinary least squares models with an intercept and reports significance statistics, either
 * per single term or per group of columns. Compute builds the design matrix itself and uses the
 * inverse of X'X to get coefficients, standard errors, t statistics and two-sided p-values.
 * ComputeGroups runs partial F-tests: it fits the full model once through FitSse, then refits with
 * each group left out in turn and compares residual sums of squares. Both public methods return an
 * empty list on unusable input or on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

public static class RegressionTermStatistics
{
    public readonly record struct TermStat(
        string Name,
        double Coefficient,
        double StdError,
        double TStatistic,
        double PValue);

    public readonly record struct GroupTermStat(
        string Name,
        double FStatistic,
        double PValue,
        int Df);

    public static IReadOnlyList<TermStat> Compute(double[] y, IReadOnlyList<(string Name, double[] Values)> terms)
    {
        if (y == null || terms == null) return Array.Empty<TermStat>();
        int n       = y.Length;
        int nPred   = terms.Count;
        // At least nPred + 2 rows are needed so the residual degrees of freedom stay positive; for
        // example, 3 terms require n >= 5, which leaves df = 1.
        if (nPred == 0 || n <= nPred + 1) return Array.Empty<TermStat>();

        try
        {
            // Build design matrix X = [1, col1, col2, ...]
            var X = Matrix<double>.Build.Dense(n, nPred + 1);
            for (int i = 0; i < n; i++)
            {
                X[i, 0] = 1.0;
                // Each term's Values must have at least n entries; a shorter array throws, and the
                // catch below turns that into an empty result.
                for (int k = 0; k < nPred; k++) X[i, k + 1] = terms[k].Values[i];
            }
            var yVec = Vector<double>.Build.DenseOfArray(y);

            var XtX    = X.TransposeThisAndMultiply(X);
            // The diagonal of this inverse gives the coefficient variances once it is scaled by
            // sigma2.
            var XtXInv = XtX.Inverse();
            var beta   = XtXInv * X.TransposeThisAndMultiply(yVec);

            var resid  = yVec - X * beta;
            double rss = resid.DotProduct(resid);
            int    df  = n - (nPred + 1);
            // Dividing by residual df rather than n gives the unbiased estimate of the error
            // variance.
            double sigma2 = rss / df;
            if (df <= 0 || double.IsNaN(sigma2) || double.IsInfinity(sigma2) || sigma2 < 0)
                return Array.Empty<TermStat>();

            var results = new List<TermStat>(nPred);
            for (int k = 0; k < nPred; k++)
            {
                // diagonal entry for column k+1 (skip intercept at index 0)
                double vii = XtXInv[k + 1, k + 1];
                // A non-positive diagonal entry yields a NaN standard error, and the NaN carries
                // through to t and p.
                double se  = vii > 0 ? Math.Sqrt(sigma2 * vii) : double.NaN;
                double bk  = beta[k + 1];
                double t   = se > 0 ? bk / se : double.NaN;
                double p   = double.IsNaN(t)
                    ? double.NaN
                    : 2.0 * (1.0 - StudentT.CDF(0, 1, df, Math.Abs(t)));

                results.Add(new TermStat(terms[k].Name, bk, se, t, p));
            }
            return results;
        }
        catch
        {
            // An exception gives the same empty list as invalid input, so a caller cannot tell the
            // two apart.
            return Array.Empty<TermStat>();
        }
    }

    /// <summary>Partial F-tests: RSS(model with all groups) vs RSS(model without group g).</summary>
    public static IReadOnlyList<GroupTermStat> ComputeGroups(double[] y, IReadOnlyList<CandidateGroup> groups)
    {
        if (y == null || groups == null || groups.Count == 0) return Array.Empty<GroupTermStat>();
        int n     = y.Length;
        int kFull = groups.Sum(g => g.Columns.Count);
        // Counts the intercept as well; for example, groups with 2, 1 and 3 columns and n = 20
        // give kFull = 6 and residualDf = 13.
        int residualDf = n - (kFull + 1);
        if (kFull == 0 || residualDf <= 0) return Array.Empty<GroupTermStat>();

        try
        {
            double rssFull = FitSse(y, groups, exclude: -1);
            double mse     = rssFull / residualDf;
            if (double.IsNaN(mse) || double.IsInfinity(mse) || mse < 0)
                return Array.Empty<GroupTermStat>();

            var results = new List<GroupTermStat>(groups.Count);
            for (int g = 0; g < groups.Count; g++)
            {
                int kG   = groups[g].Columns.Count;
                // One refit per group, so g groups cost g + 1 fits in total.
                double rssReduced = FitSse(y, groups, exclude: g);
                // Clamped at zero because rounding can leave the reduced RSS slightly below the
                // full RSS.
                double ssSeq = Math.Max(0.0, rssReduced - rssFull);
                // A perfect full fit (mse = 0) makes F and p NaN instead of dividing by zero.
                double f  = mse > 0 ? (ssSeq / kG) / mse : double.NaN;
                double p  = double.IsNaN(f) ? double.NaN : 1.0 - FisherSnedecor.CDF(kG, residualDf, f);
                results.Add(new GroupTermStat(groups[g].Name, f, p, kG));
            }
            return results;
        }
        catch
        {
            return Array.Empty<GroupTermStat>();
        }
    }

    /// <summary>
    /// Fits OLS with <c>[1, …]</c> design. When <paramref name="exclude"/> &gt;= 0, the group
    /// at that index is dropped from X — useful for the reduced model in a partial F-test.
    /// </summary>
    private static double FitSse(double[] y, IReadOnlyList<CandidateGroup> groups, int exclude)
    {
        int n = y.Length;
        int totalCols = 0;
        for (int g = 0; g < groups.Count; g++)
            if (g != exclude) totalCols += groups[g].Columns.Count;

        // Reached when the only group is excluded, which leaves the intercept alone.
        if (totalCols == 0)
        {
            // Intercept-only model: RSS = sum of squared deviations from mean
            double mean = y.Average();
            return y.Sum(v => (v - mean) * (v - mean));
        }

        var X = Matrix<double>.Build.Dense(n, totalCols + 1);
        for (int i = 0; i < n; i++)
        {
            X[i, 0] = 1.0;
            int c = 1;
            for (int g = 0; g < groups.Count; g++)
            {
                if (g == exclude) continue;
                foreach (var col in groups[g].Columns)
                    X[i, c++] = col[i];
            }
        }

        var yVec  = Vector<double>.Build.DenseOfArray(y);
        // Thin QR solves the least squares problem directly, without forming or inverting X'X as
        // Compute does.
        var beta  = X.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin).Solve(yVec);
        var resid = yVec - X * beta;
        return resid.DotProduct(resid);
    }
}
