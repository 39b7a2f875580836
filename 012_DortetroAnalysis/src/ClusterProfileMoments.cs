namespace Dortetro.Analysis;

/// <summary>
/// Moment-based shape statistics on per-cluster mean scores.
/// </summary>
public static class ClusterProfileMoments
{
    /// <summary>
    /// Unbiased sample skewness: SS = [n/((n−1)(n−2))] · sum[((y − ybar)/s)^3].
    /// Requires n ≥ 3. Returns 0 if sample variance is zero.
    /// </summary>
    public static double SampleSkewness(IReadOnlyList<double> values)
    {
        // A null list counts as empty; fewer than three values return 0 because the n−2 term in
        // the correction would be zero or negative.
        int n = values?.Count ?? 0;
        if (n < 3)
            return 0;

        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            sum += values![i];
        }
        double mean = sum / n;

        double sumSq = 0;
        double sumCube = 0;
        for (int i = 0; i < n; i++)
        {
            double d = values![i] - mean;
            sumSq += d * d;
            sumCube += d * d * d;
        }

        double sampleVar = sumSq / (n - 1);
        double sampleSd = Math.Sqrt(sampleVar);
        // A constant sample returns 0 rather than dividing by a near-zero cube.
        if (sampleSd <= 1e-15)
            return 0;

        double adjustedCubeSum = sumCube / (sampleSd * sampleSd * sampleSd);
        // Example with values {1,2,6}: mean 3, sumCube = −8−1+27 = 18, s² = 7, so the result is
        // 3/(2·1)·18/7^1.5 ≈ 1.46.
        return n / ((double)(n - 1) * (n - 2)) * adjustedCubeSum;
    }
}
