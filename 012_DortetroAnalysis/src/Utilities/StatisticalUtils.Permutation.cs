namespace Dortetro.Analysis.Utilities;

/// <summary>
/// Statistiche utilities.
/// </summary>
internal static class PermutationUtils
{
    /// <summary>
    /// Fisher-Yates shuffle for array elements (in-place).
    /// </summary>
    public static void FisherYatesShuffle<T>(T[] array, Random rng)
    {
        for (int i = array.Length - 1; i > 0; i--)
        {
            // j is drawn from [0, i], giving each permutation equal probability for an unbiased
            // rng.
            int j = rng.Next(i + 1);
            (array[i], array[j]) = (array[j], array[i]);
        }
    }

    /// <summary>
    /// Computes permutation p-value from exceedance count.
    /// p = count / B
    /// </summary>
    public static double PermutationPValue(int countExceeded, int nPermutations)
    {
        // No permutations means the p-value is undefined, so NaN is returned.
        if (nPermutations <= 0) return double.NaN;
        return (countExceeded) / (double)nPermutations;
    }

    /// <summary>
    /// One-way ANOVA F statistic computation
    /// Returns F statistic using ordered arrays where groups are defined by sizes.
    /// </summary>
    public static double ComputeOneWayF(double[] data, int[] groupSizes)
    {
        // data must hold the groups contiguously in groupSizes order; groupSizes must sum to N.
        int N = data.Length;
        int k = groupSizes.Length;
        double grandMean = 0;
        for (int i = 0; i < N; i++)
            grandMean += data[i];
        grandMean /= N;

        double ssBetween = 0;
        double ssWithin = 0;
        int offset = 0;
        for (int g = 0; g < k; g++)
        {
            double gm = 0;
            for (int i = 0; i < groupSizes[g]; i++)
                gm += data[offset + i];
            gm /= groupSizes[g];
            ssBetween += groupSizes[g] * (gm - grandMean) * (gm - grandMean);
            for (int i = 0; i < groupSizes[g]; i++)
                ssWithin += (data[offset + i] - gm) * (data[offset + i] - gm);
            offset += groupSizes[g];
        }

        // Zero within-group variation yields 0 instead of a division by zero.
        return ssWithin > 0 ? (ssBetween / (k - 1)) / (ssWithin / (N - k)) : 0;
    }
}
