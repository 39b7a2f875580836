using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Dortetro.Analysis.LinearMixedModel
{
    /// <summary>
    /// Linear Mixed Model (LMM) solver implementing REML (Restricted Maximum Likelihood) estimation
    /// and GLMM pseudo-likelihood via Penalized Iteratively Reweighted Least Squares (PIRLS).
    ///
    /// Mathematical foundations:
    ///   y = Xb + Σ Z_i u_i + ε
    ///   u_i ~ N(0, σ²_{u_i} · I),   ε ~ N(0, σ²_e · I)
    ///
    /// REML avoids the downward bias of ML variance-component estimates by integrating
    /// out fixed effects before maximizing the marginal likelihood of variance parameters.
    /// Fisher scoring is used for iterative optimization of variance components.
    /// </summary>
    public static class LmmSolver
    {
        static ILoggerFactory _loggerFactory = NullLoggerFactory.Instance;

        /// <summary>
        /// Logger factory used by the solver. Defaults to <see cref="NullLoggerFactory"/> (all log calls are no-ops).
        /// Set to a real <see cref="ILoggerFactory"/> (e.g. from a console host) to capture diagnostics.
        /// </summary>
        public static ILoggerFactory LoggerFactory
        {
            get => _loggerFactory;
            set => _loggerFactory = value ?? NullLoggerFactory.Instance;
        }

        static readonly ILogger _logger = Logging.LogHost.For(typeof(LmmSolver));

        /// <summary>
        /// Fits a Linear Mixed Model using REML (Restricted Maximum Likelihood).
        ///
        /// Optimization: Fisher Scoring using the expected information matrix
        /// of the variance components.
        /// </summary>
        /// <param name="X">Fixed-effects design matrix (n x p).</param>
        /// <param name="ZBlocks">Random-effects design matrices. Each Z[i] is n x q[i].</param>
        /// <param name="y">Response vector (n x 1).</param>
        /// <param name="maxIter">Maximum Fisher-scoring iterations.</param>
        /// <param name="tol">Convergence tolerance on Δ REML log-likelihood.</param>
        /// <returns>Complete LMM fit result.</returns>
        public static LmmSolverResult FitREML(
            Matrix<double> X,
            List<Matrix<double>> ZBlocks,
            Vector<double> y,
            int maxIter = 100,
            double tol = 1e-6)
        {
            int n = y.Count;
            int p = X.ColumnCount;
            int k = ZBlocks.Count; // number of random-effect components

            // Initialize variance components (equal split of the sample variance)
            double rssML = y.ToArray().Select(v => v - y.Average()).Select(v => v * v).Sum() / (n - 1);
            // Starting values split the sample variance equally across k random components plus
            // the residual, e.g. sample variance 6 with k = 2 gives 2 each. With n = 1 the divisor
            // n - 1 is zero.
            double sigmaE2 = rssML / (k + 1);
            var sigmaU2 = new double[k];
            for (int i = 0; i < k; i++) sigmaU2[i] = rssML / (k + 1);

            double prevLogL = double.NegativeInfinity;
            bool converged = false;
            int iter = 0;

            Vector<double> beta = null;
            Matrix<double> bCov = null;
            Matrix<double> VInv = null;
            Matrix<double> V = null;

            for (iter = 0; iter < maxIter; iter++)
            {
                // ---- Build V = ΣZ_i·Z_i'·σ²_{u_i} + I·σ²_e ----
                V = Matrix<double>.Build.Dense(n, n);
                for (int i = 0; i < k; i++)
                {
                    var Zi = ZBlocks[i];
                    V += Zi.Multiply(Zi.Transpose()).Multiply(sigmaU2[i]);
                }
                for (int d = 0; d < n; d++) V[d, d] += sigmaE2;

                // Inverting V every iteration costs O(n³), and V is dense n x n, so memory and
                // time grow with the square and cube of the observation count.
                try { VInv = V.Inverse(); }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "REML: V matrix singular, adding ridge regularization");
                    // The ridge goes on the diagonal only, so V stays symmetric. If the retried
                    // inversion also throws, the exception propagates to the caller.
                    for (int d = 0; d < n; d++) V[d, d] += 1e-8;
                    VInv = V.Inverse();
                }

                // ---- GLS Beta: β = (X'V⁻¹X)⁻¹ · X'V⁻¹y ----
                var XtVinv = X.TransposeThisAndMultiply(VInv);
                var XtVinvX = XtVinv.Multiply(X);
                Matrix<double> XtVinvX_inv;
                try { XtVinvX_inv = XtVinvX.Inverse(); }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "REML: X'V⁻¹X singular, stopping iteration");
                    // Leaving the loop here keeps beta and bCov from the previous iteration. On
                    // the first iteration there is no previous beta, so the pseudo-inverse is
                    // used instead.
                    if (beta != null) break;
                    XtVinvX_inv = XtVinvX.PseudoInverse();
                }

                beta = XtVinvX_inv.Multiply(XtVinv.Multiply(y));
                bCov = XtVinvX_inv;
                var residGLS = y - X.Multiply(beta);

                // PBV = V⁻¹ · X
                var PBV = VInv.Multiply(X);

                // ---- REML log-likelihood ----
                // REML = -0.5 · (n-p)·ln(2π) - 0.5·ln|V| - 0.5·ln|X'V⁻¹X| - 0.5·y'Py
                // where P = V⁻¹ - PBV · (X'V⁻¹X)⁻¹ · PBV'
                var PBVCov = PBV.Multiply(XtVinvX_inv).Multiply(PBV.Transpose());
                var P = VInv - PBVCov;

                double logDetV = LogDeterminant(V);
                double logDetXtVinvX = LogDeterminant(XtVinvX);
                // The quadratic term uses residGLS'·V⁻¹·residGLS, which equals y'Py because the
                // residuals are already GLS residuals.
                double remlLL = -0.5 * ((n - p) * Math.Log(2 * Math.PI) + logDetV + logDetXtVinvX
                                + residGLS.ToRowMatrix().Multiply(VInv).Multiply(residGLS.ToColumnMatrix())[0, 0]);

                // ---- Convergence check ----
                if (iter > 0 && Math.Abs(remlLL - prevLogL) < tol)
                {
                    converged = true;
                    // REMLLogLikelihood reports prevLogL, so it is always the value from the last
                    // completed evaluation, or -∞ if the loop breaks on the first pass.
                    prevLogL = remlLL;
                    break;
                }
                prevLogL = remlLL;

                // ---- Fisher Scoring update for variance parameters ----
                // Score: ∂ℓ_REML/∂σ²_{u_i} = -0.5·tr(P·Z_i·Z_i') + 0.5·y'·P·Z_i·Z_i'·P·y
                //        ∂ℓ_REML/∂σ²_e     = -0.5·tr(P) + 0.5·y'·P·P·y
                // Information: I_{ij} = 0.5·tr(P·Z_i·Z_i'·P·Z_j·Z_j')
                int ncomp = k + 1;
                double[] scoreVec = new double[ncomp];
                // V⁻¹·residGLS equals P·y, so the quadratic form in each score is y'P·Z_iZ_i'·P·y
                // without building P·y from P.
                var Pres = VInv.Multiply(residGLS);
                for (int i = 0; i < k; i++)
                {
                    var ZiZiT = ZBlocks[i].Multiply(ZBlocks[i].Transpose());
                    var temp = P.Multiply(ZiZiT);
                    scoreVec[i] = -0.5 * Trace(temp)
                                  + 0.5 * residGLS.ToRowMatrix().Multiply(VInv).Multiply(ZiZiT).Multiply(Pres.ToColumnMatrix())[0, 0];
                }
                var temp2 = P;
                scoreVec[k] = -0.5 * Trace(temp2)
                              + 0.5 * residGLS.ToRowMatrix().Multiply(VInv).Multiply(Pres.ToColumnMatrix())[0, 0];

                // Expected (Fisher) information matrix
                var Pdist = new Matrix<double>[ncomp];
                for (int i = 0; i < k; i++) Pdist[i] = P.Multiply(ZBlocks[i].Multiply(ZBlocks[i].Transpose()));
                Pdist[k] = P;

                var infoMat = new double[ncomp, ncomp];
                for (int i = 0; i < ncomp; i++)
                    for (int j = i; j < ncomp; j++)
                    {
                        infoMat[i, j] = 0.5 * Trace(Pdist[i].Multiply(Pdist[j]));
                        infoMat[j, i] = infoMat[i, j];
                    }

                var infoMatrix = Matrix<double>.Build.DenseOfArray(infoMat);
                var scoreVector = Vector<double>.Build.DenseOfArray(scoreVec);

                try
                {
                    var delta = infoMatrix.Inverse().Multiply(scoreVector);
                    // The floor of 1e-10 keeps every variance strictly positive, so V stays
                    // positive definite and the next Cholesky and inversion can proceed even when
                    // a score step overshoots below zero.
                    for (int i = 0; i < k; i++) sigmaU2[i] = Math.Max(sigmaU2[i] + delta[i], 1e-10);
                    sigmaE2 = Math.Max(sigmaE2 + delta[k], 1e-10);
                }
                catch (Exception ex)
                {
                    // On a singular information matrix the variances stay unchanged, so the next
                    // iteration repeats the same log-likelihood and the loop then stops as
                    // converged.
                    _logger.LogDebug(ex, "REML: singular Fisher information matrix, skipping variance component update");
                }
            }

            var fitted = X.Multiply(beta);
            var residuals = y - fitted;

            // BLUPs: Û_i = σ²_{u_i} · Z_i' · V⁻¹ · (y - Xβ)
            var blups = new Dictionary<int, Vector<double>>();
            for (int i = 0; i < k; i++)
            {
                var Zi = ZBlocks[i];
                // BLUPs use VInv from the last iteration, not the final V rebuilt below, so they
                // can lag the final variance estimates by one update when the loop ends at
                // maxIter.
                blups[i] = Zi.Transpose().Multiply(VInv).Multiply(residuals).Multiply(sigmaU2[i]);
            }

            // Final V at the last variance estimates
            var Vfinal = Matrix<double>.Build.Dense(n, n);
            for (int i = 0; i < k; i++)
            {
                var Zi = ZBlocks[i];
                Vfinal += Zi.Multiply(Zi.Transpose()).Multiply(sigmaU2[i]);
            }
            for (int d = 0; d < n; d++) Vfinal[d, d] += sigmaE2;

            double finalLogDetV = LogDeterminant(Vfinal);
            Matrix<double> VfinalInv;
            try { VfinalInv = Vfinal.Inverse(); }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "REML: final V matrix singular, using previous V inverse for ML log-likelihood");
                // The fallback pairs the new log-determinant with the previous inverse, so logLik
                // then mixes two different V matrices.
                VfinalInv = VInv; // fallback
            }

            double finalML = (residuals.ToRowMatrix().Multiply(VfinalInv).Multiply(residuals.ToColumnMatrix()))[0, 0];
            // This is the full ML log-likelihood, with n and not n - p in the constant and without
            // the ln|X'V⁻¹X| term, so it is not comparable with the REML value.
            double logLik = -0.5 * (n * Math.Log(2 * Math.PI) + finalLogDetV + finalML);

            return new LmmSolverResult
            {
                Beta = beta,
                BetaCov = bCov,
                VarianceComponents = sigmaU2,
                ResidualVariance = sigmaE2,
                REMLLogLikelihood = prevLogL,
                LogLikelihood = logLik,
                Iterations = iter + 1,
                Converged = converged,
                Fitted = fitted,
                Residuals = residuals,
                BLUPs = blups
            };
        }
        /// <summary>
        /// For non-square input only the leading min(rows, cols) diagonal entries are summed.
        /// </summary>
        static double Trace(Matrix<double> M)
        {
            double t = 0;
            for (int i = 0; i < Math.Min(M.RowCount, M.ColumnCount); i++) t += M[i, i];
            return t;
        }

        /// <summary>
        /// Fits an LMM with weighted observations and optional random-effect blocks.
        /// Weights are incorporated by scaling X, Z, and y by sqrt(w).
        /// </summary>
        public static LmmSolverResult FitWeightedREML(
            Matrix<double> X,
            List<Matrix<double>> ZBlocks,
            Vector<double> y,
            double[] weights,
            int maxIter = 100,
            double tol = 1e-6)
        {
            int n = y.Count;
            int p = X.ColumnCount;

            // Compute sqrt-weights
            var sqrtW = new double[n];
            for (int i = 0; i < n; i++)
                sqrtW[i] = Math.Sqrt(Math.Max(weights[i], 1e-10));

            // Scale X
            var Xw = Matrix<double>.Build.Dense(n, p);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < p; j++)
                    Xw[i, j] = sqrtW[i] * X[i, j];

            // Scale y
            var yw = Vector<double>.Build.Dense(n);
            for (int i = 0; i < n; i++)
                yw[i] = sqrtW[i] * y[i];

            // Scale Z blocks
            var ZwBlocks = new List<Matrix<double>>();
            foreach (var Z in ZBlocks)
            {
                var Zw = Matrix<double>.Build.Dense(n, Z.ColumnCount);
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < Z.ColumnCount; j++)
                        Zw[i, j] = sqrtW[i] * Z[i, j];
                ZwBlocks.Add(Zw);
            }

            // Fit with sqrt-weighted data
            var result = FitREML(Xw, ZwBlocks, yw, maxIter, tol);

            // Unscale fitted values and residuals for output
            // Guard against division by zero at zero-weight observations
            if (result.Fitted != null)
            {
                var fittedUnw = Vector<double>.Build.Dense(n);
                for (int i = 0; i < n; i++)
                    fittedUnw[i] = sqrtW[i] > 1e-10 ? result.Fitted[i] / sqrtW[i] : 0;
                result.Fitted = fittedUnw;
                // Residuals are recomputed on the original, unweighted y, so they match the
                // unscaled fitted values.
                result.Residuals = y - fittedUnw;
            }

            return result;
        }

        /// <summary>
        /// GLMM by Penalized Iteratively Reweighted Least Squares (PIRLS).
        ///
        /// PIRLS iterates:
        ///   1. Compute working weights W and pseudo-response z from current η
        ///   2. Fit weighted LMM to (W, z, X, Z) → update β̂, σ̂²_u, σ̂²_e
        ///   3. Update η = Xβ̂
        ///   4. Repeat until the deviance converges
        ///
        /// This is the pseudo-likelihood approach (PQL). Inference is approximate
        /// and biased for binary outcomes with small clusters, but is computationally
        /// efficient.
        /// </summary>
        /// <param name="X">Fixed-effects design matrix (n x p).</param>
        /// <param name="ZBlocks">Random-effects design matrices.</param>
        /// <param name="y">Response vector (observed rates/counts).</param>
        /// <param name="linkFunction">Link used for GLMM.</param>
        /// <param name="maxIter">Maximum PIRLS iterations.</param>
        /// <param name="remlMaxIter">Maximum iterations for inner LMM REML fit.</param>
        /// <param name="remlTol">Convergence tolerance for inner REML fit.</param>
        /// <returns>LMM fit result with final fitted means.</returns>
        public static LmmSolverResult FitGLMM(
            Matrix<double> X,
            List<Matrix<double>> ZBlocks,
            Vector<double> y,
            string linkFunction,
            int maxIter = 20,
            int remlMaxIter = 100,
            double remlTol = 1e-6)
        {
            int n = y.Count;

            // Initialize linear predictor η and fitted means μ
            var eta = new double[n];
            var mu = new double[n];
            var weights = new double[n];
            var pseudoZ = new double[n];

            // Compute initial values
            for (int i = 0; i < n; i++)
            {
                switch (linkFunction)
                {
                    case "Logit":
                        // The starting mean is clipped to [0.01, 0.99] so the logit stays finite
                        // for 0 or 1 responses, e.g. y = 1 gives η = ln(99) ≈ 4.6.
                        mu[i] = Math.Max(0.01, Math.Min(0.99, y[i]));
                        eta[i] = Math.Log(mu[i] / (1 - mu[i]));
                        break;
                    case "Log":
                        // Floored at 0.1 so that zero counts give η = ln 0.1 instead of -∞.
                        mu[i] = Math.Max(0.1, y[i]);
                        eta[i] = Math.Log(mu[i]);
                        break;
                    default:
                        mu[i] = y[i];
                        eta[i] = y[i];
                        break;
                }
            }

            LmmSolverResult lastResult = null;
            double prevDevianceResid = double.PositiveInfinity;

            for (int pirlsIter = 0; pirlsIter < maxIter; pirlsIter++)
            {
                // Step 1: Compute working weights W and pseudo-response z
                for (int i = 0; i < n; i++)
                {
                    switch (linkFunction)
                    {
                        case "Logit":
                            // Inverse logit: mu = 1/(1+exp(-eta))
                            double invLogit = 1.0 / (1.0 + Math.Exp(-eta[i]));
                            mu[i] = invLogit;
                            weights[i] = invLogit * (1.0 - invLogit); // d(mu)/d(eta) = mu*(1-mu)
                            // Working response z = η + (y - μ)/(dμ/dη). The derivative is floored
                            // so that saturated fits with μ near 0 or 1 do not divide by zero.
                            pseudoZ[i] = eta[i] + (y[i] - mu[i]) / Math.Max(weights[i], 1e-10);
                            break;
                        case "Log":
                            // Exp: mu = exp(eta)
                            mu[i] = Math.Exp(Math.Min(eta[i], 20.0));
                            weights[i] = mu[i]; // d(mu)/d(eta) = mu
                            pseudoZ[i] = eta[i] + (y[i] - mu[i]) / Math.Max(mu[i], 1e-10);
                            break;
                        default: // Identity
                            weights[i] = 1.0;
                            pseudoZ[i] = y[i];
                            break;
                    }
                    weights[i] = Math.Max(weights[i], 1e-10);
                }

                // Step 2: Fit weighted LMM
                var pseudoY = Vector<double>.Build.DenseOfArray(pseudoZ);
                var fit = FitWeightedREML(X, ZBlocks, pseudoY, weights, remlMaxIter, remlTol);
                lastResult = fit;

                // Step 3: Update linear predictor η
                if (fit.Fitted != null)
                {
                    for (int i = 0; i < n; i++)
                    {
                        // η takes only the fixed-effect fit Xβ. The BLUPs are not added back, so
                        // random effects do not feed into the next working response.
                        eta[i] = fit.Fitted[i];
                    }
                }

                // Step 4: Compute deviance residuals and check convergence
                double devianceResid = 0;
                for (int i = 0; i < n; i++)
                {
                    double yi = y[i];
                    double mui;
                    switch (linkFunction)
                    {
                        case "Logit":
                            double invLogit = 1.0 / (1.0 + Math.Exp(-eta[i]));
                            mui = invLogit;
                            mui = Math.Max(1e-10, Math.Min(1 - 1e-10, mui));
                            devianceResid += -2 * (yi * Math.Log(mui) + (1 - yi) * Math.Log(1 - mui));
                            break;
                        case "Log":
                            mui = Math.Exp(Math.Min(eta[i], 20.0));
                            mui = Math.Max(mui, 1e-10);
                            // This is the Poisson unit deviance, and for y = 0 it reduces to 2μ.
                            // For the identity link the deviance stays 0, so the loop stops on its
                            // second pass.
                            devianceResid += 2 * (yi > 0 ? yi * Math.Log(yi / mui) - (yi - mui) : mui);
                            break;
                        default:
                            break;
                    }
                }

                // The inner REML tolerance also serves as the deviance tolerance here.
                if (pirlsIter > 0 && Math.Abs(devianceResid - prevDevianceResid) < remlTol)
                    break;
                prevDevianceResid = devianceResid;
            }

            // This is null only when maxIter ≤ 0.
            return lastResult;
        }

        /// <summary>
        /// Computes the pooled lag-1 residual autocorrelation within groups.
        /// If temporal autocorrelation is high, AR1 covariance is recommended.
        /// </summary>
        public static double ComputeResidualAutocorrelation(double[] residuals, string[] groupIds)
        {
            var byGroup = new Dictionary<string, List<double>>();
            // groupIds must be at least as long as residuals. Residuals keep their input order
            // within each group, so the lag is taken over that order.
            for (int i = 0; i < residuals.Length; i++)
            {
                string g = groupIds[i];
                if (!byGroup.ContainsKey(g)) byGroup[g] = new List<double>();
                byGroup[g].Add(residuals[i]);
            }

            double sum = 0;
            double sumSq = 0;
            foreach (var kvp in byGroup)
            {
                var sequence = kvp.Value;
                if (sequence.Count >= 2)
                {
                    // Each group is centred on its own mean, and the cross-products and squared
                    // deviations are pooled over groups before a single division.
                    double mean = sequence.Average();
                    for (int i = 1; i < sequence.Count; i++)
                    {
                        sum += (sequence[i] - mean) * (sequence[i - 1] - mean);
                    }
                    for (int i = 0; i < sequence.Count; i++)
                    {
                        sumSq += (sequence[i] - mean) * (sequence[i] - mean);
                    }
                }
            }
            // Written as a negated comparison so that a NaN sum of squares also returns 0. Groups
            // with fewer than two residuals contribute nothing.
            if (!(sumSq > 1e-10)) return 0;
            return sum / sumSq;
        }

        /// <summary>
        /// Log-determinant using Cholesky decomposition.
        /// Uses LU fallback for non-positive-definite matrices.
        /// </summary>
        static double LogDeterminant(Matrix<double> M)
        {
            try
            {
                var cholesky = M.Cholesky();
                double ld = 0;
                var L = cholesky.Factor;
                for (int d = 0; d < L.RowCount; d++)
                    ld += 2 * Math.Log(Math.Abs(L[d, d]));
                return ld;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Cholesky log-determinant failed, falling back to LU decomposition");
                // Fallback for non-positive-definite matrices
                var lu = M.LU();
                double ld = 0;
                var U = lu.U;
                for (int d = 0; d < U.RowCount; d++)
                {
                    double diag = Math.Abs(U[d, d]);
                    // The LU path returns ln|det M| and ignores the sign. Exact zero pivots are
                    // floored at 1e-300, which contributes about -690.8 instead of -∞.
                    ld += Math.Log(Math.Max(diag, 1e-300));
                }
                return ld;
            }
        }
    }
}
