/*
 * Holds a fitted model's intercept, weights and predictions, plus the method name and lambda used.
 */
namespace Dortetro.Analysis.Regression
{
    public class RegressionFitResult
    {
        public double Intercept { get; set; }
        public double[] Weights { get; set; }
        public double[] Predicted { get; set; }
        public string MethodUsed { get; set; }
        public double LambdaUsed { get; set; }
    }
}
