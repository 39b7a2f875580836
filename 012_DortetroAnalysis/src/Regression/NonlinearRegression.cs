using System;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Holds the fitted coefficients together with the model function they belong to; predictions
    /// always use the current Coefficients.
    /// </summary>
    public class NonlinearRegression
    {
        private Func<double[], double[], double> _function;

        /// <summary>
        /// The coefficients of the fitted model
        /// </summary>
        public double[] Coefficients { get; set; }

        /// <summary>
        /// The coefficients start at zero; the caller or NonlinearLeastSquares.Learn is expected to
        /// overwrite them.
        /// </summary>
        public NonlinearRegression(int numberOfParameters, Func<double[], double[], double> function)
        {
            Coefficients = new double[numberOfParameters];
            _function = function;
        }

        /// <summary>
        /// Evaluates the model function for a given input vector.
        /// </summary>
        /// <param name="input">The independent variable inputs.</param>
        /// <returns>The predicted value.</returns>
        public double Transform(double[] input)
        {
            // The argument order is (coefficients, input), matching the delegate that was fitted.
            return _function(Coefficients, input);
        }

        /// <summary>
        /// Evaluates the model function for multiple input vectors.
        /// </summary>
        /// <param name="inputs">Array of independent variable inputs.</param>
        /// <returns>Array of predicted values.</returns>
        public double[] Transform(double[][] inputs)
        {
            var result = new double[inputs.Length];
            for (int i = 0; i < inputs.Length; i++)
            {
                result[i] = _function(Coefficients, inputs[i]);
            }
            return result;
        }
    }
}
