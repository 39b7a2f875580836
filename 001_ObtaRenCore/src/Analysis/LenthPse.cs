using MathNet.Numerics.Distributions;

namespace ObtaRen.Core.Analysis;

public static class LenthPse
{
    /// <summary>Classical Lenth trimming multiple.</summary>
    public const double TrimMultiple = 2.5;

    /// <summary>Lenth's factor adapting the median to the normal scale.</summary>
    public const double MedianScale = 1.5;

    /// <summary>Relative noise floor below which the scale is declared null.</summary>
    private const double NoiseFloor = 1e-9;

    /// <summary>
    /// Compute Lenth's PSE from effect contrasts with its margins of error.
    /// Contrasts at or above the trimming multiple of the initial scale are
    /// treated as active and left out of the final estimate. When the scale
    /// falls below the noise floor, Estimate = 0 is returned without margins;
    /// without any finite contrast all values are NaN.
    /// </summary>
    public static LenthScale Compute(IReadOnlyList<double> contrasts, double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(contrasts);
        if (!(alpha > 0 && alpha < 1))
        {
            throw new ArgumentOutOfRangeException(nameof(alpha), alpha, "alpha must lie strictly between 0 and 1.");
        }

        // Non-finite contrasts are dropped, and only magnitudes count.
        var values = contrasts.Where(double.IsFinite).Select(Math.Abs).ToArray();
        var m = values.Length;
        if (m == 0)
        {
            return new LenthScale(double.NaN, double.NaN, 0, double.NaN, double.NaN, alpha);
        }

        var s0 = MedianScale * Median(values);
        // Written negated so a NaN scale also takes the null-scale path.
        if (!(s0 > NoiseFloor * values.Max()))
        {
            return new LenthScale(0, PseudoDf(m), m, double.NaN, double.NaN, alpha);
        }

        // Contrasts at or above 2.5 times the initial scale count as active; with s0 = 2, values
        // from 5 up are trimmed.
        var trimmed = values.Where(v => v < TrimMultiple * s0).ToArray();
        // When every contrast is trimmed, the initial scale is kept.
        var pse = trimmed.Length > 0 ? MedianScale * Median(trimmed) : s0;
        if (!(pse > 0))
        {
            pse = s0;
        }

        var df = PseudoDf(m);
        var margin = StudentT.InvCDF(0, 1, df, 1 - alpha / 2) * pse;
        // Simultaneous margin: the overall false-alarm rate
        // over all m effects stays at alpha under the global null.
        var q = (1 + Math.Pow(1 - alpha, 1.0 / m)) / 2;
        var simultaneousMargin = StudentT.InvCDF(0, 1, df, q) * pse;
        return new LenthScale(pse, df, m, margin, simultaneousMargin, alpha);
    }

    /// <summary>
    /// Pseudo degrees of freedom m/3, at least 1.
    /// </summary>
    private static double PseudoDf(int m) => Math.Max(1, m / 3.0);

    private static double Median(double[] values)
    {
        var sorted = (double[])values.Clone();
        Array.Sort(sorted);
        var n = sorted.Length;
        // An even count averages the two middle values, so {1, 3, 4, 8} gives 3.5.
        return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
    }
}
