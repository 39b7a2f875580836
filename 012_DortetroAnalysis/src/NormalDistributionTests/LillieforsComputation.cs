using System;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.NormalDistributionTests;

/// <summary>
/// Lilliefors test for normality (composite KS test where mean and
/// SD are estimated from the data, so the standard KS p-value is
/// inappropriate).
///
/// The D statistic is the classic KS statistic with ECDF-vs-fitted
/// normal CDF. The p-value uses the Dallal–Wilkinson (1986)
/// approximation with the optional 100/n scaling for n &gt; 100.
/// </summary>
internal static class LillieforsComputation
{
    public readonly struct LillieforsOutput
    {
        public double Statistic { get; init; }
        public double PValue { get; init; }
    }

    public static LillieforsOutput Compute(double[] data)
    {
        int n = data.Length;
        // Fewer than four values, or a spread below 1e-15, yield D = 0 and p = 1, so callers see
        // "normal" rather than an error.
        if (n < 4)
            return new LillieforsOutput { Statistic = 0.0, PValue = 1.0 };

        // Standardise with estimated mean and SD
        double mean = data.Average();
        double sumSq = 0;
        for (int i = 0; i < n; i++)
            sumSq += (data[i] - mean) * (data[i] - mean);
        // Sample SD with the n − 1 divisor; the fitted normal uses the estimated mean and this SD.
        double sd = Math.Sqrt(sumSq / (n - 1));
        if (sd < 1e-15)
            return new LillieforsOutput { Statistic = 0.0, PValue = 1.0 };

        var z = new double[n];
        for (int i = 0; i < n; i++)
            z[i] = (data[i] - mean) / sd;

        // The ECDF steps below assume z is ascending, so sorting must come before the D loop.
        Array.Sort(z);

        // D = max over i of |i/n − Φ(z_i)| and |(i−1)/n − Φ(z_i)|
        double D = 0.0;
        for (int i = 0; i < n; i++)
        {
            // Each sorted point is checked against the ECDF just after its step, (i+1)/n, and just
            // before it, i/n; for n = 4 and i = 0 these are 0.25 and 0.
            double fPlus = (i + 1.0) / n;
            double fMinus = (double)i / n;
            double cdf = Normal.CDF(0, 1, z[i]);
            double d1 = Math.Abs(fPlus - cdf);
            double d2 = Math.Abs(fMinus - cdf);
            D = Math.Max(D, Math.Max(d1, d2));
        }

        // Dallal–Wilkinson (1986) p-value approximation.
        double p = DallalWilkinsonPValue(D, n);
        return new LillieforsOutput { Statistic = D, PValue = p };
    }

    /// <summary>
    /// Dallal &amp; Wilkinson's (1986) approximation to the Lilliefors
    /// p-value.
    ///
    /// For n &gt; 100 the statistic is first scaled by (n/100)^0.49 and
    /// n is replaced by 100. When the resulting p-value exceeds 0.1,
    /// it is replaced by a piecewise polynomial in the modified
    /// statistic (√n − 0.01 + 0.85/√n)·D.
    /// </summary>
    internal static double DallalWilkinsonPValue(double D, int n)
    {
        if (D <= 0)
            return 1.0;

        // exponent = −7.01256·D_scaled² · (B + 2.78019)
        //          + 2.99587 · D_scaled √(B + 2.78019)
        //          − 0.122119 + 0.974598/√B + 1.67997/B
        double Dscaled;
        double B;
        // Above 100 observations the statistic is rescaled and B is held at 100; for n = 400,
        // Dscaled = D·4^0.49 ≈ 1.97·D.
        if (n <= 100)
        {
            Dscaled = D;
            B = n;
        }
        else
        {
            Dscaled = D * Math.Pow(n / 100.0, 0.49);
            B = 100.0;
        }

        double exponent = (-7.01256 * Dscaled * Dscaled * (B + 2.78019)
                        + 2.99587 * Dscaled * Math.Sqrt(B + 2.78019)
                        - 0.122119
                        + 0.974598 / Math.Sqrt(B)
                        + 1.67997 / B);

        double p = Math.Exp(exponent);

        // For p > 0.1 use the piecewise polynomial approximation.
        if (p > 0.1)
        {
            // adjD uses the raw D and the real n, not Dscaled or B, even when n > 100.
            double adjD = (Math.Sqrt(n) - 0.01 + 0.85 / Math.Sqrt(n)) * D;
            // Below 0.302 the p-value is set to exactly 1; above 1.31 it is set to 0.
            if (adjD <= 0.302)
                p = 1.0;
            else if (adjD <= 0.5)
                p = 2.76773 - 19.828315 * adjD + 80.709644 * adjD * adjD
                  - 138.55152 * adjD * adjD * adjD + 81.218052 * adjD * adjD * adjD * adjD;
            else if (adjD <= 0.9)
                p = -4.901232 + 40.662806 * adjD - 97.490286 * adjD * adjD
                  + 94.029866 * adjD * adjD * adjD - 32.355711 * adjD * adjD * adjD * adjD;
            else if (adjD <= 1.31)
                p = 6.198765 - 19.558097 * adjD + 23.186922 * adjD * adjD
                  - 12.234627 * adjD * adjD * adjD + 2.423045 * adjD * adjD * adjD * adjD;
            else
                p = 0.0;
        }

        // The polynomials can leave [0, 1] near their breakpoints, so the result is clamped.
        return Math.Max(0, Math.Min(1, p));
    }
}
