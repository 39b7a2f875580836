namespace Dortetro.Analysis.ClusterValidation;

/// <summary>Counts the classifications of predicted probabilities against observed 0/1 outcomes at a threshold.</summary>
public static class OperatingPointComputation
{
    /// <summary>
    /// A case is predicted positive when its probability is at least <paramref name="threshold"/>
    /// and observed positive when its outcome is at least 0.5.
    /// </summary>
    public static OperatingPointResult Compute(double[] predicted, double[] observed, double threshold)
    {
        var result = new OperatingPointResult { Threshold = threshold };
        int n = Math.Min(predicted.Length, observed.Length);
        for (int i = 0; i < n; i++)
        {
            bool pred = predicted[i] >= threshold;
            bool actual = observed[i] >= 0.5;
            if (pred && actual) result.TruePositives++;
            else if (pred) result.FalsePositives++;
            else if (actual) result.FalseNegatives++;
            else result.TrueNegatives++;
        }
        return result;
    }
}
