namespace ObtaRen.Core.Analysis;

/// <summary>Computes Taguchi signal-to-noise (SN ratio) values for robust parameter optimisation. Higher SN indicates a more robust process.</summary>
public static class SignalToNoise
{
    /// <summary>Computes SN, dispatching to the formula selected by <paramref name="objective"/>.</summary>
    /// <param name="responses">One or more observed response values at a single experimental condition.</param>
    /// <param name="objective">
    /// Which SN formula to apply: <see cref="SnrObjective.SmallerIsBetter"/>,
    /// <see cref="SnrObjective.LargerIsBetter"/>, or <see cref="SnrObjective.NominalIsBest"/>.
    /// </param>
    public static double Compute(IReadOnlyList<double> responses, SnrObjective objective) => objective switch
    {
        SnrObjective.SmallerIsBetter => SmallerIsBetter(responses),
        SnrObjective.LargerIsBetter => LargerIsBetter(responses),
        SnrObjective.NominalIsBest => NominalIsBest(responses),
        _ => throw new ArgumentOutOfRangeException(nameof(objective)),
    };

    /// <summary>Computes the smaller-the-better SN ratio: −10·log₁₀(mean(y²)). <paramref name="responses"/> must contain at least one non-zero value.</summary>
    public static double SmallerIsBetter(IReadOnlyList<double> responses)
    {
        RequireResponses(responses, minimum: 1);

        double meanSquare = 0.0;
        foreach (double response in responses)
            meanSquare += response * response;

        meanSquare /= responses.Count;
        // Only all-zero responses reach this point; any single non-zero value makes the mean
        // square positive.
        if (meanSquare <= 0)
            throw new ArgumentException("Smaller-the-better SN is undefined when all responses are exactly zero.", nameof(responses));

        // Example: responses 1 and 3 give mean(y²) = 5 and an SN of about −6.99 dB.
        return -10.0 * Math.Log10(meanSquare);
    }

    /// <summary>Computes the larger-the-better SN ratio: −10·log₁₀(mean(1/y²)). <paramref name="responses"/> must contain no zero values (though negatives are allowed).</summary>
    public static double LargerIsBetter(IReadOnlyList<double> responses)
    {
        RequireResponses(responses, minimum: 1);

        double meanReciprocalSquare = 0.0;
        foreach (double response in responses)
        {
            // The reciprocal would be infinite; because responses are squared, negative values are
            // accepted.
            if (response == 0)
                throw new ArgumentException("Larger-the-better SN is undefined for zero responses.", nameof(responses));
            meanReciprocalSquare += 1.0 / (response * response);
        }

        meanReciprocalSquare /= responses.Count;
        // Example: responses 2 and 2 give mean(1/y²) = 0.25 and an SN of about 6.02 dB.
        return -10.0 * Math.Log10(meanReciprocalSquare);
    }

    /// <summary>Computes the nominal-the-best SN ratio: 10·log₁₀(ȳ² / s²), where ȳ is the sample mean and s² is the sample variance (N−1 denominator). <paramref name="responses"/> must contain at least two values and a non-zero, non-constant distribution.</summary>
    public static double NominalIsBest(IReadOnlyList<double> responses)
    {
        RequireResponses(responses, minimum: 2);

        int n = responses.Count;
        double mean = 0.0;
        foreach (double response in responses)
            mean += response;
        mean /= n;

        double variance = 0.0;
        foreach (double response in responses)
            variance += (response - mean) * (response - mean);
        // Divides by the sample variance denominator n − 1, so at least two responses are needed.
        variance /= n - 1;

        if (variance <= 0)
            throw new ArgumentException("Nominal-the-best SN is undefined when all responses are identical (s² = 0).", nameof(responses));

        if (mean == 0)
            throw new ArgumentException("Nominal-the-best SN is undefined when the mean response is zero.", nameof(responses));

        // Example: responses 9 and 11 give mean 10 and s² = 2, so 10·log₁₀(50) ≈ 16.99 dB.
        return 10.0 * Math.Log10(mean * mean / variance);
    }

    private static void RequireResponses(IReadOnlyList<double> responses, int minimum)
    {
        ArgumentNullException.ThrowIfNull(responses);
        if (responses.Count < minimum)
            throw new ArgumentException($"At least {minimum} response value(s) are required.", nameof(responses));
    }
}
