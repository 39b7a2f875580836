using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.LinearMixedModel;

/// <summary>REML ECME (Expectation Conditional Maximization Either) solver for LMMs.
/// Fits y = Xβ + Zu + ε where u ~ N(0,G), ε ~ N(0,σ²I);
/// G is parameterized via Cholesky factor L with G = L L' (lower triangular).</summary>
public class LmmSolverResult
{
	/// <summary>Fixed effect coefficients β, length p.</summary>
	public Vector<double> Beta { get; set; } = null!;
	/// <summary>(X'V⁻¹X)⁻¹ — covariance matrix of Beta, p×p.</summary>
	public Matrix<double> BetaCov { get; set; } = null!;
	/// <summary>Variance component estimates. Index 0..q-1 are diagonal G elements
	/// (first random effect term diagonal).</summary>
	public double[] VarianceComponents { get; set; } = null!;
	/// <summary>Residual variance σ².</summary>
	public double ResidualVariance { get; set; }
	/// <summary>REML log-likelihood (uses restricted det; needed for likelihood-ratio tests).</summary>
	public double REMLLogLikelihood { get; set; }
	/// <summary>Full log-likelihood l(y; β̂, θ̂) under the ML (not REML) criterion.</summary>
	public double LogLikelihood { get; set; }
	/// <summary>
	/// Number of ECME iterations actually run.
	/// </summary>
	public int Iterations { get; set; }
	/// <summary>
	/// False when the iteration limit stopped the fit first.
	/// </summary>
	public bool Converged { get; set; }
	/// <summary>
	/// Fitted values, one per observation.
	/// </summary>
	public Vector<double> Fitted { get; set; } = null!;
	/// <summary>
	/// Residuals, one per observation, as y minus Fitted.
	/// </summary>
	public Vector<double> Residuals { get; set; } = null!;
	/// <summary>BLUPs (best linear unbiased predictors) for random effects, len q.</summary>
	public Dictionary<int, Vector<double>> BLUPs { get; set; } = null!;
}
