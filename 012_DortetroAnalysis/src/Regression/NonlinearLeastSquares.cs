using System;
using MathNet.Numerics.LinearAlgebra;
using Dortetro.Analysis.Logging;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Levenberg–Marquardt fit of Function to the data by minimising the sum of squared residuals;
    /// StartValues must hold at least NumberOfParameters entries.
    /// </summary>
    public class NonlinearLeastSquares
    {
        /// <summary>
        /// Gets or sets the number of parameters to be found
        /// </summary>
        public int NumberOfParameters { get; set; }

        /// <summary>
        /// Gets or sets the initial starting values of the parameters
        /// </summary>
        public double[] StartValues { get; set; }

        /// <summary>
        /// Gets or sets the function to be fitted (e.g., (p, x) => p[0] * Math.Exp(p[1] * x[0]))
        /// </summary>
        public Func<double[], double[], double> Function { get; set; }

        /// <summary>
        /// Gets or sets the gradient of the function. If null, a numerical gradient is used.
        /// </summary>
        public Action<double[], double[], double[]> Gradient { get; set; }

        /// <summary>
        /// Gets the maximum number of iterations to run.
        /// </summary>
        public int MaxIterations { get; set; } = 1000;

        /// <summary>
        /// Gets the convergence tolerance.
        /// </summary>
        public double Tolerance { get; set; } = 1e-12;

        /// <summary>
        /// Gets a value indicating whether the algorithm has converged.
        /// </summary>
        public bool HasConverged { get; private set; }

        /// <summary>
        /// The logger is shared by all instances and only reports solver failures at debug level.
        /// </summary>
        private static readonly ILogger<NonlinearLeastSquares> _logger = LogHost.For<NonlinearLeastSquares>();

        /// <summary>
        /// The result always holds the best parameters accepted so far, even when HasConverged is
        /// false.
        /// </summary>
        public NonlinearRegression Learn(double[][] inputs, double[] outputs)
        {
            int n = inputs.Length;
            int p = NumberOfParameters;

            // Parameters vector
            double[] parameters = (double[])StartValues.Clone();
            // Lambda shrinks by downhill after an accepted step and grows by nu after a rejected
            // one, so 0.001 starts close to Gauss–Newton.
            double lambda = 0.001; // Initial damping
            double nu = 10.0;
            double downhill = 10.0;

            // HasConverged is reset on every call so that a previous fit's result never carries
            // over.
            HasConverged = false;

            // Initial cost (SSE)
            double currentCost = ComputeCost(parameters, inputs, outputs);

            // Jacobian matrix J and residuals vector F
            // J is n x p
            double[,] jacobian = new double[n, p];
            // Residuals are observed minus predicted, so g = J^T·r points in the direction that
            // lowers the SSE.
            double[] residuals = new double[n];

            // The buffer is reused: it first receives the analytic gradient per row, and later the
            // proposed parameters.
            double[] tempGrad = new double[p];

            for (int iter = 0; iter < MaxIterations; iter++)
            {
                // 1. Compute residuals and Jacobian
                System.Array.Clear(tempGrad, 0, p);

                for (int i = 0; i < n; i++)
                {
                    double prediction = Function(parameters, inputs[i]);
                    residuals[i] = outputs[i] - prediction;

                    if (Gradient != null)
                    {
                        // Analytical gradient
                        Gradient(parameters, inputs[i], tempGrad);
                        for (int j = 0; j < p; j++)
                        {
                            jacobian[i, j] = tempGrad[j];
                        }
                    }
                    else
                    {
                        // Numerical gradient via forward difference
                        for (int j = 0; j < p; j++)
                        {
                            // Step size depends on parameter magnitude
                            double step = Math.Max(1e-8, Math.Abs(parameters[j]) * 1e-6);

                            // The parameter is perturbed in place and then restored, so Function
                            // must not keep a reference to the array.
                            parameters[j] += step;
                            double predPlusStep = Function(parameters, inputs[i]);
                            parameters[j] -= step; // Restore

                            // A forward difference with a relative step; for example, a parameter
                            // of 5 gets step 5e-6, and a parameter of 0 gets step 1e-8.
                            jacobian[i, j] = (predPlusStep - prediction) / step;
                        }
                    }
                }

                // 2. Compute Approximate Hessian H = J^T * J and gradient vector g = J^T * F
                // H is p x p, g is p x 1
                double[,] hessianApprox = new double[p, p];
                // A new array is already zeroed, so this clear has no effect.
                System.Array.Clear(hessianApprox, 0, p * p);

                double[] gradient = new double[p];
                System.Array.Clear(gradient, 0, p);

                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < p; j++)
                    {
                        gradient[j] += jacobian[i, j] * residuals[i];
                        // Only the upper triangle is accumulated, then mirrored, because J^T·J is
                        // symmetric.
                        for (int k = j; k < p; k++)
                        {
                            double val = jacobian[i, j] * jacobian[i, k];
                            hessianApprox[j, k] += val;
                            if (k != j) hessianApprox[k, j] += val;
                        }
                    }
                }

                // 3. Check for convergence (gradient norm)
                double maxGrad = 0;
                for (int j = 0; j < p; j++)
                {
                    maxGrad = Math.Max(maxGrad, Math.Abs(gradient[j]));
                }

                // The threshold scales with the current cost; for example, an SSE of 99 with
                // Tolerance 1e-12 allows a maximum gradient of 1e-10.
                if (maxGrad < Tolerance * (1 + currentCost))
                {
                    HasConverged = true;
                    break;
                }

                // 4. Damped Levenberg-Marquardt step loop
                // Solve (H + λ * diag(H)) * delta = g

                Matrix<double> H = Matrix<double>.Build.DenseOfArray(hessianApprox);
                for (int j = 0; j < p; j++)
                {
                    // Marquardt scaling of each diagonal term; the 1e-10 keeps the damping above
                    // zero when a column of J is all zeros.
                    H[j, j] += lambda * (H[j, j] + 1e-10); // Damping diagonal
                }

                Vector<double> g = Vector<double>.Build.DenseOfArray(gradient);

                // Solve linear system
                Vector<double> delta;
                try
                {
                    // This solves (J^T·J + λ·diag)·δ = J^T·r directly, so δ is added to the
                    // parameters rather than subtracted.
                    delta = H.Solve(g);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "LM solver matrix singular at iteration {Iter}", iter);
                    // On a solver failure the loop stops with the current parameters and
                    // HasConverged left false.
                    break; // Matrix singular, cannot continue
                }

                // Propose new parameters
                for (int j = 0; j < p; j++)
                {
                    // The proposed parameters go into tempGrad, which the next iteration clears
                    // and reuses for gradients.
                    tempGrad[j] = parameters[j] + delta[j];
                }

                // Compute new cost
                double proposedCost = ComputeCost(tempGrad, inputs, outputs);

                // 5. Evaluate improvement
                if (proposedCost < currentCost)
                {
                    // Accept step
                    Array.Copy(tempGrad, parameters, p);

                    // Only strict decreases are accepted, so an equal cost counts as a rejection
                    // and raises lambda.
                    currentCost = proposedCost;

                    // Reduce damping (move towards pure Gauss-Newton)
                    lambda /= downhill;

                    // Small step check
                    double deltaNorm = delta.L2Norm();
                    double paramNorm = Vector<double>.Build.DenseOfArray(parameters).L2Norm();
                    // The step-size test uses √Tolerance; for Tolerance 1e-12, the step must be
                    // below 1e-6·(1 + |parameters|).
                    if (deltaNorm < Math.Sqrt(Tolerance) * (1 + paramNorm))
                    {
                        HasConverged = true;
                        break;
                    }
                }
                else
                {
                    // Reject step, increase damping (closer to Steepest Descent)
                    lambda *= nu;

                    // If lambda grows too large, we are stuck at a saddle or flat region
                    if (lambda > 1e15)
                    {
                        // Once no downhill step exists even with heavy damping, a looser gradient
                        // test of √Tolerance still counts as convergence.
                        if (maxGrad < Math.Sqrt(Tolerance) * (1 + currentCost))
                        {
                            HasConverged = true;
                            break;
                        }
                        else
                        {
                            break; // Step cannot be found
                        }
                    }
                }
            }

            var regression = new NonlinearRegression(p, Function);
            Array.Copy(parameters, regression.Coefficients, p);

            return regression;
        }

        /// <summary>
        /// Computes the sum of squared residuals over all rows; outputs must have at least
        /// inputs.Length entries.
        /// </summary>
        private double ComputeCost(double[] coeffs, double[][] inputs, double[] outputs)
        {
            double sse = 0;
            for (int i = 0; i < inputs.Length; i++)
            {
                double res = outputs[i] - Function(coeffs, inputs[i]);
                sse += res * res;
            }
            return sse;
        }
    }
}
