/*
 * Both public entry points clean the sample, run each estimator that applies to its range, drop
 * those that return null, and sort the rest by ascending AICc. Fit reuses FitContinuous on the
 * cleaned array, then adds mixtures and count models and sorts again. Each estimator works out its
 * parameters and passes them, with a density closure, to Build. Build scores the closure on the
 * data and computes the criteria. Shared helpers supply population (divide-by-n) moments and
 * linearly interpolated quantiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.DistributionFitting;

/// <summary>
/// Distribution fitting engine.
/// <para>
/// Fits a roster of parametric distributions to a sample, each one's parameters
/// estimated in closed form (maximum likelihood, moment matching or quantiles)
/// or by a short Newton iteration, and ranks them by the <b>corrected Akaike
/// criterion (AICc)</b>.
/// </para>
/// <para>
/// <see cref="FitContinuous"/> handles real-valued data; <see cref="Fit"/> adds
/// normal mixtures and the discrete distributions used for count data. Each result
/// reports its estimated parameters, log-likelihood, AIC, AICc and BIC, plus the
/// density so the fit can be drawn over a histogram.
/// </para>
/// </summary>
/// <remarks>
/// A distribution whose estimate cannot be formed, or whose likelihood is not
/// finite on the data, is left out of the ranking.
/// </remarks>
public static class DistributionFitEngine
{
    /// <summary>
    /// Used by the Gumbel moment match, where the mean equals μ + γβ.
    /// </summary>
    private const double EulerMascheroni = 0.5772156649015329;

    /// <summary>Fits the continuous roster (normal, log-normal, gamma, Weibull,
    /// exponential, beta, Gumbel, Cauchy, Student-t, uniform), ranked by AICc.
    /// Empty when <paramref name="data"/> has fewer than four valid values.</summary>
    public static IReadOnlyList<DistributionFit> FitContinuous(double[] data)
    {
        // Clean turns null into an empty array and drops NaN and infinite values, so the length
        // check also covers those inputs.
        var x = Clean(data);
        // At n = 4 a three-parameter model already has n − k − 1 = 0, and Build gives it an
        // infinite AICc.
        if (x.Length < 4) return Array.Empty<DistributionFit>();

        var fits = new List<DistributionFit>();
        var min = x.Min();
        var max = x.Max();
        // These flags gate the distributions whose support needs strictly positive data, or data
        // strictly inside (0, 1), where the log and the density are defined.
        bool positive = min > 0;
        bool zeroOne = min > 0 && max < 1;

        Add(FitNormal(x), fits);
        Add(FitGumbel(x), fits);
        Add(FitCauchy(x), fits);
        Add(FitStudentT(x), fits);
        // A constant sample has no range, so the uniform is skipped.
        if (max > min) Add(FitUniform(x, min, max), fits);
        if (positive)
        {
            Add(FitExponential(x), fits);
            Add(FitLogNormal(x), fits);
            Add(FitGamma(x), fits);
            Add(FitWeibull(x), fits);
        }
        if (zeroOne) Add(FitBeta(x), fits);

        // Lower AICc ranks first. Fits with infinite AICc land at the end, and OrderBy keeps
        // insertion order for ties.
        return fits.OrderBy(f => f.Aicc).ToList();
    }

    /// <summary>Fits the continuous roster plus normal mixtures and (for
    /// non-negative integer data) Poisson and negative-binomial. Ranked by AICc.</summary>
    public static IReadOnlyList<DistributionFit> Fit(double[] data)
    {
        var x = Clean(data);
        if (x.Length < 4) return Array.Empty<DistributionFit>();

        // x is already cleaned and has at least four values, so FitContinuous cannot return its
        // early empty result here.
        var fits = new List<DistributionFit>(FitContinuous(x));
        // FitNormalMixture needs n ≥ 2k + 2, so the two-component mixture needs 6 values and the
        // three-component mixture needs 8.
        Add(FitNormalMixture(x, 2), fits);
        Add(FitNormalMixture(x, 3), fits);

        bool integral = true;
        for (int i = 0; i < x.Length; i++)
            if (x[i] < 0 || Math.Abs(x[i] - Math.Round(x[i])) > 1e-9) { integral = false; break; }
        if (integral)
        {
            Add(FitPoisson(x), fits);
            Add(FitNegativeBinomial(x), fits);
        }

        return fits.OrderBy(f => f.Aicc).ToList();
    }

    // ------------------------------------------------------------------ build

    private static DistributionFit? Build(string name, string[] paramNames, double[] parameters,
        double[] data, Func<double, double> pdf)
    {
        // A non-finite log-likelihood returns null, and Add then leaves the distribution out of
        // the ranking.
        double ll = LogLikelihood(data, pdf);
        if (double.IsNaN(ll) || double.IsInfinity(ll)) return null;

        // k is the number of estimated parameters passed in; for example, a three-component
        // mixture passes 8.
        int k = parameters.Length;
        int n = data.Length;
        double aic = 2 * k - 2 * ll;
        // Worked example with k = 2, n = 10, ll = −20: AIC = 44, AICc = 44 + 12/7 ≈ 45.71, BIC =
        // 2·ln 10 + 40 ≈ 44.61. When n − k − 1 ≤ 0 the AICc is infinite, so the fit sorts last.
        double aicc = n - k - 1 > 0 ? aic + 2.0 * k * (k + 1) / (n - k - 1) : double.PositiveInfinity;
        double bic = k * Math.Log(n) - 2 * ll;
        return new DistributionFit(name, paramNames, parameters, k, ll, aic, aicc, bic, pdf);
    }

    private static double LogLikelihood(double[] data, Func<double, double> pdf)
    {
        double ll = 0;
        for (int i = 0; i < data.Length; i++)
        {
            double p = pdf(data[i]);
            // One point with zero or non-finite density makes the whole likelihood NaN, rather
            // than letting a −∞ term through.
            if (p <= 0 || double.IsNaN(p) || double.IsInfinity(p)) return double.NaN;
            ll += Math.Log(p);
        }
        return ll;
    }

    // --------------------------------------------------- continuous estimators

    private static DistributionFit? FitNormal(double[] data)
    {
        // Sample mean and divide-by-n standard deviation are the maximum-likelihood estimates.
        double mean = data.Average();
        double sd = PopulationStdDev(data, mean);
        // A constant sample gives σ = 0, and no normal can be built.
        if (sd <= 0) return null;

        var dist = new Normal(mean, sd);
        return Build("Normal", new[] { "μ", "σ" }, new[] { mean, sd }, data, dist.Density);
    }

    private static DistributionFit? FitLogNormal(double[] data)
    {
        // Callers pass only strictly positive data. The MLE is the normal MLE on the logs.
        var logs = data.Select(x => Math.Log(x)).ToArray();
        double mu = logs.Average();
        double sigma = PopulationStdDev(logs, mu);
        if (sigma <= 0) return null;

        var dist = new LogNormal(mu, sigma);
        return Build("LogNormal", new[] { "μ", "σ" }, new[] { mu, sigma }, data, dist.Density);
    }

    private static DistributionFit? FitGamma(double[] data)
    {
        double mean = data.Average();
        double var = PopulationVariance(data, mean);
        if (var <= 0 || mean <= 0) return null;

        // Moment matching gives shape = mean²/var and scale = var/mean. For example, mean 4 and
        // variance 8 give shape 2 and scale 2.
        double shape = mean * mean / var;
        double scale = var / mean;
        if (shape <= 0 || scale <= 0) return null;

        // MathNet's Gamma takes shape and rate, so the scale is inverted here. The reported
        // parameter stays the scale.
        var dist = new Gamma(shape, 1.0 / scale);
        return Build("Gamma", new[] { "shape (k)", "scale (θ)" }, new[] { shape, scale }, data, dist.Density);
    }

    private static DistributionFit? FitWeibull(double[] data)
    {
        // Maximum-likelihood shape estimate by Newton's method on the profile
        // score equation; the scale then follows in closed form.
        int n = data.Length;
        double meanLog = data.Select(x => Math.Log(x)).Average();
        double varLog = PopulationVariance(data.Select(x => Math.Log(x)).ToArray(), meanLog);

        // Seed from the variance of the log data.
        double beta = varLog > 0 ? Math.PI / Math.Sqrt(6.0 * varLog) : 1.0;
        if (beta <= 0 || double.IsNaN(beta)) beta = 1.0;

        // There are at most 100 Newton steps. If the loop does not converge, the last β is kept.
        for (int iter = 0; iter < 100; iter++)
        {
            double s0 = 0, s1 = 0, s2 = 0;
            for (int i = 0; i < n; i++)
            {
                double w = Math.Pow(data[i], beta);
                double lx = Math.Log(data[i]);
                s0 += w;
                s1 += w * lx;
                s2 += w * lx * lx;
            }

            if (s0 <= 0) return null;

            // g is the profile score 1/β + mean(ln x) − Σxᵝ ln x / Σxᵝ, which is zero at the shape
            // MLE.
            double g = 1.0 / beta + meanLog - s1 / s0;
            double a = s2 * s0 - s1 * s1;                       // > 0 given the data vary
            double gp = -1.0 / (beta * beta) - a / (s0 * s0);   // ∂g/∂β (always negative)
            if (Math.Abs(gp) < 1e-15) return null;

            double step = g / gp;
            beta -= step;

            if (beta <= 0) return null;                         // shape left the valid range

            // The loop stops once the relative change in β falls below 1e-8.
            if (Math.Abs(step) / beta < 1e-8) break;
        }

        // Given the shape, the scale MLE is λ = (Σxᵝ / n)^(1/β).
        double scale = Math.Pow(data.Sum(y => Math.Pow(y, beta)) / n, 1.0 / beta);
        if (scale <= 0 || double.IsNaN(scale) || double.IsInfinity(scale)) return null;

        var dist = new Weibull(beta, scale);
        return Build("Weibull", new[] { "shape (k)", "scale (λ)" }, new[] { beta, scale }, data, dist.Density);
    }

    private static DistributionFit? FitExponential(double[] data)
    {
        double mean = data.Average();
        if (mean <= 0) return null;

        double rate = 1.0 / mean;   // closed-form MLE, no iteration or boundary
        var dist = new Exponential(rate);
        return Build("Exponential", new[] { "rate (λ)" }, new[] { rate }, data, dist.Density);
    }

    private static DistributionFit? FitBeta(double[] data)
    {
        double mean = data.Average();
        double var = PopulationVariance(data, mean);
        if (var <= 0) return null;

        // κ = mean(1 − mean)/var − 1 equals α + β. For example, mean 0.5 and variance 0.05 give κ
        // = 4 and α = β = 2. κ ≤ 0 once the variance reaches mean(1 − mean).
        double kappa = mean * (1 - mean) / var - 1;
        if (kappa <= 0) return null;

        double alpha = mean * kappa;
        double beta = (1 - mean) * kappa;
        if (alpha <= 0 || beta <= 0) return null;

        var dist = new Beta(alpha, beta);
        return Build("Beta", new[] { "α", "β" }, new[] { alpha, beta }, data, dist.Density);
    }

    private static DistributionFit? FitGumbel(double[] data)
    {
        double mean = data.Average();
        double sd = PopulationStdDev(data, mean);
        if (sd <= 0) return null;

        // Moment matching uses sd = βπ/√6 for the scale, then shifts the location by γβ.
        double beta = sd * Math.Sqrt(6) / Math.PI;
        double mu = mean - EulerMascheroni * beta;
        if (beta <= 0) return null;

        return Build("Gumbel", new[] { "location (μ)", "scale (β)" }, new[] { mu, beta }, data, x =>
        {
            double z = (x - mu) / beta;
            // Gumbel (maximum) density exp(−(z + e^(−z)))/β with z = (x − μ)/β.
            return Math.Exp(-(z + Math.Exp(-z))) / beta;
        });
    }

    private static DistributionFit? FitUniform(double[] data, double min, double max)
    {
        // The support is widened just past the sample extremes so the end values fall inside it
        // and get positive density.
        double pad = (max - min) * 1e-9 + double.Epsilon;
        double a = min - pad, b = max + pad;
        var dist = new ContinuousUniform(a, b);
        return Build("Uniform", new[] { "min (a)", "max (b)" }, new[] { a, b }, data, dist.Density);
    }

    private static DistributionFit? FitCauchy(double[] data)
    {
        var sorted = data.OrderBy(v => v).ToArray();
        // A Cauchy has quartiles at x₀ ± γ, so the median gives the location and half the
        // interquartile range gives the scale. For example, quartiles 1 and 5 give γ = 2.
        double x0 = Quantile(sorted, 0.5);
        double gamma = (Quantile(sorted, 0.75) - Quantile(sorted, 0.25)) / 2.0;
        // The scale is zero when ties make the quartiles equal.
        if (gamma <= 0) return null;

        var dist = new Cauchy(x0, gamma);
        return Build("Cauchy", new[] { "location (x₀)", "scale (γ)" }, new[] { x0, gamma }, data, dist.Density);
    }

    private static DistributionFit? FitStudentT(double[] data)
    {
        double mean = data.Average();
        double var = PopulationVariance(data, mean);
        if (var <= 0) return null;

        // Degrees of freedom matched to the excess kurtosis (6/gamma2 + 4). A sample
        // that is not heavy-tailed (gamma2 <= 0) gets the near-normal upper limit;
        // the lower limit keeps the variance finite.
        double gamma2 = ExcessKurtosis(data, mean, Math.Sqrt(var));
        // For example, an excess kurtosis of 1 gives df = 6 + 4 = 10.
        double df = gamma2 > 0 ? 6.0 / gamma2 + 4.0 : 1e6;
        df = Math.Clamp(df, 2.1, 1e6);

        // The scale is chosen so that the t variance scale²·df/(df − 2) equals the sample
        // variance. For example, variance 4 and df 10 give a scale ≈ 1.789.
        double scale = Math.Sqrt(var) * Math.Sqrt((df - 2) / df);
        if (scale <= 0) return null;

        var dist = new StudentT(mean, scale, df);
        return Build("Student-t", new[] { "location", "scale", "df" }, new[] { mean, scale, df }, data, dist.Density);
    }

    // --------------------------------------------------------- Normal mixtures

    private static double NormalPdf(double x, double mu, double sigma)
    {
        // The caller must pass σ > 0. In the mixture, the σ floor guarantees this.
        double z = (x - mu) / sigma;
        return Math.Exp(-0.5 * z * z) / (sigma * Math.Sqrt(2 * Math.PI));
    }

    private static DistributionFit? FitNormalMixture(double[] data, int k)
    {
        int n = data.Length;
        // A mixture needs at least two components, and at least 2k + 2 points.
        if (k < 2 || n < 2 * k + 2) return null;

        double mean = data.Average();
        double sd = PopulationStdDev(data, mean);
        if (sd <= 0) return null;

        // This floor, 10% of the overall standard deviation, stops a component shrinking onto a
        // few points, where its density would grow without bound.
        double minSigma = sd * 0.1;

        // Initialise components from evenly spaced empirical quantiles.
        var sorted = data.ToArray(); Array.Sort(sorted);
        var w = new double[k]; var mu = new double[k]; var sigma = new double[k];
        for (int j = 0; j < k; j++)
        {
            w[j] = 1.0 / k;
            // The components start at quantile positions (j + 0.5)/k: 0.25 and 0.75 for two
            // components, and 1/6, 1/2 and 5/6 for three. Each starts with equal weight and the
            // overall σ.
            mu[j] = Quantile(sorted, (j + 0.5) / k);
            sigma[j] = sd;
        }

        // resp first holds each component's weighted density. It is then normalised row by row
        // into responsibilities that sum to one.
        var resp = new double[n, k];
        double prevLl = double.NegativeInfinity;

        for (int iter = 0; iter < 200; iter++)
        {
            // E-step.
            double ll = 0;
            for (int i = 0; i < n; i++)
            {
                double denom = 0;
                for (int j = 0; j < k; j++)
                {
                    double v = w[j] * NormalPdf(data[i], mu[j], sigma[j]);
                    resp[i, j] = v;
                    denom += v;
                }
                // If every component density underflows at a point, the denominator is zero and
                // the whole fit is abandoned.
                if (denom <= 0 || double.IsNaN(denom) || double.IsInfinity(denom)) return null;
                for (int j = 0; j < k; j++) resp[i, j] /= denom;
                ll += Math.Log(denom);
            }

            // The log-likelihood belongs to the parameters used in this E-step, so after a break
            // these are the parameters that get reported. At most 200 rounds are run.
            if (Math.Abs(ll - prevLl) < 1e-7) break;
            prevLl = ll;

            // M-step.
            for (int j = 0; j < k; j++)
            {
                double nk = 0, wsum = 0;
                for (int i = 0; i < n; i++)
                {
                    nk += resp[i, j];
                    wsum += resp[i, j] * data[i];
                }
                // If a component has almost no responsibility left, the fit is abandoned rather
                // than dividing by nk.
                if (nk <= 1e-9) return null;

                w[j] = nk / n;
                mu[j] = wsum / nk;

                double vsum = 0;
                for (int i = 0; i < n; i++)
                {
                    double d = data[i] - mu[j];
                    vsum += resp[i, j] * d * d;
                }
                // The variance uses the updated mean of this component, and σ is then raised to
                // the floor if needed.
                sigma[j] = Math.Sqrt(vsum / nk);
                if (sigma[j] < minSigma) sigma[j] = minSigma;
            }
        }

        // The density closure reads these copies of the final estimates.
        var fw = (double[])w.Clone();
        var fmu = (double[])mu.Clone();
        var fsd = (double[])sigma.Clone();

        // p = 3k − 1 counts k means, k standard deviations and k − 1 free weights. This gives 5
        // for two components and 8 for three.
        int p = 3 * k - 1;
        var names = new string[p];
        var vals = new double[p];
        int c = 0;
        for (int j = 0; j < k; j++)
        {
            names[c] = "μ" + (j + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            vals[c++] = fmu[j];
            names[c] = "σ" + (j + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            vals[c++] = fsd[j];
        }
        // The last weight is left out because it equals one minus the others.
        for (int j = 0; j < k - 1; j++)
        {
            names[c] = "w" + (j + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            vals[c++] = fw[j];
        }

        return Build($"Normal mixture ({k.ToString(System.Globalization.CultureInfo.InvariantCulture)})", names, vals, data, x =>
        {
            double dens = 0;
            for (int j = 0; j < k; j++) dens += fw[j] * NormalPdf(x, fmu[j], fsd[j]);
            return dens;
        });
    }

    // -------------------------------------------------- discrete estimators

    private static DistributionFit? FitPoisson(double[] data)
    {
        double mean = data.Average();
        // An all-zero sample has mean 0, and no Poisson is fitted.
        if (mean <= 0) return null;

        var dist = new Poisson(mean);
        // The closure returns the probability mass at the nearest integer, and the data here are
        // already whole numbers. λ = mean is the MLE.
        return Build("Poisson", new[] { "λ" }, new[] { mean }, data, x => dist.Probability((int)Math.Round(x)));
    }

    private static DistributionFit? FitNegativeBinomial(double[] data)
    {
        double mean = data.Average();
        double var = PopulationVariance(data, mean);
        // A negative binomial has a variance greater than its mean, so the moments are used only
        // in that case.
        if (mean <= 0 || var <= mean) return null;   // no over-dispersion → not applicable

        // Method-of-moments estimators.
        double p = mean / var;
        // Matching mean = r(1 − p)/p and var = mean/p gives, for example, mean 4 and variance 8 →
        // p = 0.5 and r = 4.
        double r = mean * p / (1 - p);
        if (r <= 0 || p <= 0 || p >= 1 || double.IsNaN(r)) return null;

        var dist = new NegativeBinomial(r, p);
        return Build("NegBinom", new[] { "r", "p" }, new[] { r, p }, data, x => dist.Probability((int)Math.Round(x)));
    }

    private static double[] Clean(double[]? data)
    {
        if (data is null) return Array.Empty<double>();
        // Only finite values are kept.
        return data.Where(v => !double.IsNaN(v) && double.IsFinite(v)).ToArray();
    }

    private static double PopulationVariance(double[] data, double mean)
    {
        double s = 0;
        for (int i = 0; i < data.Length; i++) { double d = data[i] - mean; s += d * d; }
        // This divides by n, not n − 1, giving the maximum-likelihood variance. Every caller
        // passes a non-empty array.
        return s / data.Length;
    }

    private static double PopulationStdDev(double[] data, double mean) => Math.Sqrt(PopulationVariance(data, mean));

    private static double ExcessKurtosis(double[] data, double mean, double sd)
    {
        if (sd <= 0) return 0.0;
        double s = 0;
        for (int i = 0; i < data.Length; i++) { double z = (data[i] - mean) / sd; s += z * z * z * z; }
        // The fourth standardised moment minus 3, so a normal sample scores about 0. A zero spread
        // returns 0.
        return s / data.Length - 3.0;
    }

    private static double Quantile(double[] sorted, double q)
    {
        int n = sorted.Length;
        if (n == 0) return double.NaN;
        if (n == 1) return sorted[0];
        // Linear interpolation at position q(n − 1). For example, for [1, 2, 3, 4] with q = 0.5,
        // pos = 1.5 and the result is 2.5.
        double pos = q * (n - 1);
        int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
        if (lo == hi) return sorted[lo];
        double frac = pos - lo;
        return sorted[lo] * (1 - frac) + sorted[hi] * frac;
    }

    private static void Add(DistributionFit? f, List<DistributionFit> fits)
    {
        // Null marks an estimator that did not apply or failed, and it is skipped.
        if (f is not null) fits.Add(f);
    }
}
