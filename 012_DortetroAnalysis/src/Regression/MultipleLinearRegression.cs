/*
 * Holds a fitted linear model as an intercept plus one weight per input, and uses it to predict
 * values and to score the fit. Coefficients returns the intercept followed by the weights.
 * Transform evaluates the intercept plus the weighted sum, for one row or for many rows.
 * CoefficientOfDetermination runs Transform over the rows and compares the predictions with the
 * expected values.
 */
using System;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Result of multiple linear regression (intercept plus one weight per predictor).
/// </summary>
public class MultipleLinearRegression
{
    public double[] Weights { get; set; }

    public double Intercept { get; set; }

    public int NumberOfInputs { get; set; }

    public double[] Coefficients
    {
        get
        {
            // Slot 0 holds the intercept and the later slots hold the weights, so a null Weights
            // gives a one-element array containing only the intercept.
            var coefs = new double[1 + (Weights?.Length ?? 0)];
            coefs[0] = Intercept;
            if (Weights is not null)
                Array.Copy(Weights, 0, coefs, 1, Weights.Length);
            return coefs;
        }
    }

    public double Transform(double[] input)
    {
        double result = Intercept;
        if (Weights is not null)
        {
            // Only the overlapping prefix is summed: extra input values beyond Weights.Length are
            // ignored, and when the input is shorter the remaining weights go unused.
            for (int i = 0; i < Math.Min(input.Length, Weights.Length); i++)
                result += Weights[i] * input[i];
        }
        return result;
    }

    public double[] Transform(double[][] inputs)
    {
        var results = new double[inputs.Length];
        for (int i = 0; i < inputs.Length; i++)
            results[i] = Transform(inputs[i]);
        return results;
    }

    public double CoefficientOfDetermination(double[][] inputs, double[] expected, bool adjust = false)
    {
        int n = expected.Length;
        // Compute mean of expected
        double mean = 0;
        for (int i = 0; i < n; i++) mean += expected[i];
        mean /= n;

        double sst = 0, sse = 0;
        for (int i = 0; i < n; i++)
        {
            double predicted = Transform(inputs[i]);
            sse += (expected[i] - predicted) * (expected[i] - predicted);
            sst += (expected[i] - mean) * (expected[i] - mean);
        }

        // When SST is zero (all expected values equal), this returns 0 instead of dividing by
        // zero.
        double r2 = sst > 0 ? 1.0 - sse / sst : 0;
        if (adjust)
        {
            int p = Weights?.Length ?? 0;
            int df = n - p - 1;
            // Adjusted R² = 1 − (1 − R²)(n − 1)/(n − p − 1); for n = 10, p = 2, R² = 0.8 this is 1
            // − 0.2·9/7 ≈ 0.743. When df is not positive, the unadjusted value is kept.
            if (df > 0)
                r2 = 1.0 - (1.0 - r2) * (n - 1.0) / df;
        }
        return r2;
    }
}
