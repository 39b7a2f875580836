using System;
using System.Text.Json.Serialization;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Robust linear regression estimator (M-estimator) that replaces ordinary least
/// squares (OLS) when residuals exhibit heavy tails or outliers.
/// 
/// The model is fitted via iteratively re-weighted least squares (IRLS). Residuals
/// are scaled by a robust dispersion estimator (Median Absolute Deviation), and
/// observations that deviate strongly from the fit are down-weighted by a chosen
/// ρ-function (Huber = default, Tukey bi-weight = optional). After convergence
/// the output has the same shape as OLS output (coefficient estimate, standard
/// error, p-value).
/// </summary>
public static class RobustLinearRegression
{
    /// <summary>Chosen ρ-function. Huber is the conservative default (Tuning = 1.345 MAD).</summary>
    public enum WeightFunction { Huber = 0, TukeyBiweight = 1 }

    /// <summary>
    /// Performs robust linear regression.
    /// </summary>
    /// <param name="X">Design matrix: n rows, k predictor columns.</param>
    /// <param name="y">Response vector of length n.</param>
    /// <param name="weightFn">ρ-function (default Huber).</param>
    /// <param name="tuning">Robustness parameter (default 1.345 for Huber, 4.685 for TukeyBiweight).</param>
    /// <param name="maxIter">Maximum number of IRLS iterations (default 50).</param>
    /// <param name="tol">Relative L2 change tolerance for convergence (default 1e-6).</param>
    /// <returns>A fit result on success, or <c>null</c> if the system is ill-conditioned.</returns>
    public static FitResult? Fit(double[,] X, double[] y,
        WeightFunction weightFn = WeightFunction.Huber,
        double? tuning = null,
        int maxIter = 50,
        double tol = 1e-6)
    {
        if (X == null) throw new ArgumentNullException(nameof(X));
        if (y == null) throw new ArgumentNullException(nameof(y));

        int n = X.GetLength(0);
        int k = X.GetLength(1);

        if (y.Length != n)
            throw new ArgumentException($"y-Länge {y.Length} ≠ X-Zeilen {n}", nameof(y));
        if (n <= k)
            return null; // Unterbestimmt: Fit unmöglich

        // Tuning falls back to 1.345 for Huber and 4.685 otherwise; an explicit value overrides
        // both, and ComputeSandwichSe must be given the same value to reproduce the same ψ.
        double c = tuning ?? (weightFn == WeightFunction.Huber ? 1.345 : 4.685);

        var Xm = Matrix<double>.Build.DenseOfArray(X);
        var yv = Vector<double>.Build.DenseOfArray(y);

        // Start: OLS als Cold-Start
        // Skalenschätzung für den ersten Gewichts-Durchlauf.
        Vector<double> beta;
        // Any solver failure on the OLS start, such as singular X'X, becomes a null result rather
        // than an exception.
        try { beta = SolveOls(Xm, yv); }
        catch { return null; }

        var residuals = yv - Xm * beta;
        // When more than half the residuals share one value, as in an exact fit, the MAD is zero,
        // the loop below never runs and the OLS coefficients are returned with unit weights.
        double scale = MadScale(residuals);

        // Gewichte initial: w_i = 1 → IRLS-Iter 0 = OLS (Invarianz-Garantie)
        var w = Vector<double>.Build.Dense(n, 1.0);

        bool converged = false;
        int iter = 0;
        // The loop stops early once the scale reaches zero, because scaled residuals u = r/scale
        // would then be infinite or NaN.
        for (iter = 0; iter < maxIter && scale > 0.0; iter++)
        {
            // --- Neue Gewichte berechnen
            for (int i = 0; i < n; i++)
            {
                // Weights always come from the residuals of the previous estimate, so each pass is
                // one reweighting step of IRLS.
                double u = residuals[i] / scale;
                w[i] = weightFn switch
                {
                    WeightFunction.Huber => HuberWeight(u, c),
                    WeightFunction.TukeyBiweight => TukeyBiweightWeight(u, c),
                    _ => 1.0
                };
            }

            // --- Gewichtete Regression neu schätzen
            Vector<double> betaNew;
            try { betaNew = SolveWls(Xm, yv, w); }
            catch { return null; }

            // --- Konvergenz checken
            double delta = (betaNew - beta).L2Norm();
            // The floor of 1e-12 keeps the relative change finite when the previous coefficients
            // are all zero.
            double baseNorm = Math.Max(beta.L2Norm(), 1e-12);
            beta = betaNew;
            residuals = yv - Xm * beta;
            scale = MadScale(residuals);

            // The residuals and scale are refreshed before this test, so on exit they belong to
            // the returned beta even though w still holds the weights that produced it.
            if (delta / baseNorm < tol)
            {
                converged = true;
                // The increment is applied by hand because break skips the loop's own increment;
                // converging on the first pass therefore reports 1 iteration.
                iter++;
                break;
            }
        }

        // --- Standard-Fehler und p-Werte aus gewichteter Kovarianzmatrix
        var stderr = new double[k];
        var pvals = new double[k];
        // With zero scale every variance would be zero, so standard errors are set to 0 and
        // p-values to NaN instead.
        if (scale > 0.0)
        {
            try
            {
                // W holds the weights used in the last solve, so the covariance matches the final
                // coefficients.
                var W = Matrix<double>.Build.SparseDiagonal(n, n, i => w[i]);
                var XT_WX = Xm.TransposeThisAndMultiply(W * Xm);
                var cov = XT_WX.Inverse();
                // Skalierung: MAD-Schätzung der Residuenskala ist robust gegen
                // Ausreißer und wird anstelle des üblichen RMSE² benutzt.
                double rmse = scale;
                for (int j = 0; j < k; j++)
                {
                    // Variance is scale² times the diagonal of (X'WX)^-1; for example, a scale of
                    // 2 and a diagonal entry of 0.25 give a variance of 1 and a standard error of
                    // 1.
                    double varJ = rmse * rmse * cov[j, j];
                    stderr[j] = Math.Sqrt(Math.Max(0, varJ));
                    if (stderr[j] > 0.0)
                    {
                        // The t distribution has n−k degrees of freedom, which is positive because
                        // n > k is checked at entry.
                        var td = new StudentT(0, 1, n - k);
                        double tval = Math.Abs(beta[j] / stderr[j]);
                        // Two-sided p-value: a t of 1.96 with many degrees of freedom gives about
                        // 0.05.
                        pvals[j] = 2.0 * (1.0 - td.CumulativeDistribution(tval));
                    }
                    else
                    {
                        pvals[j] = double.NaN;
                    }
                }
            }
            catch
            {
                // A failed inversion leaves the coefficients in the result but marks every
                // standard error 0 and every p-value NaN.
                for (int j = 0; j < k; j++) { stderr[j] = 0.0; pvals[j] = double.NaN; }
            }
        }
        else
        {
            for (int j = 0; j < k; j++) { stderr[j] = 0.0; pvals[j] = double.NaN; }
        }

        return new FitResult(
            Coefficients: beta.ToArray(),
            StandardErrors: stderr,
            PValues: pvals,
            Residuals: residuals.ToArray(),
            FinalWeights: w.ToArray(),
            Sigma: scale,
            Converged: converged,
            Iterations: iter,
            Weights: weightFn);
    }

    /// <summary>
    /// Computes sandwich estimator (HC0) standard errors for a previously fitted
    /// robust regression. The sandwich estimator is consistent under
    /// heteroskedasticity. Returns <c>null</c> if the fit does not match the
    /// design matrix or the covariance cannot be computed.
    /// </summary>
    public static SandwichResult? ComputeSandwichSe(FitResult fit, double[,] X, double? tuning = null)
    {
        if (fit == null) throw new ArgumentNullException(nameof(fit));
        if (X == null) throw new ArgumentNullException(nameof(X));

        int n = X.GetLength(0);
        int k = X.GetLength(1);
        // A fit of another shape cannot be matched to this design matrix, so null is returned
        // instead of an exception.
        if (fit.Coefficients.Length != k) return null;
        if (fit.Residuals.Length != n) return null;
        // A zero scale cannot scale residuals, and fits from the zero-scale path always have Sigma
        // 0.
        if (fit.Sigma <= 0.0) return null;

        double c = tuning ?? (fit.Weights == WeightFunction.Huber ? 1.345 : 4.685);

        // ψ²: Quadrat der ψ-Funktion an jedem skalierten Residuum.
        var psi2 = new double[n];
        for (int i = 0; i < n; i++)
        {
            double u = fit.Residuals[i] / fit.Sigma;
            psi2[i] = fit.Weights switch
            {
                WeightFunction.Huber          => HuberPsi2(u, c),
                WeightFunction.TukeyBiweight  => TukeyBiweightPsi2(u, c),
                _ => u * u
            };
        }

        try
        {
            var Xm = Matrix<double>.Build.DenseOfArray(X);
            var W = Matrix<double>.Build.SparseDiagonal(n, n, i => fit.FinalWeights[i]);
            var XT_WX = Xm.TransposeThisAndMultiply(W * Xm);
            var cov = XT_WX.Inverse();

            // Meat: Summe der mit ψ² gewichteten äußeren Produkte der Zeilen von X.
            var Meat = Matrix<double>.Build.Dense(k, k);
            for (int i = 0; i < n; i++)
            {
                // Residuals with zero ψ², as with Tukey beyond c or an exact zero residual, add
                // nothing to the meat.
                if (psi2[i] <= 0.0) continue;
                for (int a = 0; a < k; a++)
                {
                    // Only the upper triangle is computed; each off-diagonal term is mirrored so
                    // the meat stays symmetric.
                    for (int b = a; b < k; b++)
                    {
                        double term = psi2[i] * X[i, a] * X[i, b];
                        Meat[a, b] += term;
                        if (a != b) Meat[b, a] += term;
                    }
                }
            }

            double varScale = fit.Sigma * fit.Sigma;
            // Bread, then scaled meat, then bread: cov · (σ²·Meat) · cov.
            var Sandwich = cov * (varScale * Meat) * cov;
            var se = new double[k];
            var pv = new double[k];
            int df = n - k;
            var td = new StudentT(0, 1, df);
            for (int j = 0; j < k; j++)
            {
                double d = Sandwich[j, j];
                // A non-positive or NaN diagonal from rounding yields standard error 0 and p-value
                // NaN instead of an exception from a square root.
                if (d <= 0.0 || double.IsNaN(d))
                {
                    se[j] = 0.0;
                    pv[j] = double.NaN;
                    continue;
                }
                se[j] = Math.Sqrt(d);
                pv[j] = 2.0 * (1.0 - td.CumulativeDistribution(Math.Abs(fit.Coefficients[j] / se[j])));
            }
            return new SandwichResult(se, pv);
        }
        catch
        {
            return null;
        }
    }

    private static double HuberPsi2(double u, double c)
    {
        double au = Math.Abs(u);
        // Inside ±c, ψ(u)=u, so ψ² = u²; outside, ψ is clipped to ±c.
        if (au <= c) return u * u;
        return c * c;
    }

    private static double TukeyBiweightPsi2(double u, double c)
    {
        double au = Math.Abs(u);
        if (au > c) return 0.0;
        double t = u / c;
        double t2 = 1.0 - t * t;
        // ψ(u) = u(1−(u/c)²)², so ψ² has the fourth power; for example, u = c/2 gives u²·0.75⁴.
        return u * u * t2 * t2 * t2 * t2;
    }

    private static double HuberWeight(double u, double c)
    {
        double au = Math.Abs(u);
        // For example, with c = 1.345, a residual of 2.69 scale units gets weight 0.5.
        return au <= c ? 1.0 : c / au;
    }

    private static double TukeyBiweightWeight(double u, double c)
    {
        double au = Math.Abs(u);
        // Beyond c a point gets weight zero and drops out of the weighted solve entirely.
        if (au > c) return 0.0;
        double t = u / c;
        double t2 = 1.0 - t * t;
        return t2 * t2;
    }

    private static Vector<double> SolveOls(Matrix<double> X, Vector<double> y)
    {
        // β = (X'X)^-1 X'y über Normal Equations
        var XtX = X.TransposeThisAndMultiply(X);
        var Xty = X.TransposeThisAndMultiply(y);
        // Solving X'X directly squares the condition number, so nearly collinear columns lose
        // precision.
        return XtX.Solve(Xty);
    }

    private static Vector<double> SolveWls(Matrix<double> X, Vector<double> y, Vector<double> w)
    {
        var n = X.RowCount;
        var W = Matrix<double>.Build.SparseDiagonal(n, n, i => w[i]);
        // If too many weights are zero, X'WX may turn singular even when X'X is not; the caller
        // catches this.
        var XtWX = X.TransposeThisAndMultiply(W * X);
        var XtWy = X.TransposeThisAndMultiply(W * y);
        return XtWX.Solve(XtWy);
    }

    /// <summary>Robust dispersion estimator: MAD multiplied by 1.4826 (consistency constant for Gaussian).</summary>
    private static double MadScale(Vector<double> r)
    {
        var arr = r.ToArray();
        double med = Median(arr);
        var dev = new double[arr.Length];
        for (int i = 0; i < arr.Length; i++) dev[i] = Math.Abs(arr[i] - med);
        // For example, residuals −1, 0, 3 have median 0, deviations 1, 0, 3 and a scale of 1.4826.
        return 1.4826 * Median(dev);
    }

    private static double Median(double[] values)
    {
        // An empty input yields 0 instead of throwing.
        if (values.Length == 0) return 0.0;
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        int m = sorted.Length / 2;
        // For an even count, the median is the mean of the two middle values.
        return sorted.Length % 2 == 0 ? 0.5 * (sorted[m - 1] + sorted[m]) : sorted[m];
    }

    /// <summary>
    /// Sandwich (heteroskedasticity-robust) standard error estimates. The
    /// model-based covariance (W⁻¹ scaled by the MAD dispersion) ignores
    /// residual-level variation; the sandwich estimator (HC0) corrects for
    /// that with a ψ² weighting in the middle (meat) of the sandwich.
    /// </summary>
    public sealed record SandwichResult(double[] StandardErrors, double[] PValues);

/// <summary>
/// Complete result of a robust IRLS fit: coefficients, standard errors,
/// p-values, residuals, final weights, robust scale, convergence state,
/// iteration count and the ρ-function used.
/// </summary>
public sealed record FitResult(
    double[] Coefficients,
    double[] StandardErrors,
    double[] PValues,
    double[] Residuals,
    double[] FinalWeights,
    double Sigma,
    bool Converged,
    int Iterations,
    WeightFunction Weights);
}
