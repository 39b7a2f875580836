using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.LinearMixedModel
{
    /// <summary>
    /// Result of a Mixed Model Repeated Measures (MMRM) fit.
    ///
    /// Model:
    ///   y_i = X_i β + e_i,   e_i ~ N(0, R_i)
    ///
    /// where X_i is the per-subject design matrix and R_i is the subject-specific
    /// residual covariance matrix parameterized by the chosen structure.
    /// </summary>
    public sealed class MmrmSolverResult
    {
        public Vector<double> Beta { get; set; } = null!;
        public Matrix<double> BetaCov { get; set; } = null!;
        public Matrix<double> ResidualCovariance { get; set; } = null!;
        /// <summary>
        /// This is the count of covariance parameters θ, matching the dimension of
        /// CovarianceParameterCov and the length of FixedInfoDerivatives.
        /// </summary>
        public int CovarianceParameterCount { get; set; }
        public double REMLLogLikelihood { get; set; }
        public double LogLikelihood { get; set; }
        /// <summary>
        /// Fitted values and residuals are stacked across subjects as one vector.
        /// </summary>
        public Vector<double> Fitted { get; set; } = null!;
        public Vector<double> Residuals { get; set; } = null!;
        public int Iterations { get; set; }
        public bool Converged { get; set; }
        public int VisitCount { get; set; }

        /// <summary>
        /// Covariance matrix of the covariance parameters θ.
        /// </summary>
        public Matrix<double> CovarianceParameterCov { get; set; } = null!;

        /// <summary>
        /// Derivatives of the fixed-effects information matrix with respect to the
        /// covariance parameters, one matrix per parameter.
        /// </summary>
        public Matrix<double>[] FixedInfoDerivatives { get; set; } = null!;
    }
}
