using Dortetro.Analysis.Logging;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis;

/// <summary>
/// Statistiche utilities.
/// </summary>
public static class StatisticalUtils
{
    private static readonly ILogger _logger = LogHost.Factory.CreateLogger("StatisticalUtils");

    #region Non-central Distributions

    /// <summary>
    /// CDF of the non-central F distribution as a Poisson-weighted sum of regularized incomplete beta functions.
    /// </summary>
    public static double NonCentralFCdf(double f, double df1, double df2, double lambda)
    {
        // Non-positive F has zero probability mass, so the series is skipped entirely.
        if (f <= 0)
            return 0;

        // With no non-centrality all Poisson weight sits on j = 0, which reduces to the central F
        // CDF.
        if (lambda < 1e-15)
            return SpecialFunctions.BetaRegularized(df1 / 2, df2 / 2, df1 * f / (df1 * f + df2));

        // Beta argument of the F-to-beta transform, e.g. df1 = 2, df2 = 10, f = 5 gives x = 10 /
        // 20 = 0.5.
        double x = df1 * f / (df1 * f + df2);
        double halfLambda = lambda / 2;
        // Weight of the Poisson term at the mode, computed in log space so it cannot underflow;
        // the other weights come from the recurrence, not from factorials.
        int mode = (int)Math.Floor(halfLambda);
        double modeWeight = Math.Exp(-halfLambda + mode * Math.Log(halfLambda) - SpecialFunctions.GammaLn(mode + 1));
        double poissonWeight = modeWeight;
        double sum = 0;

        // The cap of 1000 terms bounds the work when λ is large and terms decay slowly.
        for (int j = mode; j < mode + 1000; j++)
        {
            double beta = SpecialFunctions.BetaRegularized(df1 / 2 + j, df2 / 2, x);
            double term = poissonWeight * beta;
            sum += term;
            // Stops only after a few terms and once a term is negligible relative to the running
            // sum; the floor keeps the test meaningful while the sum is still near zero.
            if (j > mode + 5 && Math.Abs(term) < 1e-14 * Math.Max(sum, 1e-15))
                break;
            // Poisson recurrence w(j+1) = w(j)·(λ/2)/(j+1), e.g. λ = 4: 0.135, 0.271, 0.271,
            // 0.180, …
            poissonWeight *= halfLambda / (j + 1);
        }

        // Terms below the mode, using the reverse recurrence w(j-1) = w(j)·j/(λ/2).
        poissonWeight = modeWeight * mode / halfLambda;
        for (int j = mode - 1; j >= 0; j--)
        {
            double term = poissonWeight * SpecialFunctions.BetaRegularized(df1 / 2 + j, df2 / 2, x);
            sum += term;
            if (j < mode - 5 && Math.Abs(term) < 1e-14 * Math.Max(sum, 1e-15))
                break;
            poissonWeight *= j / halfLambda;
        }

        // Clamps rounding drift so callers can use 1 - CDF as a probability.
        return Math.Min(Math.Max(sum, 0), 1);
    }

    /// <summary>
    /// CDF of the non-central chi-squared distribution as a Poisson-weighted sum of central chi-squared CDFs.
    /// </summary>
    public static double NonCentralChiSquaredCdf(double x, int df, double ncp)
    {
        // A chi-squared variable is never negative, so its CDF is zero here.
        if (x <= 0)
            return 0;

        double halfNcp = ncp / 2;
        double sum = 0;
        double poissonWeight = Math.Exp(-halfNcp);

        // Each Poisson term adds two degrees of freedom; the series stops after 200 terms or once
        // the weight is tiny.
        for (int j = 0; j < 200; j++)
        {
            var chi2 = new ChiSquared(df + 2 * j);
            sum += poissonWeight * chi2.CumulativeDistribution(x);
            poissonWeight *= halfNcp / (j + 1);
            // The weight is tested after it is updated, so the loop stops once the next term's
            // weight falls below 1e-15, but not before j = 6.
            if (poissonWeight < 1e-15 && j > 5)
                break;
        }

        return Math.Min(Math.Max(sum, 0), 1);
    }

    #endregion

    #region Power Analysis

    /// <summary>
    /// Computes F-test power using non-central F distribution.
    /// </summary>
    public static double FTestPower(double df1, double df2, double ncp, double alpha)
    {
        // Out-of-range inputs, including zero effect (ncp = 0), report zero power instead of
        // throwing.
        if (df1 <= 0 || df2 <= 0 || ncp <= 0 || alpha <= 0 || alpha >= 1)
            return 0;

        try
        {
            // Critical value from central F distribution
            var fDist = new FisherSnedecor(df1, df2);
            // Upper-alpha critical value, e.g. alpha = 0.05 uses the 95th percentile of central F.
            double fCrit = fDist.InverseCumulativeDistribution(1 - alpha);

            // Power = P(F' > F_crit | λ) = 1 - P(F' ≤ F_crit | λ)
            double power = 1 - NonCentralFCdf(fCrit, df1, df2, ncp);

            return Math.Max(0, Math.Min(1, power));
        }
        catch(Exception ex)
        {
            // Failures are logged at debug level only and surface to the caller as NaN.
            _logger.LogDebug(ex, "F-test power computation failed");
            return double.NaN;
        }
    }

    /// <summary>
    /// Computes the power of an ANOVA F-test given df1, df2, non-centrality parameter, and alpha.
    /// </summary>
    public static double FTestPower(int df1, int df2, double ncp, double alpha)
    {
        // Unlike the double overload this one does not validate ncp or alpha and has no exception
        // handling.
        if (df1 <= 0 || df2 <= 0) return 0.0;

        var centralF = new FisherSnedecor(df1, df2);
        double critF = centralF.InverseCumulativeDistribution(1.0 - alpha);
        double power = 1.0 - NonCentralFCdf(critF, df1, df2, ncp);
        return Math.Min(Math.Max(power, 0.0), 1.0);
    }

    /// <summary>
    /// Computes the power of an extended Cochran 2^k test (chi-squared) given df, non-centrality parameter, and alpha.
    /// </summary>
    public static double ChiSquaredPower(int df, double ncp, double alpha)
    {
        // Only df is validated; alpha is passed straight to the inverse CDF.
        if (df <= 0) return 0.0;

        var centralChi2 = new ChiSquared(df);
        double critVal = centralChi2.InverseCumulativeDistribution(1.0 - alpha);
        double power = 1.0 - NonCentralChiSquaredCdf(critVal, df, ncp);
        return Math.Min(Math.Max(power, 0.0), 1.0);
    }

    #endregion

    #region Effect Size Confidence Intervals

    /// <summary>
    /// Performs exact one-dimensional search to invert NonCentralFCdf.
    /// Given observed F statistic, finds non-centrality parameter λ such that
    /// P(F' &gt; F_obs | λ, df1, df2) = targetP.
    ///
    /// Uses bisection algorithm with 1e-4 precision.
    /// </summary>
    public static double FindNoncentralityExact(
        double fObs, double df1, double df2, double targetP,
        double tol = 1e-4, int maxIter = 200)
    {
        // Degenerate inputs map to λ = 0, which callers turn into an interval bound of zero.
        if (targetP <= 0 || targetP >= 1 || df1 <= 0 || df2 <= 0 || fObs <= 0)
            return 0;

        // If observed F suggests λ = 0
        double pAtZero = 1 - NonCentralFCdf(fObs, df1, df2, 0);
        // Returns NaN when the tail probability already exceeds the target at λ = 0.
        if (pAtZero > targetP)
            return double.NaN; // target unreachable below this
        // Within tolerance of the target at λ = 0, so zero is the answer.
        if (pAtZero >= targetP - tol)
            return 0; // target already satisfied at λ = 0

        // Expand search upper bound until 1 - CDF(F_obs, df1, df2, upper) >= targetP
        double lower = 0;
        // Initial bracket scales with F and the degrees of freedom and is never below 200; it
        // grows ×4 up to ten times, reaching about 200·4^10.
        double upper = Math.Max(fObs * (df1 + df2) * 2, 200);
        bool hasUpperBracket = false;
        for (int i = 0; i < 10; i++)
        {
            if (1 - NonCentralFCdf(fObs, df1, df2, upper) >= targetP)
            {
                hasUpperBracket = true;
                break;
            }
            upper *= 4;
        }

        // NaN tells the caller that no bracket was found.
        if (!hasUpperBracket)
            return double.NaN;

        // Bisection search
        for (int iter = 0; iter < maxIter; iter++)
        {
            double mid = (lower + upper) / 2;
            double p = 1 - NonCentralFCdf(fObs, df1, df2, mid);

            if (Math.Abs(p - targetP) < tol)
                return mid;

            // 1 - CDF is increasing in λ, so:
            // p < target → λ too small → increase lower
            // p > target → λ too large → decrease upper
            if (p < targetP) lower = mid;
            else upper = mid;

            // Stops once the interval is narrower than tol even if p has not met the target.
            if (upper - lower < tol)
                break;
        }

        return (lower + upper) / 2;
    }

    /// <summary>
    /// Computes non-central F-based exact confidence intervals for partial η²
    /// by performing bilateral search on non-centrality parameter.
    /// </summary>
    /// <param name="F">Observed F statistic</param>
    /// <param name="df1">Degrees of freedom of numerator (between groups)</param>
    /// <param name="df2">Degrees of freedom of denominator (within groups)</param>
    /// <param name="confidence">Confidence level（e.g. 0.95）</param>
    public static (double Lower, double Upper) ComputeEtaSqCI(
        double F, double df1, double df2, double confidence)
    {
        // Invalid input yields the degenerate interval (0, 0).
        if (df1 <= 0 || df2 <= 0 || F <= 0)
            return (0.0, 0.0);

        double alpha = 1 - confidence;

        // Non-central parameters for each bound
        double lambdaLow = FindNoncentralityExact(F, df1, df2, alpha / 2);
        // Each bound solves for a different tail probability: α/2 and 1 - α/2, e.g. 0.025 and
        // 0.975 for 95 %.
        double lambdaUp = FindNoncentralityExact(F, df1, df2, 1 - alpha / 2);

        // Convert to η²_p = λ / (λ + df2)
        double cilo = double.IsNaN(lambdaLow) || lambdaLow <= 0 ? 0.0 : lambdaLow / (lambdaLow + df2);
        // A NaN or non-positive λ collapses that bound to 0.
        double cihi = double.IsNaN(lambdaUp) || lambdaUp <= 0 ? 0.0 : lambdaUp / (lambdaUp + df2);

        // The final clamp keeps both bounds inside [0, 1].
        return (Math.Max(0, cilo), Math.Min(1, cihi));
    }

    #endregion

    #region Brent's Root-Finding Algorithm (Brent 1973)

    /// <summary>
    /// High-precision root finding method combining bisection, secant, and inverse quadratic interpolation.
    /// </summary>
    public static double BrentRoot(Func<double, double> f, double a, double b,
        double tol = 1e-12, int maxIter = 200)
    {
        double fa = f(a), fb = f(b);
        // The root must be bracketed; the product test also accepts an endpoint that is already a
        // root.
        if (fa * fb > 0) throw new ArgumentException("BrentRoot: f(a) and f(b) must have opposite signs.");

        double c = a, fc = fa, d = b - a, e = d;

        for (int iter = 0; iter < maxIter; iter++)
        {
            // Restores the bracket so that b and c straddle the root.
            if (fb * fc > 0)
            {
                c = a; fc = fa; d = b - a; e = d;
            }
            // Keeps b as the best estimate, the point with the smaller |f|.
            if (Math.Abs(fc) < Math.Abs(fb))
            {
                a = b; b = c; c = a;
                fa = fb; fb = fc; fc = fa;
            }

            // Convergence tolerance mixes a relative term near machine epsilon with half the
            // absolute tol.
            double tol1 = 2e-16 * Math.Abs(b) + tol / 2;
            double m = (c - b) / 2;

            if (Math.Abs(m) <= tol1 || fb == 0)
                return b;

            // Attempt inverse quadratic interpolation
            if (Math.Abs(e) >= tol1 && Math.Abs(fa) > Math.Abs(fb))
            {
                double s = fb / fa, p, q;
                // When only two distinct points exist the step falls back to the secant method.
                if (a == c) { p = 2 * m * s; q = 1 - s; }
                else { q = fa / fc; double r = fb / fc; p = s * (2 * m * q * (q - r) - (b - a) * (r - 1)); q = (q - 1) * (r - 1) * (s - 1); }

                if (p > 0) q = -q; else p = -p;
                // The interpolated step is accepted only if it stays inside the bracket and
                // shrinks faster than the step before last; otherwise bisection is used.
                if (p < 0.75 * m * q - Math.Abs(tol1 * q) / 2 && p < Math.Abs(e * q / 2))
                    { e = d; d = p / q; }
                else
                    { d = m; e = d; }
            }
            else
                { d = m; e = d; }

            a = b; fa = fb;
            // Always moves by at least tol1 so the next evaluation differs from b.
            b += Math.Abs(d) > tol1 ? d : (m > 0 ? tol1 : -tol1);
            fb = f(b);
        }

        return b;
    }

    #endregion

    #region JZS Bayes Factor (Rouder et al. 2009)

    /// <summary>
    /// Computes the JZS Bayes factor BF₁₀ for an omnibus F test.
    ///
    /// η² = F·df1 / (F·df1 + df2) takes the role of R², and the marginal integral
    /// (N/2)^(1/2) / Γ(1/2) × ∫₀^∞ (1+g)^((N-p-1)/2) [1+g(1-η²)]^(-(N-1)/2) g^(-3/2) e^(-N/(2g)) dg
    /// is evaluated with Simpson's rule over u = ln g in the log domain
    /// (the largest term is factored out to prevent underflow when N is large).
    /// </summary>
    /// <param name="fStat">Omnibus F statistic</param>
    /// <param name="df1">Between-groups degrees of freedom</param>
    /// <param name="df2">Within-groups degrees of freedom (denominator)</param>
    /// <param name="N">Total sample size</param>
    /// <returns>BF₁₀ (double.NaN for invalid input)</returns>
    public static double ComputeJZSBayesFactor(double fStat, int df1, int df2, int N)
    {
        // Needs N > df1 + 1 so that the exponent (N - df1 - 1)/2 stays positive.
        if (df1 <= 0 || df2 <= 0 || fStat <= 0 || N <= df1 + 1)
            return double.NaN;

        try
        {
            double eta2 = fStat * df1 / (fStat * df1 + df2);
            // η² at 1 within double precision makes 1 - η² vanish; the factor is reported as
            // infinite.
            if (eta2 >= 0.999_999_999_999_999)
                return double.PositiveInfinity;

            // Change of variable: g = e^u, dg = e^u du
            // Simpson's rule over u ∈ [ln 1e-6, ln 1e6] with 2000 intervals
            double uLow = Math.Log(1e-6);
            double uHigh = Math.Log(1e6);
            // Simpson's rule needs an even interval count; 2000 steps over ln g ∈ [-13.8, 13.8]
            // gives h ≈ 0.0138.
            int nPts = 2000;
            double h = (uHigh - uLow) / nPts;

            // log((N/2)^(1/2) / π^(1/2))
            double cFinalLog = 0.5 * Math.Log(N / 2.0) - 0.5 * Math.Log(Math.PI);

            double maxLogI = double.NegativeInfinity;
            var logIArr = new double[nPts + 1];
            var wArr = new double[nPts + 1];

            for (int i = 0; i <= nPts; i++)
            {
                double u = uLow + i * h;
                double g = Math.Exp(u);
                // log of the integrand at g = e^u, times dg/du = e^u
                double logI = 0.5 * (N - df1 - 1) * Math.Log(1.0 + g)
                            - 0.5 * (N - 1) * Math.Log(1.0 + g * (1.0 - eta2))
                            + cFinalLog
                            - 1.5 * u
                            - N / (2.0 * g)
                            + u;

                logIArr[i] = logI;
                // Simpson weights 1, 4, 2, 4, …, 4, 1.
                wArr[i] = i == 0 || i == nPts ? 1.0 : (i % 2 == 1 ? 4.0 : 2.0);
                // Tracks the maximum so the exponentials below are computed relative to it; the
                // largest term becomes 1, avoiding underflow.
                if (logI > maxLogI) maxLogI = logI;
            }

            // Every term underflowed to log 0, so the integral is zero.
            if (double.IsNegativeInfinity(maxLogI))
                return 0.0;

            // log I = maxLogI + log(Σ w_i exp(logI_i - maxLogI)) + log(h/3)
            double sumNormalized = 0.0;
            for (int i = 0; i <= nPts; i++)
                sumNormalized += wArr[i] * Math.Exp(logIArr[i] - maxLogI);

            double logI_final = maxLogI + Math.Log(sumNormalized) + Math.Log(h / 3.0);

            return Math.Exp(logI_final);
        }
        catch(Exception ex)
        {
            _logger.LogDebug(ex, "JZS Bayes Factor computation failed");
            return double.NaN;
        }
    }

    #endregion
}
