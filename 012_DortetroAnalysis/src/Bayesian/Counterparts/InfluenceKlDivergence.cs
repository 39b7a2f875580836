/*
 * Computes the Kullback-Leibler divergence KL(P‖Q) between normal distributions. The scalar case
 * uses a closed form. The k-dimensional case combines a trace term, a Mahalanobis term and
 * log-determinants, using Math.NET matrices. The result is zero when P and Q coincide, and
 * swapping the arguments generally changes it.
 */
using System;
using static System.Math;

namespace Dortetro.Analysis.Bayesian.Counterparts;

/// <summary>
///     Kullback-Leibler-Influenz-Maße für Normal-Verteilungen.
/// </summary>
public static class InfluenceKlDivergence
{
    /// <summary>Skalar-Fall.</summary>
    public static double Univariate(double muP, double sigmaP, double muQ, double sigmaQ)
    {
        if (sigmaP <= 0) throw new ArgumentException("σ_p muss > 0 sein", nameof(sigmaP));
        if (sigmaQ <= 0) throw new ArgumentException("σ_q muss > 0 sein", nameof(sigmaQ));
        double ratio = sigmaP / sigmaQ;
        double delta = (muP - muQ) / sigmaQ;
        // Evaluates ln(σQ/σP) + (σP² + (μP−μQ)²)/(2σQ²) − ½; e.g. P = N(0,1) and Q = N(1,2) give
        // ratio 0.5, delta −0.5 and ln 2 − 0.25 ≈ 0.443.
        return Log(1.0 / ratio) + 0.5 * (ratio * ratio + delta * delta - 1.0);
    }

    /// <summary>Multivariate KL-Divergenz für k-dimensionale Normal-Verteilungen.</summary>
    public static double Multivariate(
        double[] muP, double[,] covP, double[] muQ, double[,] covQ)
    {
        if (muP is null) throw new ArgumentNullException(nameof(muP));
        if (muQ is null) throw new ArgumentNullException(nameof(muQ));
        if (covP is null) throw new ArgumentNullException(nameof(covP));
        if (covQ is null) throw new ArgumentNullException(nameof(covQ));
        int k = muP.Length;
        if (muQ.Length != k) throw new ArgumentException("Means haben unterschiedliche Dimensionen");
        if (covP.GetLength(0) != k || covP.GetLength(1) != k)
            throw new ArgumentException("Σ_P-Dimensionen passen nicht zu k", nameof(covP));
        if (covQ.GetLength(0) != k || covQ.GetLength(1) != k)
            throw new ArgumentException("Σ_Q-Dimensionen passen nicht zu k", nameof(covQ));

        var a = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(covP);
        var b = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(covQ);
        // Σ_Q⁻¹ is computed once and reused for both the trace and the quadratic term.
        var bInv = b.Inverse();

        double trace = 0;
        // Sums the diagonal of Σ_Q⁻¹·Σ_P without forming the full matrix product.
        for (int i = 0; i < k; ++i)
        {
            double row = 0;
            for (int j = 0; j < k; ++j) row += bInv[i, j] * a[j, i];
            trace += row;
        }

        var delta = new double[k];
        // The sign of the difference does not matter, because it enters the quadratic form twice.
        for (int i = 0; i < k; ++i) delta[i] = muQ[i] - muP[i];
        double quad = 0;
        for (int i = 0; i < k; ++i)
            for (int j = 0; j < k; ++j)
                quad += delta[i] * bInv[i, j] * delta[j];

        double logDetB = LogDet(b);
        double logDetA = LogDet(a);

        // Combines the terms as ½[tr(Σ_Q⁻¹Σ_P) + Δᵀ Σ_Q⁻¹ Δ − k + ln|Σ_Q| − ln|Σ_P|].
        return 0.5 * (trace + quad - k + logDetB - logDetA);
    }

    private static double LogDet(MathNet.Numerics.LinearAlgebra.Matrix<double> M)
    {
        try
        {
            // For a positive definite matrix, ln|M| is twice the sum of the logs of the Cholesky
            // factor's diagonal, which avoids computing a determinant that could overflow.
            var chol = M.Cholesky();
            double s = 0;
            for (int i = 0; i < M.RowCount; ++i) s += Log(chol.Factor[i, i]);
            return 2.0 * s;
        }
        catch
        {
            double det = M.Determinant();
            return det > 0 ? Log(det) : double.NegativeInfinity;
        }
    }
}
