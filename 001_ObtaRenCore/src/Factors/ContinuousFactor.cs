using System.Globalization;

namespace ObtaRen.Core.Factors;

/// <summary>
/// A continuous factor with low/high bounds; coded value is centered and scaled so that low = −1, high = +1.
/// </summary>
public sealed class ContinuousFactor : Factor
{
    public ContinuousFactor(string name, double min, double max) : base(name, FactorType.Continuous)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max))
            throw new ArgumentException("Factor bounds must be finite.");
        // Requiring max > min keeps Half positive, so ToCoded never divides by zero.
        if (max <= min)
            throw new ArgumentException($"Factor '{name}': Max ({max}) must be greater than Min ({min}).");
        Min = min;
        Max = max;
    }

    /// <summary>Lower bound in natural units (coded = −1).</summary>
    public double Min { get; }

    /// <summary>Upper bound in natural units (coded = +1).</summary>
    public double Max { get; }

    /// <summary>
    /// For example, Min 10 and Max 30 give Half 10 and Mid 20, so a natural 25 codes to 0.5.
    /// </summary>
    private double Half => (Max - Min) / 2;   // half the range = 1 coded unit
    private double Mid => (Max + Min) / 2;    // the range centre

    /// <summary>Affine map: coded = (natural − Mid) / Half, so low = −1, centre = 0, high = +1.</summary>
    /// <param name="natural">The value numerically convertible to double (no clamping).</param>
    public override double ToCoded(object natural) => (Convert.ToDouble(natural, CultureInfo.InvariantCulture) - Mid) / Half;

    /// <summary>Inverse affine map: natural = Mid + coded · Half.</summary>
    public override object ToNatural(double coded) => Mid + coded * Half;

    /// <summary>
    /// n equally spaced values from −1 to +1 (endpoints included). Density below 2 is clamped to 2,
    /// so requesting a single-point grid still yields the two bounds.
    /// </summary>
    /// <returns>n coded levels, ascending, with −1 and +1 as the first and last entries.</returns>
    public override IReadOnlyList<double> CandidateCodedLevels(int gridDensity)
    {
        int n = Math.Max(2, gridDensity);
        var levels = new double[n];
        // For example, n = 4 gives −1, −1/3, 1/3, 1; the denominator n − 1 is never zero because n
        // is at least 2.
        for (int i = 0; i < n; i++) levels[i] = -1 + 2.0 * i / (n - 1);
        return levels;
    }
}
