/*
 * Computes regression diagnostics as static functions over arrays and MathNet matrices, which
 * callers pass in precomputed. Leverage feeds standardized residuals, Cook's distance, DFFITS and
 * HC3 standard errors. Residuals feed the Durbin-Watson and Breusch-Pagan tests. VIF, AIC/BIC/AICc
 * and the condition number measure collinearity and support model comparison. Most matrix-based
 * methods catch exceptions, log them at debug level and return zeros, NaN or neutral values, so a
 * singular or failed step does not stop the wider analysis.
 */
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using System;
using System.Linq;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Stateless diagnostic functions for polynomial and multiple linear regression.
/// </summary>
public static class RegressionDiagnosticsHelper
{
    #region Leverage

    /// <summary>
    /// The shared logger records the exceptions caught below.
    /// </summary>
    private static readonly ILogger _logger = LogHost.For(typeof(RegressionDiagnosticsHelper));

    /// <summary>
    /// Leverage is the diagonal of the hat matrix X(XᵀX)⁻¹Xᵀ. The full n×n product is formed before
    /// the diagonal is read, so memory grows with n². If the computation throws, the array stays
    /// all zeros.
    /// </summary>
    public static double[] ComputeLeverage(Matrix<double> matrixX, Matrix<double> xtxInv, int n)
    {
        var leverage = new double[n];
        try
        {
            var hat = matrixX * xtxInv * matrixX.Transpose();
            for (int i = 0; i < n; i++)
                leverage[i] = hat[i, i];
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Matrix singular during leverage computation, returning zeros"); }
        return leverage;
    }

    public static double ComputeLeverageSingle(Vector<double> xi, Matrix<double> xtxInv)
    {
        // Leverage for one row: xᵢᵀ(XᵀX)⁻¹xᵢ, the same value the hat-matrix diagonal gives for
        // that row.
        return xi.DotProduct(xtxInv * xi);
    }

    #endregion

    #region Standardized Residuals

    public static double[] ComputeStandardizedResiduals(double[] residuals, double[] leverage, double mse, int n)
    {
        var stdRes = new double[n];
        double sigma = Math.Sqrt(mse);
        for (int i = 0; i < n; i++)
        {
            // Each residual is divided by σ·√(1 − hᵢᵢ). Clamping 1 − h at 1e-12 avoids a square
            // root of a negative number or a zero divisor at leverage 1. An MSE of zero gives 0
            // for every point.
            double denom = sigma * Math.Sqrt(Math.Max(1.0 - leverage[i], 1e-12));
            stdRes[i] = denom > 0 ? residuals[i] / denom : 0.0;
        }
        return stdRes;
    }

    #endregion

    #region Cook's Distance

    public static double[] ComputeCooksDistance(double[] residuals, double[] leverage, double mse, int parameterCount, int n)
    {
        var cooksD = new double[n];
        for (int i = 0; i < n; i++)
        {
            double hii = leverage[i];
            double denom = Math.Max(1.0 - hii, 1e-12);
            // Cook's D = e²h / (k·MSE·(1 − h)²). With e = 2, h = 0.5, MSE = 1, k = 2 this is 2 /
            // 0.5 = 4.
            cooksD[i] = (residuals[i] * residuals[i] * hii) / (parameterCount * mse * denom * denom);
        }
        return cooksD;
    }

    public static double[] ComputeCooksDistanceFromStdResiduals(double[] stdResiduals, double[] leverage, int parameterCount, int n)
    {
        var cooksD = new double[n];
        for (int i = 0; i < n; i++)
        {
            double denom = Math.Max(1.0 - leverage[i], 1e-12);
            // This is the same measure written with standardized residuals: r²h / (k(1 − h)). In
            // the example above r² = 4/0.5 = 8, giving 8·0.5 / (2·0.5) = 4.
            cooksD[i] = denom > 0
                ? (stdResiduals[i] * stdResiduals[i] * leverage[i]) / (parameterCount * denom)
                : 0.0;
        }
        return cooksD;
    }

    #endregion

    #region DFFITS

    public static double[] ComputeDFFITS(double[] stdResiduals, double[] leverage, int n)
    {
        var dffits = new double[n];
        for (int i = 0; i < n; i++)
        {
            double hii = leverage[i];
            double denom = Math.Max(1.0 - hii, 1e-12);
            double hatAdjust = Math.Sqrt(hii / denom);
            // DFFITS scales each standardized residual by √(h/(1 − h)); at h = 0.5 the factor is
            // 1, and it grows quickly as h nears 1.
            dffits[i] = stdResiduals[i] * hatAdjust;
        }
        return dffits;
    }

    #endregion

    #region Durbin-Watson

    public static double ComputeDurbinWatson(double[] residuals)
    {
        int n = residuals.Length;
        double sumDiffSquared = 0.0;
        double sumEResiduals = 0.0;
        for (int j = 0; j < n; j++)
        {
            sumEResiduals += residuals[j] * residuals[j];
            if (j > 0)
            {
                double d = residuals[j] - residuals[j - 1];
                sumDiffSquared += Math.Pow(d, 2);
            }
        }
        // DW is the sum of squared successive differences over the sum of squares. For residuals
        // [1, −1, 1] this is (4 + 4)/3 ≈ 2.67. When all residuals are zero it returns 2.0, the
        // no-autocorrelation value.
        return sumEResiduals > 0 ? sumDiffSquared / sumEResiduals : 2.0;
    }

    public static (double DW, double PValue) ComputeDurbinWatsonSorted(double[] residuals, double[] xValues)
    {
        int n = residuals.Length;
        // Residuals are put in ascending x order, so autocorrelation is measured along the
        // predictor rather than in input row order.
        var sortIdx = Enumerable.Range(0, n).OrderBy(i => xValues[i]).ToArray();
        var sortedRes = new double[n];
        for (int i = 0; i < n; i++) sortedRes[i] = residuals[sortIdx[i]];
        double dw = ComputeDurbinWatson(sortedRes);
        // The p-value uses a normal approximation centred at 2 with standard error √(4/n). For n =
        // 16 the SE is 0.5, so DW = 1 gives z = −2.
        double dwSE = Math.Sqrt(4.0 / n);
        double dwP = PValueHelpers.TwoSidedNormal((dw - 2.0) / dwSE);
        return (dw, dwP);
    }

    #endregion

    #region Breusch-Pagan

    public static (double LM, double PValue) ComputeBreuschPaganAccord(double[][] inputs, double[] residuals, double sse, int n, int p)
    {
        double lm = 0, pValue = 1.0;
        try
        {
            double sigmaHat4 = sse / n;
            double[] u2 = new double[n];
            // Dividing by SSE/n scales the squared residuals to a mean of 1 before the auxiliary
            // fit.
            for (int i = 0; i < n; i++) u2[i] = (residuals[i] * residuals[i]) / sigmaHat4;

            var auxRegression = new OrdinaryLeastSquares { UseIntercept = true };
            var auxModel = auxRegression.Learn(inputs, u2);
            double auxR2 = auxModel.CoefficientOfDetermination(inputs, u2);
            // The LM statistic is n times the R² of the squared-residual regression on the inputs,
            // and it is compared with χ² on p degrees of freedom. If p is 0 or anything throws,
            // the p-value stays 1.0 (LM stays 0 on a throw).
            lm = n * auxR2;

            if (p > 0)
                pValue = 1.0 - new MathNet.Numerics.Distributions.ChiSquared(p).CumulativeDistribution(lm);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Auxiliary regression failed during Breusch-Pagan test"); }
        return (lm, pValue);
    }

    public static (double LM, double PValue) ComputeBreuschPaganMatrix(Matrix<double> matX, Matrix<double> xtxInv, double[] residuals, double sse, int n, int degreesOfFreedom)
    {
        double lm = double.NaN, pValue = double.NaN;
        try
        {
            double sigmaHat4 = sse / n;
            var u2Data = new double[n];
            for (int i = 0; i < n; i++) u2Data[i] = (residuals[i] * residuals[i]) / sigmaHat4;
            var u2Normalized = Vector<double>.Build.DenseOfArray(u2Data);

            // The auxiliary regression reuses the main model's (XᵀX)⁻¹, so the squared residuals
            // are regressed on the same design columns without a new inversion.
            var auxBetaNormalized = xtxInv * matX.Transpose() * u2Normalized;
            var fittedNormalized = new double[n];
            for (int i = 0; i < n; i++)
            {
                double val = 0;
                for (int k = 0; k < matX.ColumnCount; k++) val += auxBetaNormalized[k] * matX[i, k];
                fittedNormalized[i] = val;
            }

            double u2Mean = u2Data.Average();
            double ess = 0;
            for (int i = 0; i < n; i++) ess += (fittedNormalized[i] - u2Mean) * (fittedNormalized[i] - u2Mean);

            // This variant uses half the explained sum of squares of the scaled squared residuals
            // as LM, with the caller's degrees of freedom. On failure both values stay NaN.
            lm = ess / 2.0;
            pValue = 1.0 - new MathNet.Numerics.Distributions.ChiSquared(degreesOfFreedom).CumulativeDistribution(lm);
        }
        catch (Exception ex) { _logger.LogDebug(ex, "Auxiliary regression failed during Breusch-Pagan matrix test"); }
        return (lm, pValue);
    }

    #endregion

    #region VIF

    /// <summary>
    /// Computes VIF for multiple linear regression (predictors stored in columns of inputs[][]).
    /// </summary>
    public static double[] ComputeVIF(double[][] inputs, int n, int p)
    {
        var vif = new double[p];
        // With two or more predictors, each column j is regressed on all the others; a single
        // predictor gets VIF 1, and p = 0 returns an empty array.
        if (p >= 2)
        {
            for (int j = 0; j < p; j++)
            {
                try
                {
                    var xj = new double[n];
                    var xOthers = new double[n][];
                    for (int i = 0; i < n; i++)
                    {
                        xj[i] = inputs[i][j];
                        xOthers[i] = new double[p - 1];
                        int k = 0;
                        for (int m = 0; m < p; m++)
                        {
                            if (m != j) xOthers[i][k++] = inputs[i][m];
                        }
                    }
                    var auxReg = new OrdinaryLeastSquares { UseIntercept = true };
                    var auxModel = auxReg.Learn(xOthers, xj);
                    double r2 = auxModel.CoefficientOfDetermination(xOthers, xj);
                    // VIF = 1/(1 − R²): for example, R² = 0.8 gives 5. A perfect fit (R² ≥ 1) is
                    // reported as infinity, and a failed auxiliary fit is reported as 1.
                    vif[j] = r2 < 1.0 ? 1.0 / (1.0 - r2) : double.PositiveInfinity;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "VIF computation failed for predictor {Index}, returning 1", j);
                    vif[j] = 1;
                }
            }
        }
        else if (p == 1)
        {
            vif[0] = 1;
        }
        return vif;
    }

    /// <summary>
    /// Computes VIF for polynomial regression (terms are powers of a single predictor).
    /// </summary>
    public static double[] ComputeVIFPolynomial(double[] xs, int degree, int n)
    {
        // Degrees below 2 have only one power term, so no VIF array is produced and the caller
        // gets null.
        if (degree < 2) return null;
        var vif = new double[degree];
        for (int d = 1; d <= degree; d++)
        {
            var yj = new double[n];
            var otherFeatures = new double[n][];
            for (int i = 0; i < n; i++)
            {
                yj[i] = Math.Pow(xs[i], d);
                // Each row of the auxiliary design is an intercept column plus every power from 1
                // to degree except the current term d.
                var features = new System.Collections.Generic.List<double> { 1.0 };
                for (int df = 1; df <= degree; df++)
                {
                    if (df != d) features.Add(Math.Pow(xs[i], df));
                }
                otherFeatures[i] = features.ToArray();
            }

            var matJ = Matrix<double>.Build.DenseOfRowArrays(otherFeatures);
            var vecJ = Vector<double>.Build.DenseOfArray(yj);
            try
            {
                // The coefficients come from the normal equations with an explicit inverse. A
                // singular design throws, and the catch below then records NaN for that term,
                // unlike ComputeVIF, which records 1.
                var betaJ = matJ.TransposeThisAndMultiply(matJ).Inverse() * matJ.Transpose() * vecJ;
                var fittedJ = new double[n];
                for (int i = 0; i < n; i++) fittedJ[i] = matJ.Row(i) * betaJ;

                double meanYj = yj.Average();
                double sst = yj.Sum(y => (y - meanYj) * (y - meanYj));
                double ssrj = 0;
                for (int i = 0; i < n; i++) ssrj += (yj[i] - fittedJ[i]) * (yj[i] - fittedJ[i]);
                double r2j = sst > 0 ? 1.0 - (ssrj / sst) : 0;
                vif[d - 1] = r2j < 1.0 ? 1.0 / (1.0 - r2j) : double.PositiveInfinity;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "VIF polynomial computation failed for term {Index}, returning NaN", d);
                vif[d - 1] = double.NaN;
            }
        }
        return vif;
    }

    #endregion

    #region Model Comparison Statistics

    public static double ComputeAIC(double sse, int n, int parameterCount)
    {
        if (n <= 0) return double.NaN;
        // AIC = n·ln(SSE/n) + 2k. Clamping SSE at 1e-15 keeps a perfect fit finite instead of −∞,
        // and n ≤ 0 gives NaN.
        return n * Math.Log(Math.Max(sse, 1e-15) / n) + 2.0 * parameterCount;
    }

    public static double ComputeBIC(double sse, int n, int parameterCount)
    {
        if (n <= 0) return double.NaN;
        // BIC replaces the 2k penalty with k·ln(n), so it penalises extra terms more heavily once
        // n exceeds about 7.4.
        return n * Math.Log(Math.Max(sse, 1e-15) / n) + Math.Log(n) * parameterCount;
    }

    public static double ComputeAICc(double sse, int n, int parameterCount)
    {
        double aic = ComputeAIC(sse, n, parameterCount);
        int denom = n - parameterCount - 1;
        if (denom <= 0) return double.NaN;
        // AICc adds 2k(k + 1)/(n − k − 1); for n = 20 and k = 3 that is 24/16 = 1.5. It returns
        // NaN when n − k − 1 ≤ 0.
        return aic + (2.0 * parameterCount * (parameterCount + 1)) / denom;
    }

    #endregion

    #region Condition Number

    public static double ComputeConditionNumber(Matrix<double> xtx)
    {
        try
        {
            var evds = xtx.Evd();
            // Only the real parts of the eigenvalues are kept, sorted from largest to smallest.
            var eigenValues = evds.EigenValues.Select(c => c.Real).OrderByDescending(v => v).ToArray();
            double maxEig = eigenValues[0];
            double minEig = eigenValues.Last();
            // The result is √(λmax/λmin) of XᵀX, which equals the condition number of X itself. A
            // non-positive eigenvalue gives NaN.
            return maxEig > 0 && minEig > 0 ? Math.Sqrt(maxEig / minEig) : double.NaN;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Eigenvalue decomposition failed during condition number computation, returning NaN");
            return double.NaN;
        }
    }

    #endregion

    #region Robust Standard Errors

    public static double[] ComputeHC3StandardErrors(Matrix<double> matX, Matrix<double> xtxInv, double[] residuals, double[] leverage, int n, int p)
    {
        var stdErrors = new double[p];
        try
        {
            // Omega is a dense n×n matrix that is non-zero only on its diagonal, holding e²/(1 −
            // h)² with 1 − h clamped at 1e-12.
            var omega = Matrix<double>.Build.Dense(n, n);
            for (int i = 0; i < n; i++)
            {
                double hii = Math.Max(1.0 - leverage[i], 1e-12);
                omega[i, i] = (residuals[i] * residuals[i]) / (hii * hii);
            }
            var xtOmegaX = matX.Transpose() * omega * matX;
            // The sandwich (XᵀX)⁻¹ XᵀΩX (XᵀX)⁻¹ gives the robust covariance. Its diagonal is
            // clamped at 0 before the square root, and any failure leaves every standard error at
            // 0.
            var robustCov = xtxInv * xtOmegaX * xtxInv;
            for (int j = 0; j < p; j++)
                stdErrors[j] = Math.Sqrt(Math.Max(robustCov[j, j], 0));
        }
        catch (Exception ex) { _logger.LogDebug(ex, "HC3 robust standard errors computation failed, returning zeros"); }
        return stdErrors;
    }

    #endregion
}
