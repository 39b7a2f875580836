using System;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Bayesian;

/// <summary>
/// Laplace-Approximation an eine Posterior: f(θ|y) ≈ N(μ_MAP, Σ_MAP), wobei
/// Σ_MAP = (-∂²log f/∂θ²)⁻¹ die inverse <b>negative Hesse-Matrix des
/// Log-Posteriors am MAP</b> ist (bzw. -∂²log L/∂θ²(θ_MAP) bei flat priors).
/// </summary>
/// <remarks>Inversion via <c>Matrix&lt;double&gt;.Inverse()</c>, bei Fehlschlag
/// via Pseudo-Inverse.</remarks>
public static class LaplaceApproximation
{
    /// <summary>
    /// Approximiert die Posterior um das MAP mit einer Multivariate-Normal
    /// aus Inverse-Hesse-Matrix. Bei Singularität wird Pseudo-Inverse fallback.
    /// </summary>
    /// <param name="map">MAP-Schätzer.</param>
    /// <param name="negLogPosteriorHessian">
    /// Negative Hesse-Matrix des Log-Posteriors am MAP
    /// (also Hesse von -log f, d.h. (-∂²log f/∂θ²)).
    /// </param>
    /// <exception cref="ArgumentNullException">Für Nullen-Eingaben.</exception>
    /// <exception cref="ArgumentException">Hesse-Matrix-Dimensionen passen
    /// nicht zu MAP-Länge.</exception>
    public static Result FromHessian(double[] map, double[,] negLogPosteriorHessian)
    {
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        if (negLogPosteriorHessian == null)
        {
            throw new ArgumentNullException(nameof(negLogPosteriorHessian));
        }

        int p = map.Length;
        if (negLogPosteriorHessian.GetLength(0) != p ||
            negLogPosteriorHessian.GetLength(1) != p)
        {
            throw new ArgumentException(
                "Hesse-Matrix-Dimensionen passen nicht zu MAP-Länge");
        }

        // The matrix should be the curvature of −log f, so at a true maximum it is positive
        // definite and its inverse is the covariance.
        var hess = Matrix<double>.Build.DenseOfArray(negLogPosteriorHessian);

        // Inverse mit Pseudo-Inverse-Fallback
        Matrix<double> invHess;
        // The bare catch sends any failure of Inverse, not only singularity, to the
        // pseudo-inverse.
        try
        {
            invHess = hess.Inverse();
        }
        catch
        {
            // With a pseudo-inverse, directions with no curvature get zero variance rather than
            // infinite variance.
            invHess = hess.PseudoInverse();
        }

        if (invHess.Exists(v => !double.IsFinite(v)))
        {
            invHess = hess.PseudoInverse();
        }

        var covariance = new double[p, p];
        var stdErrors = new double[p];
        for (int i = 0; i < p; i++)
        {
            for (int j = 0; j < p; j++)
            {
                covariance[i, j] = invHess[i, j];
            }
            // A diagonal entry that is zero or negative, for example from a Hessian taken away
            // from the peak, gives a standard error of 0 instead of NaN.
            stdErrors[i] = invHess[i, i] > 0 ? Math.Sqrt(invHess[i, i]) : 0.0;
        }

        // The mean is a copy, so later changes to the caller's array do not alter the result.
        return new Result((double[])map.Clone(), covariance, stdErrors);
    }

    /// <summary>
    /// Numerische Approximation der Hesse-Matrix via Zentral-Differenzen.
    /// Für Multi-Parameter-Modelle werden O(p²) Funktions-Evaluierungen
    /// verwendet — bei hochdimensionalen Modellen sollte AutoDiff
    /// genutzt werden.
    /// </summary>
    /// <param name="map">MAP-Schätzer.</param>
    /// <param name="negLogPosterior">
    /// Negative Log-Posterior f(θ)=−log f(θ | y). Für numerische Stabilität
    /// wird hier das NEGATIVE convention statt des direkten Log-Posteriors
    /// verwendet. Schema: 1 + 2p + 2p(p−1) Evaluierungen, also bei p=3 → 19
    /// Evaluierungen für die volle symmetrische Hesse.
    /// </param>
    /// <param name="step">Step-Size für Zentral-Differenzen (relativ zu Param-Wert).</param>
    /// <param name="stepFloor">Minimaler Step-Size neben step·|param| (verhindert
    /// Division durch Null bei |param| ~ 0).</param>
    public static Result FromNumericalHessian(
        double[] map,
        Func<double[], double> negLogPosterior,
        double step = 1e-4,
        double stepFloor = 1e-6)
    {
        if (map == null)
        {
            throw new ArgumentNullException(nameof(map));
        }

        if (negLogPosterior == null)
        {
            throw new ArgumentNullException(nameof(negLogPosterior));
        }

        int p = map.Length;
        var hess = new double[p, p];
        var h = new double[p];
        for (int i = 0; i < p; i++)
        {
            // The step is relative to the parameter but never below stepFloor; for θ = 2 and the
            // defaults h = 2e-4, and for θ = 0 it is 1e-6.
            h[i] = Math.Max(Math.Abs(map[i]) * step, stepFloor);
        }

        // Evaluated once and reused for every diagonal entry.
        double fAtMap = negLogPosterior(map);

        // Diagonalelemente: (f(θ+h) − 2f(θ) + f(θ−h)) / h²
        for (int i = 0; i < p; i++)
        {
            // Fresh copies keep map itself unchanged, so every stencil is centred on the same
            // point.
            var plus = (double[])map.Clone();
            var minus = (double[])map.Clone();
            plus[i] += h[i];
            minus[i] -= h[i];

            double fp = negLogPosterior(plus);
            double fm = negLogPosterior(minus);
            hess[i, i] = (fp - 2.0 * fAtMap + fm) / (h[i] * h[i]);
        }

        // Off-Diagonalelemente: (f(θ+hi+hj) − f(θ+hi−hj) − f(θ−hi+hj) + f(θ−hi−hj)) / (4·hi·hj)
        for (int i = 0; i < p; i++)
        {
            // Only the upper triangle is evaluated and then mirrored, so the Hessian is symmetric
            // by construction; for p = 3 that is three pairs of four calls each.
            for (int j = i + 1; j < p; j++)
            {
                var ipp = (double[])map.Clone();
                var imp = (double[])map.Clone();
                var ipm = (double[])map.Clone();
                var imm = (double[])map.Clone();
                ipp[i] += h[i]; ipp[j] += h[j];
                imp[i] += h[i]; imp[j] -= h[j];
                ipm[i] -= h[i]; ipm[j] += h[j];
                imm[i] -= h[i]; imm[j] -= h[j];

                double f1 = negLogPosterior(ipp);
                double f2 = negLogPosterior(imp);
                double f3 = negLogPosterior(ipm);
                double f4 = negLogPosterior(imm);
                // Mixed central difference; its error grows with h, and round-off grows as h
                // shrinks, so step sets that balance.
                double hessIJ = (f1 - f2 - f3 + f4) / (4.0 * h[i] * h[j]);
                hess[i, j] = hessIJ;
                hess[j, i] = hessIJ;
            }
        }

        return FromHessian(map, hess);
    }

    /// <summary>Ergebnis der Laplace-Approximation.</summary>
    public sealed record Result(
        double[] Mean,
        double[,] Covariance,
        double[] StandardErrors);
}
