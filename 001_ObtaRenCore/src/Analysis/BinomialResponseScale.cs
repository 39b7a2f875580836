namespace ObtaRen.Core.Analysis;

using System;
using System.Collections.Generic;

/// <summary>
/// The one rule for reading a binomial response: a worksheet value is either a
/// proportion, or a count of successes, and the conversion between the two
/// lives in exactly one place -- this class.
/// </summary>
public static class BinomialResponseScale
{
    /// <summary>
    /// Normalises a response column to counts of successes.
    /// </summary>
    /// <param name="values">The raw entries.</param>
    /// <param name="trials">The number of trials per observation.</param>
    /// <param name="readAsProportion">
    /// Set to <see langword="true"/> when the column was judged to be a
    /// <em>proportion</em> and was scaled by <paramref name="trials"/>; left
    /// <see langword="false"/> when it was judged to already be a count.
    /// </param>
    /// <returns>The corrected response, or a copy of <paramref name="values"/>
    /// when no correction applies.</returns>
    /// <remarks>
    /// A column is a proportion only if <c>trials &gt; 1</c>, every finite
    /// entry lies in [0, 1], and at least one entry is strictly between 0 and 1
    /// -- an all-zero or all-one column is ambiguous between readings that
    /// agree on every row, so the conservative call is a count.
    /// </remarks>
    public static double[] ToSuccesses(
        IReadOnlyList<double> values, double trials, out bool readAsProportion)
    {
        ArgumentNullException.ThrowIfNull(values);

        // With one trial a proportion and a count coincide for 0 and 1, so no scaling is attempted
        // at or below one trial.
        readAsProportion = trials > 1.0 && LooksLikeProportions(values);
        var corrected = new double[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            // Non-finite entries pass through unchanged. Rounding away from zero turns 0.35 with
            // 10 trials into 4, not the banker's 4 either way, but 0.25 with 10 trials becomes 3
            // rather than 2.
            corrected[i] = readAsProportion && double.IsFinite(values[i])
                ? Math.Round(values[i] * trials, MidpointRounding.AwayFromZero)
                : values[i];
        }

        return corrected;
    }

    /// <summary>
    /// NaN and infinities are ignored, so a column that is all non-finite has no interior value and
    /// is read as counts.
    /// </summary>
    private static bool LooksLikeProportions(IReadOnlyList<double> values)
    {
        bool hasInteriorValue = false;
        foreach (double v in values)
        {
            if (!double.IsFinite(v))
            {
                continue;
            }

            if (v < 0.0 || v > 1.0)
            {
                // One value outside [0, 1] settles the column as counts, whatever the other rows
                // hold.
                return false;
            }

            // Values within 1e-9 of 0 or 1 count as whole, so 0.9999999999 does not by itself make
            // the column a proportion.
            if (Math.Abs(v - Math.Round(v)) > 1e-9)
            {
                hasInteriorValue = true;
            }
        }

        return hasInteriorValue;
    }
}
