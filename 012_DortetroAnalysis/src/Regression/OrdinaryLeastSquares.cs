using System.Linq;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Fits y = Intercept + Σ Weights[j]·x[j] by least squares; every row of inputs must have at
    /// least as many entries as the first.
    /// </summary>
    public class OrdinaryLeastSquares
    {
        /// <summary>
        /// Gets or sets a value indicating whether the model should include an intercept term.
        /// Defaults to true.
        /// </summary>
        public bool UseIntercept { get; set; } = true;

        /// <summary>
        /// Estimates the parameters of a linear regression using ordinary least squares.
        /// </summary>
        /// <param name="inputs">The input observations.</param>
        /// <param name="outputs">The corresponding output observations.</param>
        /// <returns>A linear model whose parameters were estimated using ordinary least squares.</returns>
        public MultipleLinearRegression Learn(double[][] inputs, double[] outputs)
        {
            // An empty inputs array throws here, because inputs[0] is read before any check.
            int n = inputs.Length;
            // The feature count comes from the first row only; a longer row has its extra values
            // ignored, while a shorter row throws inside the fill loop.
            int p = inputs[0].Length;

            // Total parameters to estimate (weights + optional intercept)
            int k = UseIntercept ? p + 1 : p;

            // Create the design matrix X
            var X = Matrix<double>.Build.Dense(n, k);
            for (int i = 0; i < n; i++)
            {
                // Features move one column right when the intercept occupies column 0; for
                // example, p = 2 gives columns [1, x0, x1].
                int offset = 0;

                // Add constant column if intercept is used
                if (UseIntercept)
                {
                    X[i, 0] = 1.0;
                    offset = 1;
                }

                // Fill the features into X
                for (int j = 0; j < p; j++)
                {
                    X[i, offset + j] = inputs[i][j];
                }
            }

            // Create the output vector y
            var y = Vector<double>.Build.DenseOfArray(outputs);

            // Compute the OLS solution: w = (X^T * X)^-1 * X^T * y
            Vector<double> w;
            // A thin QR solve never forms X^T·X, which would square the condition number of X.
            try
            {
                // Attempt to use QR decomposition (more stable than Pseudo-Inverse)
                var qr = X.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
                // QR expects n ≥ k; fewer rows than parameters or a rank-deficient X either throws
                // or yields unreliable weights.
                w = qr.Solve(y);
            }
            catch
            {
                // Fallback to pseudo-inverse if matrix is singular or near-singular
                w = X.PseudoInverse() * y;
            }

            // NumberOfInputs is p, not k, since the intercept is not an input.
            var regression = new MultipleLinearRegression
            {
                NumberOfInputs = p
            };

            if (UseIntercept)
            {
                // w[0] is the coefficient of the constant column, so the remaining p entries map
                // one-to-one onto the input features.
                regression.Intercept = w[0];
                regression.Weights = w.SubVector(1, p).ToArray();
            }
            else
            {
                regression.Intercept = 0.0;
                regression.Weights = w.ToArray();
            }

            return regression;
        }
    }
}
