using System;
using System.Collections.Generic;
using Dortetro.Analysis.LinearMixedModel;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Post-fit ridge stabilization for REML variance-component fits.
///
/// When the fit sits near a variance boundary (near-zero fixed-effect
/// contrasts, large block-random spread), the GLS normal matrix can be
/// ill-conditioned in a way that propagates into downstream SEs and
/// scale factors.
///
/// This helper applies a Tikhonov ridge to the GLS solution:
/// β_ridge = (X'V̂⁻¹X + λI)⁻¹ X'V̂⁻¹ y, where
/// V = Σ_j σ²_j Z_j Z_j' + σ²_e I is reconstructed from the REML-estimated
/// variance components and inverted explicitly. λ starts at
/// 1e-6 × trace(X'V̂⁻¹X) / n and grows by a factor of 10⁴ until the
/// Cholesky factorization succeeds.
/// </summary>
internal static class RemlRidgeHelper
{
	internal sealed record GlsStabilization(
		Vector<double> Beta,
		Matrix<double> BetaCov,
		Vector<double> Fitted,
		Vector<double> Residuals,
		double ConditionNumber,
		bool RidgeApplied,
		double RidgeLambda);

	internal static GlsStabilization Stabilize(
		Matrix<double> x,
		IReadOnlyList<Matrix<double>> zBlocks,
		Vector<double> y,
		LmmSolverResult reml)
	{
		int n = x.RowCount;
		int p = x.ColumnCount;

		// Reconstruct V = Σ_j σ²_j Z_j Z_j' + σ²_e I from REML estimates.
		var v = Matrix<double>.Build.Dense(n, n);
		for (int j = 0; j < zBlocks.Count; j++)
		{
			// Components beyond the REML list count as zero, and negative estimates are clamped,
			// so V never gains negative terms.
			double sigma2 = j < reml.VarianceComponents.Length
				? Math.Max(0.0, reml.VarianceComponents[j])
				: 0.0;
			if (sigma2 > 0.0)
			{
				v += zBlocks[j].TransposeAndMultiply(zBlocks[j]).Multiply(sigma2);
			}
		}
		// The floor keeps V's diagonal positive when REML reports zero residual variance.
		double residualVariance = Math.Max(reml.ResidualVariance, 1e-10);
		for (int i = 0; i < n; i++)
		{
			v[i, i] += residualVariance;
		}

		// W = X' V⁻¹ X.
		var xtVinv = x.TransposeThisAndMultiply(v.Inverse());
		var w = xtVinv.Multiply(x);
		// Averaging with the transpose removes round-off asymmetry before Cholesky.
		w = (w + w.Transpose()).Multiply(0.5); // symmetrize

		double conditionNumber = w.Svd(false).ConditionNumber;

		// If the GLS design is already well-conditioned, return REML unchanged.
		if (conditionNumber <= 1e10)
		{
			return new GlsStabilization(
				Beta: reml.Beta,
				BetaCov: reml.BetaCov,
				Fitted: reml.Fitted,
				Residuals: reml.Residuals,
				ConditionNumber: conditionNumber,
				RidgeApplied: false,
				RidgeLambda: 0.0);
		}

		var eye = Matrix<double>.Build.DenseIdentity(p);
		// Scaling by trace(W)/n ties λ to the matrix's size; trace 500 with n = 50 gives λ = 1e-5.
		double ridgeLambda = (w.Trace() / n) * 1e-6;
		Cholesky<double> cholesky;
		while (true)
		{
			try
			{
				cholesky = (w + eye.Multiply(ridgeLambda)).Cholesky();
				break;
			}
			catch (ArgumentException) when (ridgeLambda < w.Trace())
			{
				ridgeLambda *= 10000.0;
			}
		}

		var betaRidge = cholesky.Solve(xtVinv.Multiply(y));
		var betaCovRidge = cholesky.Solve(eye);
		var xRidge = x.Multiply(betaRidge);
		return new GlsStabilization(
			Beta: betaRidge,
			BetaCov: betaCovRidge,
			Fitted: xRidge,
			Residuals: y - xRidge,
			ConditionNumber: conditionNumber,
			RidgeApplied: true,
			RidgeLambda: ridgeLambda);
	}
}
