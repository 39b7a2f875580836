using System.Globalization;

namespace ObtaRen.Core.Factors;

/// <summary>
/// A mixture component factor. Its coded value is a *share* of the mixture total, bounded by
/// [<see cref="Lower"/>, <see cref="Upper"/>] within [0, 1]; the absolute <see cref="Total"/> for the
/// group converts shares into natural amounts (Lower × Total..Upper × Total).
/// </summary>
public sealed class MixtureComponent : Factor
{
    public MixtureComponent(string name, double lower = 0.0, double upper = 1.0, double total = 1.0)
        : base(name, FactorType.Mixture)
    {
        if (!double.IsFinite(lower) || !double.IsFinite(upper))
            throw new ArgumentException("Component bounds must be finite.");
        // The requirement that upper is strictly above lower keeps the candidate grid and plot
        // sweep from collapsing to a single repeated value.
        if (lower < 0.0 || upper > 1.0 || upper <= lower)
            throw new ArgumentException($"Component '{name}': bounds must satisfy 0 ≤ lower < upper ≤ 1.");
        // Total divides in ToCoded, so a positive total is required for share conversion.
        if (!double.IsFinite(total) || total <= 0.0)
            throw new ArgumentException($"Component '{name}': the mixture total must be positive and finite.");
        Lower = lower;
        Upper = upper;
        Total = total;
    }

    /// <summary>This component's minimum share of the mixture total (0..1).</summary>
    public double Lower { get; }

    /// <summary>This component's maximum share of the mixture total (0..1).</summary>
    public double Upper { get; }

    /// <summary>Absolute total for the group this component belongs to — used to convert shares
    /// into absolute natural values.</summary>
    public double Total { get; }

    /// <summary>This component's minimum natural value (absolute units) = <see cref="Lower"/> × <see cref="Total"/>.</summary>
    public double LowerNatural => Lower * Total;

    /// <summary>This component's maximum natural value (absolute units) = <see cref="Upper"/> × <see cref="Total"/>.</summary>
    public double UpperNatural => Upper * Total;

    /// <summary>The natural value is the component's absolute amount; the coded value is its share of the total.</summary>
    public override double ToCoded(object natural) => Convert.ToDouble(natural, CultureInfo.InvariantCulture) / Total;

    /// <summary>
    /// Maps a coded share back to its absolute natural amount. No snapping or clamping is applied here.
    /// </summary>
    public override object ToNatural(double coded) => coded * Total;

    /// <summary>
    /// Bounds come from the share limits, so the base-class PlotSweep, AxisTicks and SnapCoded work
    /// in share units without further overrides.
    /// </summary>
    public override double CodedMin => Lower;

    public override double CodedMax => Upper;

    /// <summary>
    /// A uniform [<see cref="Lower"/>, <see cref="Upper"/>] grid of <paramref name="gridDensity"/> points
    /// (at least two).
    /// </summary>
    public override IReadOnlyList<double> CandidateCodedLevels(int gridDensity)
    {
        // Example: Lower 0.2, Upper 0.6 and density 5 give 0.2, 0.3, 0.4, 0.5, 0.6. Candidates on
        // each component are not made to sum to 1 here.
        int count = Math.Max(2, gridDensity);
        var ticks = new double[count];
        for (int i = 0; i < count; i++)
            ticks[i] = Lower + (Upper - Lower) * i / (count - 1);
        return ticks;
    }
}
