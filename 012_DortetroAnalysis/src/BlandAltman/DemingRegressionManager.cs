/*
 * Fits a Deming regression line to paired measurements in one call to PerformDeming, which drops
 * any pair containing NaN and needs at least 3 remaining pairs. The slope comes from a closed form
 * on centred sums of squares. Its uncertainty comes from a leave-one-out jackknife turned into
 * t-based intervals. The same sums also give Pearson r and an ordinary least squares line. Fitted
 * values, perpendicular residuals and a maximum-likelihood summary complete the
 * DemingRegressionResult.
 */
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.BlandAltman;

/// <summary>
/// Deming regression with Jackknife SE, confidence intervals at level
/// 1 − alpha, and model diagnostics.
/// </summary>
public class DemingRegressionManager
{
    /// <summary>
    /// Performs Deming regression for a given variance ratio. Computes slope/intercept CIs,
    /// Jackknife standard errors, fitted values, perpendicular residuals, OLS comparison
    /// estimates and ML log-likelihood, AIC and BIC.
    /// </summary>
    public DemingRegressionResult PerformDeming(double[] x, double[] y, double lambda = 1.0, double alpha = 0.05)
    {
        // Only the shorter input's length is used, so surplus trailing values in the longer array
        // are ignored; this first check rejects short input before filtering.
        int n = Math.Min(x.Length, y.Length);
        if (n < 3)
            throw new AnalysisValidationException("Deming regression requires at least 3 observations.");

        // A pair is kept only if both values are non-NaN; infinities pass through.
        var pairs = new List<(double x, double y)>();
        for (int i = 0; i < n; i++)
        {
            if (!double.IsNaN(x[i]) && !double.IsNaN(y[i]))
                pairs.Add((x[i], y[i]));
        }
        n = pairs.Count;
        if (n < 3)
            throw new AnalysisValidationException("Deming regression requires at least 3 observations.");

        double[] dx = pairs.Select(p => p.x).ToArray();
        double[] dy = pairs.Select(p => p.y).ToArray();

        double xMean = dx.Average();
        double yMean = dy.Average();

        double sxx = 0, syy = 0, sxy = 0;
        for (int i = 0; i < n; i++)
        {
            double xd = dx[i] - xMean;
            double yd = dy[i] - yMean;
            sxx += xd * xd;
            syy += yd * yd;
            sxy += xd * yd;
        }

        // Closed-form slope (a + √(a² + 4λ·sxy²)) / (2·sxy) with a = syy − λ·sxx. Example: x =
        // 1,2,3 and y = 2,4,6 give sxx = 2, syy = 8, sxy = 4; with λ = 1, a = 6, √(36 + 64) = 10,
        // slope = 16/8 = 2 and intercept = 4 − 2·2 = 0.
        double a = syy - lambda * sxx;
        double slope = (a + Math.Sqrt(a * a + 4 * lambda * sxy * sxy)) / (2 * sxy);
        double intercept = yMean - slope * xMean;

        // Jackknife slope and intercept
        var jackSlope = new double[n];
        // Each pass leaves out point j, recomputes means and sums over the other n − 1 points and
        // refits slope and intercept by the same formula.
        var jackInt = new double[n];
        for (int j = 0; j < n; j++)
        {
            double jx = 0, jy = 0;
            for (int i = 0; i < n; i++) if (i != j) { jx += dx[i]; jy += dy[i]; }
            jx /= (n - 1);
            jy /= (n - 1);

            double jsxx = 0, jsyy = 0, jsxy = 0;
            for (int i = 0; i < n; i++)
            {
                if (i == j) continue;
                double xd = dx[i] - jx;
                double yd = dy[i] - jy;
                jsxx += xd * xd;
                jsyy += yd * yd;
                jsxy += xd * yd;
            }
            double ja = jsyy - lambda * jsxx;
            jackSlope[j] = (ja + Math.Sqrt(ja * ja + 4 * lambda * jsxy * jsxy)) / (2 * jsxy);
            jackInt[j] = jy - jackSlope[j] * jx;
        }

        double meanJackSlope = jackSlope.Average();
        double meanJackInt = jackInt.Average();
        double seSlope = Math.Sqrt((n - 1.0) / n * jackSlope.Sum(s => (s - meanJackSlope) * (s - meanJackSlope)));
        double seIntercept = Math.Sqrt((n - 1.0) / n * jackInt.Sum(s => (s - meanJackInt) * (s - meanJackInt)));

        // Confidence intervals for slope and intercept
        double tCrit = StudentT.InvCDF(0, 1, n - 2, 1 - alpha / 2);
        // The critical t uses n − 2 degrees of freedom at 1 − alpha/2; with alpha = 0.05 and n = 3
        // that is about 12.71, so small samples give very wide intervals.
        double slopeCILow = slope - tCrit * seSlope;
        double slopeCIHigh = slope + tCrit * seSlope;
        double interceptCILow = intercept - tCrit * seIntercept;
        double interceptCIHigh = intercept + tCrit * seIntercept;

        // Model diagnostics: fitted Y and residuals (perpendicular distance to line)
        var fitted = new double[n];
        var residuals = new double[n];
        for (int i = 0; i < n; i++)
        {
            // xHat moves x by slope/(slope² + λ) of the vertical residual, which for λ = 1 is the
            // foot of the perpendicular; the residual divides the vertical residual by √(1 +
            // slope²), a signed perpendicular distance for any λ.
            double inner = dy[i] - intercept - slope * dx[i];
            double xHat = dx[i] + (slope / (slope * slope + lambda)) * inner;
            fitted[i] = intercept + slope * xHat;
            residuals[i] = (dy[i] - intercept - slope * dx[i]) / Math.Sqrt(1 + slope * slope);
        }

        // Pearson correlation
        double pearsonR = sxy / Math.Sqrt(sxx * syy);
        double r2 = pearsonR * pearsonR;

        // OLS slope/intercept for comparison
        double olsSlope = sxy / sxx;
        double olsIntercept = yMean - olsSlope * xMean;

        // ==================== ML log-likelihood, AIC, BIC ====================
        // ssYX = Σ (y_i - intercept - slope*x_i)² — residual SS along Y
        double ssYX = 0;
        for (int i = 0; i < n; i++)
        {
            double resY = dy[i] - intercept - slope * dx[i];
            ssYX += resY * resY;
        }

        double sigma2YML = lambda * ssYX / (2.0 * n * (lambda + slope * slope));
        double logL = double.NaN;
        double aic = double.NaN;
        double bic = double.NaN;

        // Log-likelihood, AIC and BIC are computed only for positive λ and a positive, finite
        // variance; otherwise they stay NaN, as happens for a perfect fit where ssYX is 0.
        if (lambda > 0 && sigma2YML > 0 && !double.IsInfinity(sigma2YML))
        {
            logL = -n * (Math.Log(2.0 * Math.PI) + 1.0) + 0.5 * n * Math.Log(lambda) - n * Math.Log(sigma2YML);
            aic = (-2.0 * logL) + 6;                                   // 3 estimated params
            bic = (-2.0 * logL) + Math.Log(n) * 3;
        }

        // X and Y are the filtered arrays, so their length equals N, which can be below the input
        // lengths.
        return new DemingRegressionResult
        {
            N = n,
            Lambda = lambda,
            Slope = slope,
            Intercept = intercept,
            SESlope = seSlope,
            SEIntercept = seIntercept,
            SlopeCILower = slopeCILow,
            SlopeCIUpper = slopeCIHigh,
            InterceptCILower = interceptCILow,
            InterceptCIUpper = interceptCIHigh,
            PearsonR = pearsonR,
            R2 = r2,
            MeanX = xMean,
            MeanY = yMean,
            X = dx,
            Y = dy,
            Fitted = fitted,
            Residuals = residuals,
            OLSSlope = olsSlope,
            OLSIntercept = olsIntercept,
            Sigma2Y = sigma2YML > 0 && !double.IsInfinity(sigma2YML) ? sigma2YML : double.NaN,
            LogLikelihood = logL,
            AIC = aic,
            BIC = bic
        };
    }
}
