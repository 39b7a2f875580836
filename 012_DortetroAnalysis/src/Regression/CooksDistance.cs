using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Cook's distance for OLS multi-predictor fits. Identifies
/// influential observations whose deletion would substantially
/// change the coefficient estimates.
///
/// **Formula** (Cook 1979): for each observation i,
///     Dᵢ = (rᵢ² / (k · MSE)) · (hᵢᵢ / (1 − hᵢᵢ)²)
///
/// where rᵢ = residual, k = number of parameters (including
/// intercept), MSE = mean squared error (residual / df.error),
/// hᵢᵢ = leverage (diagonal of the hat matrix H = X · (X'X)⁻¹ · X').
///
/// **Rule of thumb** (Cook 1979): Dᵢ > 4/n flags an influential
/// observation. Some texts use the stricter 1 / F_{α/2 ; k ; n−k}
/// threshold; our default is the 4/n common convention. Exposed
/// as a [Cutoff] field on the returned [CooksReport] so users can
/// compare against either threshold.
/// </summary>
public static class CooksDistance
{
    public sealed record CooksReport(
        IReadOnlyList<double> Distances,
        IReadOnlyList<double> Leverage,
        double Cutoff,
        int ParameterCount,
        IReadOnlyList<int> OutlierIndices);

    /// <summary>
    /// Compute Cook's distance for an OLS multi-predictor fit.
    /// </summary>
    /// <param name="predictors">Per-observation predictor vectors
    ///                          (n × p matrix; intercept not yet included).</param>
    /// <param name="response">Response vector (length n).</param>
    /// <returns>CooksReport with per-observation Dᵢ, leverage
    ///          values, the 4/n cutoff, the parameter count k,
    ///          and the indices of flagged observations. Null
    ///          when input is invalid (length mismatch, n ≤  k,
    ///          singular XᵀX).</returns>
    public static CooksReport? Compute(double[][] predictors, double[] response)
    {
        if (predictors == null || response == null) return null;
        var n = response.Length;
        if (n == 0 || predictors.Length != n) return null;

        // The predictor count is read from the first row only; all rows are assumed to have the
        // same length.
        var k = predictors[0].Length;
        if (k < 1) return null;

        // Design matrix with intercept column [1 | X]: n × (k+1).
        var cols = k + 1;
        // With k predictors plus intercept, n must exceed k + 2, e.g. 2 predictors need at least 6
        // observations.
        if (n <= cols + 1) return null;  // need df_resid ≥ 2 for sensible Cook's

        var X = Matrix<double>.Build.Dense(n, cols, (i, j) => j == 0 ? 1.0 : predictors[i][j - 1]);
        var y = Vector<double>.Build.Dense(response);

        // Hat matrix: H = X · (XᵀX)⁻¹ · Xᵀ. We only need the diagonal
        // (leverage hᵢᵢ), which decomposes as
        //   hᵢᵢ = xᵢᵀ · (XᵀX)⁻¹ · xᵢ
        // for the i-th row xᵢ of X, so we invert XᵀX once and slice
        // rows by index.
        Matrix<double> xtxInv;
        try
        {
            xtxInv = X.TransposeThisAndMultiply(X).Inverse();
        }
        catch
        {
            return null;  // singular XᵀX — collinear predictors
        }
        // Inverse() may return non-finite values instead of throwing for a near-singular matrix,
        // so the result is checked explicitly.
        if (xtxInv.Enumerate().Any(v => double.IsNaN(v) || double.IsInfinity(v))) return null;

        var beta = xtxInv * X.TransposeThisAndMultiply(y);
        var fitted = X * beta;
        var residuals = y - fitted;
        var dfResid = n - cols;
        var mse = residuals.DotProduct(residuals) / dfResid;
        // A perfect fit gives MSE 0, which would divide by zero below, so it is reported as no
        // result.
        if (double.IsNaN(mse) || mse <= 0)
            return null;

        var distances = new double[n];
        var leverage = new double[n];
        var outliers = new List<int>();
        // The cutoff shrinks with n: 20 observations give 0.2, 100 give 0.04.
        var cutoff = 4.0 / n;  // Cook's (1979) rule-of-thumb threshold

        for (int i = 0; i < n; i++)
        {
            var row = X.Row(i);
            // hᵢᵢ = rowᵀ · (XᵀX)⁻¹ · row
            double h = row.DotProduct(xtxInv * row);
            leverage[i] = h;

            // Clamp h near 1 to avoid divide-by-zero in (1−h)² term.
            // Standard Cook (1979) — caller can inspect leverage[i] directly.
            var oneMinusH = System.Math.Max(1 - h, 1e-12);
            var ri = residuals[i];
            // cols (k + 1, intercept included) is the parameter count in the formula, and it is
            // what the report returns as ParameterCount.
            var d = (ri * ri * h) / (cols * mse * oneMinusH * oneMinusH);
            distances[i] = d;
            if (d > cutoff) outliers.Add(i);
        }

        return new CooksReport(distances, leverage, cutoff, cols, outliers);
    }
}
