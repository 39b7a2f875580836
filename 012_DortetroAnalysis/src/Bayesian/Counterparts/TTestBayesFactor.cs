using System;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
/// JZS-Bayes-Faktor für gepaarte / unabhängige t-Tests — Audit-Rahmenwerk FB-K2.
///
/// Exakte Variante mit Cauchy-Skala r = √2/2 (Rouder et al. 2009 Empfehlung
/// für Psychologie/Sozialwissenschaft) sowie BIC-Näherungen.
/// </summary>
public static class TTestBayesFactor
{
    /// <summary>
    /// BF01 is always reported as the reciprocal of BF10. Strength is the label that
    /// BayesFactor.ClassifyBf gives to BF10.
    /// </summary>
    public sealed record Result(double BF10, double BF01, string Strength);

    /// <summary>
    /// Exact JZS Bayes Factor für t-Tests.
    /// Numerische Integration über die Inverse-Gamma-Mixture mit Cauchy-Skala.
    ///
    ///   BF₁₀ = ∫₀^∞ (1+n·g)^(-1/2)·(1+t²/((1+n·g)·df))^(-(df+1)/2)
    ///                · r·(2π)^(-1/2)·g^(-3/2)·exp(-r²/(2·g)) dg
    ///          / (1+t²/df)^(-(df+1)/2)
    ///
    /// Substitution g = exp(u), u ∈ [log g_min, log g_max] mit 1000 Stützstellen.
    /// g-Bereich 10⁻⁵ .. 10⁵.
    /// </summary>
    public static Result OneSampleExactJzs(double tStatistic, int n, double cauchyScale = 0.7071067811865476)
    {
        if (n < 2) throw new ArgumentException("n muss ≥ 2 sein", nameof(n));
        if (cauchyScale <= 0) throw new ArgumentException("Cauchy-Skala > 0", nameof(cauchyScale));
        double tSq = tStatistic * tStatistic;
        double rSq = cauchyScale * cauchyScale;
        // df = n − 1 is the one-sample degrees of freedom. JzsIntegrand recovers n as df + 1.
        double df = n - 1;

        // Numerical integration via Simpson over log-g
        double gLog_min = Math.Log(1e-5);
        // g outside 10⁻⁵ … 10⁵ is cut off. Prior mass beyond these bounds is dropped from the
        // integral.
        double gLog_max = Math.Log(1e5);
        // Simpson's rule needs an even number of intervals, so the weights run 1,4,2,…,4,1 over
        // 1001 points.
        const int n_pts = 1000;     // gerade Anzahl für Simpson
        double dLog = (gLog_max - gLog_min) / n_pts;

        double integral = 0.0;
        for (int i = 0; i <= n_pts; i++)
        {
            double g = Math.Exp(gLog_min + i * dLog);
            double weight = i == 0 || i == n_pts ? 1.0 : (i % 2 == 1 ? 4.0 : 2.0);
            // Integrating in log g spreads the points evenly over ten orders of magnitude; the
            // factor g is the Jacobian dg = g·d(log g).
            double f = JzsIntegrand(g, tSq, df, rSq) * g;        // g-Jacobi: dg = g·d(log g)
            integral += weight * f;
        }
        integral *= dLog / 3.0;

        // BF₁₀ = integral / ((1+t²/df)^(-(df+1)/2))
        //      = integral · (1+t²/df)^((df+1)/2)
        double normalization = Math.Pow(1.0 + tSq / df, -0.5 * (df + 1.0));
        // Dividing by the null-model likelihood turns the integrated alternative likelihood into
        // BF10. A very large t can make this overflow.
        double bf10 = integral / normalization;
        if (double.IsNaN(bf10) || double.IsInfinity(bf10))
            bf10 = double.PositiveInfinity;
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;

        return new Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }

    private static double JzsIntegrand(double g, double t2, double df, double r2)
    {
        // Gewicht ∝ (1+n·g)^(-1/2)
        double pWeight = (df + 1.0) * g;       // n_eff · g mit n_eff = df+1
        double a = 1.0 + pWeight;
        // marginale Likelihood: f(y | g) ∝ (1+t²/((1+ng)·df))^(-(df+1)/2)
        double inv_marginal = Math.Pow(a, -0.5) * Math.Pow(1.0 + t2 / (df * a), -0.5 * (df + 1.0));
        // g-prior IG(1/2, r²/2)
        double priorPdf = Math.Sqrt(r2 / (2.0 * Math.PI)) * Math.Pow(g, -1.5) * Math.Exp(-r2 / (2.0 * g));
        // Returns alternative likelihood × prior density at g. The caller still multiplies by g
        // for the log-scale substitution.
        return inv_marginal * priorPdf;
    }

    /// <summary>
    /// BF₁₀ aus t-Statistik für One-Sample-Test via BIC-Näherung.
    ///
    ///   BF₀₁ ≈ √n · (1 + t²/v)^(-(n/2))
    ///   BF₁₀ = 1 / BF₀₁
    /// </summary>
    public static Result OneSample(double tStatistic, int n)
    {
        if (n < 2) throw new ArgumentException("n muss ≥ 2 sein", nameof(n));
        double v = n - 1;
        // BF₀₁ ≈ √n · (1 + t²/v)^(-(n/2))
        double bf01 = Math.Sqrt(n) * Math.Pow(1.0 + tStatistic * tStatistic / v, -0.5 * n);
        double bf10 = bf01 > 0 ? 1.0 / bf01 : double.PositiveInfinity;
        return new Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }

    /// <summary>
    /// BF₁₀ aus t-Statistik für Two-Sample-Test (gepaart oder Welch-erweitert).
    ///
    ///   BF₀₁ ≈ √((n₁·n₂)/(n₁+n₂)) · (1 + t²/v)^(-((v+1)/2))
    ///   BF₁₀ = 1 / BF₀₁
    /// </summary>
    public static Result TwoSample(double tStatistic, int n1, int n2)
    {
        if (n1 < 2 || n2 < 2)
            throw new ArgumentException("n₁ und n₂ müssen ≥ 2 sein");
        // nEff is n₁·n₂/(n₁+n₂), e.g. 10 and 10 give 5. It takes the place of n in the √ term.
        double nEff = (double)n1 * n2 / (n1 + n2);
        // Uses pooled degrees of freedom; with v+1 = n₁+n₂−1 as the exponent instead of the
        // one-sample n.
        int v = (n1 + n2) - 2;
        double bf01 = Math.Sqrt(nEff) * Math.Pow(1.0 + tStatistic * tStatistic / v, -0.5 * (v + 1));
        double bf10 = bf01 > 0 ? 1.0 / bf01 : double.PositiveInfinity;
        return new Result(bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }
}
