using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.Diagnostics;

/// <summary>Sphärizitäts-Tests (Mauchly 1940) für Repeated-Measures ANOVA.</summary>
public static class SphericityTests
{
    private static ILogger Logger => LogHost.For(typeof(SphericityTests));
    /// <summary>
    /// Mauchly's W + alternative ε-Korrekturen (Greenhouse-Geisser, Huynh-Feldt).
    /// </summary>
    public static SphericityReport? Compute(double[][] data, double alpha = 0.05)
    {
        if (data == null || data.Length < 2) return null;
        int n = data.Length; int k = data[0].Length;
        // Sphericity is trivially satisfied for k = 2, so the test requires at least three levels.
        if (k < 3) return null; // Mauchly's W ist nur für k ≥ 3 definiert.

        var colMean = new double[k];
        for (int i = 0; i < n; i++)
            for (int j = 0; j < k; j++) colMean[j] += data[i][j];
        for (int j = 0; j < k; j++) colMean[j] /= n;

        // Kovarianzmatrix Σ̂ (k × k).
        var S = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(k, k);
        for (int a = 0; a < k; a++)
            for (int b = 0; b < k; b++)
            {
                double sum = 0;
                for (int i = 0; i < n; i++)
                    sum += (data[i][a] - colMean[a]) * (data[i][b] - colMean[b]);
                // Sample covariance with n−1, so n = 1 would divide by zero.
                S[a, b] = sum / (n - 1);
            }

        // Zeilen- und Spaltenmittelwerte der Kovarianzmatrix (für zentrierte Matrix).
        var rowMeans = new double[k];
        var colMeansSigma = new double[k];
        double grand = 0;
        for (int a = 0; a < k; a++)
            for (int b = 0; b < k; b++)
            {
                rowMeans[a] += S[a, b];
                colMeansSigma[b] += S[a, b];
                grand += S[a, b];
            }
        for (int a = 0; a < k; a++) { rowMeans[a] /= k; colMeansSigma[a] /= k; }
        grand /= k * k;

        // ε̂ = (Spur(Σ̃))² / ((k−1) · Spur(Σ̃²)) mit doppelt zentrierter Kovarianzmatrix Σ̃.
        var sCentered = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(k, k);
        for (int a = 0; a < k; a++)
            for (int b = 0; b < k; b++)
                sCentered[a, b] = S[a, b] - rowMeans[a] - colMeansSigma[b] + grand;

        double trace = sCentered.Trace();
        double traceSquared = sCentered.Multiply(sCentered).Trace();
        // A non-positive trace would make ε̂ undefined or negative, so the report is dropped.
        if (trace <= 0 || traceSquared <= 0) return null;

        double epsilonGg = (trace * trace) / ((k - 1) * traceSquared);
        // 1/(k−1) is the lower-bound epsilon; with k = 4 it is 1/3.
        double epsilonLb = 1.0 / (k - 1);
        if (epsilonGg > 1.0) epsilonGg = 1.0;
        // The clamp keeps ε̂ within [1/(k−1), 1] regardless of rounding.
        if (epsilonGg < epsilonLb) epsilonGg = epsilonLb;

        double epsilonHf = (n * (k - 1) * epsilonGg - 2.0) / ((k - 1) * (n - 1 - (k - 1) * epsilonGg));
        if (epsilonHf > 1.0) epsilonHf = 1.0;
        // Huynh-Feldt is clamped between the Greenhouse-Geisser value and 1, so it never corrects
        // more strongly than GG.
        if (epsilonHf < epsilonGg) epsilonHf = epsilonGg;

        // Mauchly's W aus den (k−1) nicht-trivialen Eigenwerten der zentrierten Matrix Σ̃:
        // W = ∏λ_i / (λ̄)^(k−1).
        double mauchlyW;
        try
        {
            // Eigendecomposition von Σ̃ (zentriert).
            var eig = sCentered.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Unknown);
            var eigs = new double[k];
            for (int j = 0; j < k; j++) eigs[j] = eig.EigenValues[j].Real;
            // Ascending sort puts the near-zero centering eigenvalue first, which the loop below
            // skips.
            Array.Sort(eigs);

            // Nicht-konstante Eigenwerte (k−1 Stück, da Centering einen Null-Eigenwert erzeugt).
            double num = 1.0, den = 0.0;
            for (int j = 1; j < k; j++) { num *= eigs[j]; den += eigs[j]; }
            double denom = System.Math.Pow(den / (k - 1), k - 1);
            // W is the ratio of the geometric to the arithmetic mean of the k−1 eigenvalues raised
            // to k−1, so it lies in [0, 1]; e.g. eigenvalues 1 and 4 give 4/2.5² = 0.64.
            mauchlyW = denom > 0 ? num / denom : 1.0;
            if (mauchlyW > 1.0) mauchlyW = 1.0;
            if (mauchlyW < 0)   mauchlyW = 0.0;
        }
        catch (Exception ex) when (ex is ArithmeticException or InvalidOperationException or ArgumentException)
        {
            Logger.LogWarning(ex, "Mauchly's W: Eigendecomposition fehlgeschlagen für n={N}, k={K} — Sphärizität nicht bestimmbar", n, k);
            return null;
        }

        // The floor at 1e-300 keeps the logarithm finite when W was clamped to zero.
        double lnW = System.Math.Log(System.Math.Max(mauchlyW, 1e-300));
        double chiSq = -((1.0 - (2.0 * k * k - 3.0 * k + 3.0) / (6.0 * (k - 1) * (n - 1))) * (n - 1) * lnW);
        // With k = 3 the degrees of freedom are 3 − 1 = 2.
        int df = (k * (k - 1)) / 2 - 1;
        double pValue = double.NaN;
        if (df > 0) { try { pValue = 1.0 - MathNet.Numerics.Distributions.ChiSquared.CDF(df, chiSq); } catch (Exception ex) when (ex is ArgumentException or ArithmeticException) { Logger.LogWarning(ex, "Mauchly's W: ChiSquared.CDF fehlgeschlagen für df={Df}, chi2={Chi2:G6} — p-Wert bleibt NaN", df, chiSq); } }

        // A NaN p-value never reports a violation.
        return new SphericityReport(n, k, mauchlyW, chiSq, df, pValue, epsilonGg, epsilonHf, !double.IsNaN(pValue) && pValue < alpha);
    }

    /// <summary>Ergebnis eines Sphärizitäts-Tests (Mauchly 1940) inkl. GG/HF-ε-Korrekturen.</summary>
    /// <param name="N">Anzahl der Beobachtungen.</param>
    /// <param name="K">Anzahl der Treatment-Stufen (Messzeitpunkte).</param>
    /// <param name="MauchlyW">Mauchly's W-Statistik (0..1, 1 = perfekte Sphärizität).</param>
    /// <param name="MauchlyChiSquared">Approximativer χ²-Wert (Bartlett-Korrektur).</param>
    /// <param name="DegreesOfFreedom">df = k(k−1)/2 − 1.</param>
    /// <param name="MauchlyPValue">p-Wert des Mauchly-Tests.</param>
    /// <param name="GreenhouseGeisserEpsilon">ε̂ nach Greenhouse-Geisser ∈ [LB, 1].</param>
    /// <param name="HuynhFeldtEpsilon">ε̃ nach Huynh-Feldt ∈ [GG, 1].</param>
    /// <param name="SphericityViolated">True wenn p &lt; α — Sphärizität signifikant verletzt.</param>
    public sealed record SphericityReport(int N, int K, double MauchlyW, double MauchlyChiSquared, int DegreesOfFreedom, double MauchlyPValue, double GreenhouseGeisserEpsilon, double HuynhFeldtEpsilon, bool SphericityViolated);
}
