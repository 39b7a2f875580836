using System;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
/// Bayes-Faktoren zur Modell-Selektion in der Poisson-Regression —
/// Audit-Rahmenwerk §4.1 Q17, Schritt C der Folgeiteration.
///
/// Ergänzt die `BayesFactor.cs`-Klasse um:
///   - Full-vs-Null-Modell-BF via Schwarz-BIC-Approximation
/// </summary>
public static class PoissonRegressionBayesFactor
{
    /// <summary>
    /// Schwarz-BIC-Approximation für BF10 (Full vs Null) aus Likelihood-Ratio-χ²
    /// und Stichprobengröße im Poisson-GLM.
    ///
    ///   BIC(M) = -2·log L(M)  +  p_M·log n
    ///   log BF10 ≈ -0.5·(BIC(M₁) − BIC(M₀))
    ///
    /// Da wir nur die LR-Statistik (= 2·(logL₁ − logL₀)) haben, gilt:
    ///   log BF10 ≈ 0.5·LRχ² − 0.5·p·log n
    ///
    /// </summary>
    /// <param name="lrChi2">Likelihood-Ratio-Statistik (Null vs Full).</param>
    /// <param name="p">Anzahl Koeffizienten im Full-Modell ohne Intercept.</param>
    /// <param name="n">Stichprobengröße.</param>
    /// <param name="dispersion">
    /// Bei Quasi-Poisson mit Over/Under-Dispersion φ wird die LR-Statistik
    /// erst durch φ geteilt, bevor der BIC-Wert berechnet wird.
    /// NaN / nicht-finite / ≤ 0 → ArgumentException.
    /// </param>
    public static TTestBayesFactor.Result FullVsNull(
        double lrChi2, int p, int n, double dispersion = 1.0)
    {
        if (p < 1) throw new ArgumentException("p muss ≥ 1 sein", nameof(p));
        // BIC needs more observations than parameters. n must exceed p+1, counting the slopes plus
        // the intercept.
        if (n <= p + 1) throw new ArgumentException("n muss > p+1 sein", nameof(n));
        if (double.IsNaN(lrChi2) || !double.IsFinite(lrChi2))
            throw new ArgumentException("LR-χ² muss endlich sein", nameof(lrChi2));

        // φ-Adjustment für Quasi-Poisson: LRχ²/φ statt LRχ².
        if (double.IsNaN(dispersion) || !double.IsFinite(dispersion) || dispersion <= 0)
            throw new ArgumentException("Dispersion muss > 0 sein", nameof(dispersion));
        // Dividing before the BIC penalty means φ = 2 halves the evidence from the fit and leaves
        // the p·log n term unchanged.
        lrChi2 /= dispersion;

        // Negativer LRχ² (Modell-Fehler im Optimierer) wird auf 0 geklemmt.
        if (lrChi2 < 0) lrChi2 = 0;

        // log BF10 ≈ 0.5 · lrChi2 − 0.5 · p · log n  (= −0.5·(BIC₁ − BIC₀))
        double logBf10 = -0.5 * (-lrChi2 + p * Math.Log(n));
        // Example: LRχ² 10, p 2, n 100 gives log BF10 = 5 − 4.605 ≈ 0.395, so BF10 ≈ 1.48.
        double bf10 = Math.Exp(logBf10);

        // Wenn Exp überläuft, behandeln wir es als "extrem"
        if (double.IsInfinity(bf10) || double.IsNaN(bf10))
            bf10 = double.PositiveInfinity;

        // If the BIC penalty makes Exp underflow to 0, BF01 is reported as +∞ rather than dividing
        // by zero.
        double bf01 = bf10 > 0 ? 1.0 / bf10 : double.PositiveInfinity;
        return new TTestBayesFactor.Result(
            bf10, bf01, BayesFactor.ClassifyBf(bf10));
    }
}
