using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Inference helpers for regression coefficients: standard errors,
/// t-statistics, p-values, confidence intervals, F-test and
/// standardized betas.
/// </summary>
public static class CoefficientInferenceHelper
{
    /// <summary>
    /// One logger for the whole static class, used only to report failures that are swallowed and
    /// turned into zero or NaN results.
    /// </summary>
    private static readonly ILogger _logger = LogHost.For(typeof(CoefficientInferenceHelper));

    /// <summary>
    /// Standard errors from the diagonal of MSE · (X'X)⁻¹.
    /// </summary>
    public static double[] ComputeStandardErrors(Matrix<double> xtxInv, double mse, int parameterCount)
    {
        // Sized by parameterCount rather than by the matrix, so on failure every entry stays 0 and
        // callers still get an array of the expected length.
        var standardErrors = new double[parameterCount];
        try
        {
            var covariance = xtxInv.Multiply(mse);
            for (int i = 0; i < parameterCount; i++)
            {
                // A non-positive diagonal (numerical noise or zero MSE) yields SE 0, which the t,
                // p and interval methods treat as "no estimate".
                standardErrors[i] = covariance[i, i] > 0 ? System.Math.Sqrt(covariance[i, i]) : 0;
            }
        }
        catch (System.Exception ex)
        {
            // Errors are not rethrown; callers must treat all-zero standard errors as a failed
            // inverse.
            _logger.LogWarning(ex, "(X'X)^-1 multiplication failed (singular matrix?); returning zero standard errors");
        }
        return standardErrors;
    }

    /// <summary>
    /// t = β / SE for each coefficient (0 where SE is not positive).
    /// </summary>
    public static double[] ComputeTStatistics(double[] coefficients, double[] standardErrors)
    {
        var tStatistics = new double[coefficients.Length];
        for (int i = 0; i < coefficients.Length; i++)
        {
            // With SE 0 the t value is 0, not infinity, so downstream CDFs never see an infinite
            // argument.
            tStatistics[i] = standardErrors[i] > 0 ? coefficients[i] / standardErrors[i] : 0;
        }
        return tStatistics;
    }

    /// <summary>
    /// Two-sided p-values from Student's t with dfe degrees of freedom
    /// (NaN where SE is not positive).
    /// </summary>
    public static double[] ComputePValues(double[] tStatistics, double[] standardErrors, int dfe)
    {
        // Degrees of freedom are clamped to at least 1 because StudentT rejects non-positive df;
        // with dfe ≤ 0 the p-values are computed as if df were 1.
        var tDist = new StudentT(0, 1, System.Math.Max(dfe, 1));
        var pValues = new double[tStatistics.Length];
        for (int i = 0; i < tStatistics.Length; i++)
        {
            // Two-sided: t = 2.5 with df 10 gives 2·(1 − 0.985) ≈ 0.03.
            pValues[i] = standardErrors[i] > 0
                ? 2.0 * (1.0 - tDist.CumulativeDistribution(System.Math.Abs(tStatistics[i])))
                : double.NaN;
        }
        return pValues;
    }

    /// <summary>
    /// (1 − α) confidence intervals β ± t_crit · SE.
    /// </summary>
    public static (double Lower, double Upper)[] ComputeConfidenceIntervals(double[] coefficients, double[] standardErrors, double alpha, int dfe)
    {
        var tDist = new StudentT(0, 1, System.Math.Max(dfe, 1));
        // For α = 0.05 this is the 0.975 quantile, about 2.228 at df 10. Intervals with SE 0
        // collapse to the point β.
        var tCrit = tDist.InverseCumulativeDistribution(1.0 - alpha / 2.0);
        return coefficients
            .Select((b, i) => (b - tCrit * standardErrors[i], b + tCrit * standardErrors[i]))
            .ToArray();
    }

    /// <summary>
    /// Critical two-sided t value for the given α and degrees of freedom.
    /// </summary>
    public static double ComputeTCritical(double alpha, int dfe)
    {
        var tDist = new StudentT(0, 1, System.Math.Max(dfe, 1));
        return tDist.InverseCumulativeDistribution(1.0 - alpha / 2.0);
    }

    /// <summary>
    /// Overall F-test: F = MSR / MSE and its upper-tail p-value.
    /// </summary>
    public static (double, double) ComputeFTest(double msr, double mse, int dfr, int dfe)
    {
        // Zero MSE gives F = 0 and so a p-value of 1, not a division by zero.
        var fStatistic = mse > 0 ? msr / mse : 0;
        double pValue;
        try
        {
            // Both df are clamped to at least 1 for the same reason as the t distribution.
            var fDist = new FisherSnedecor(System.Math.Max(dfr, 1), System.Math.Max(dfe, 1));
            pValue = 1.0 - fDist.CumulativeDistribution(fStatistic);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "F-distribution construction failed (df out of range?); returning NaN p-value");
            pValue = double.NaN;
        }
        return (fStatistic, pValue);
    }

    /// <summary>
    /// Standardized betas β_j · s_xj / s_y; index 0 (intercept) is 0.
    /// </summary>
    public static double[] ComputeStandardizedBetas(double[] coefficients, double[][] inputs, double[] outputs, int n, int p)
    {
        var meanY = outputs.Average();
        // Sample standard deviation with n − 1; with a single observation it is set to 1 so the
        // division below stays defined.
        var sdY = n > 1 ? System.Math.Sqrt(outputs.Sum(v => System.Math.Pow(v - meanY, 2)) / (n - 1)) : 1.0;

        var betas = new double[p + 1];
        // The intercept has no standardized counterpart, so slot 0 is fixed at 0. The result has p
        // + 1 entries and coefficients must too.
        betas[0] = 0;
        for (int j = 0; j < p; j++)
        {
            double meanX = 0;
            for (int i = 0; i < n; i++)
                meanX += inputs[i][j];
            // n of 0 makes this NaN; callers must pass n ≥ 1 matching inputs.Length.
            meanX /= n;

            double sdX = 0;
            for (int i = 0; i < n; i++)
                sdX += System.Math.Pow(inputs[i][j] - meanX, 2);
            sdX = n > 1 ? System.Math.Sqrt(sdX / (n - 1)) : 0;

            // A constant response (sdY 0) gives 0 for every slope instead of infinity.
            betas[j + 1] = sdY > 0 ? coefficients[j + 1] * sdX / sdY : 0;
        }
        return betas;
    }

    /// <summary>
    /// Standard errors, t-statistics, p-values and confidence intervals in one call.
    /// </summary>
    public static CoefficientInferenceResult ComputeAll(double[] coefficients, Matrix<double> xtxInv, double mse, double alpha, int dfe)
    {
        var parameterCount = coefficients.Length;
        var standardErrors = ComputeStandardErrors(xtxInv, mse, parameterCount);
        var tStatistics = ComputeTStatistics(coefficients, standardErrors);
        var pValues = ComputePValues(tStatistics, standardErrors, dfe);
        var confidenceIntervals = ComputeConfidenceIntervals(coefficients, standardErrors, alpha, dfe);
        return new CoefficientInferenceResult
        {
            StandardErrors = standardErrors,
            TStatistics = tStatistics,
            PValues = pValues,
            ConfidenceIntervals = confidenceIntervals,
        };
    }
}

/// <summary>
/// Combined coefficient inference output.
/// </summary>
public class CoefficientInferenceResult
{
    public double[] StandardErrors { get; set; }

    public double[] TStatistics { get; set; }

    public double[] PValues { get; set; }

    public (double Lower, double Upper)[] ConfidenceIntervals { get; set; }
}
