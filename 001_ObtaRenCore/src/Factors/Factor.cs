using System.Globalization;

namespace ObtaRen.Core.Factors;

/// <summary>
/// One experiment factor: maps between its natural-unit value and the design engine's uniform coded
/// axis. Continuous and discrete-numeric factors use the standard [-1, +1] code; a mixture component
/// uses a code within [0, 1].
/// </summary>
public abstract class Factor
{
    protected Factor(string name, FactorType type)
    {
        // A blank name would produce an empty column header in the CSV exports.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Factor name must be non-empty.", nameof(name));
        Name = name;
        Type = type;
    }

    public string Name { get; }

    public FactorType Type { get; }

    /// <summary>The lowest allowed coded value (-1 for the standard code).</summary>
    public virtual double CodedMin => -1.0;

    /// <summary>The highest allowed coded value (+1 for the standard code).</summary>
    public virtual double CodedMax => 1.0;

    /// <summary>Maps a natural-unit value to its coded position.</summary>
    public abstract double ToCoded(object natural);

    /// <summary>Maps a coded position back to a natural-unit value (see <see cref="ToCoded"/>).</summary>
    public abstract object ToNatural(double coded);

    /// <summary>
    /// The coded values this factor admits as D-optimal candidates. <c>gridDensity</c> sets the
    /// resolution for factors that span a continuous range.
    /// </summary>
    public abstract IReadOnlyList<double> CandidateCodedLevels(int gridDensity);

    /// <summary>
    /// True when every candidate/design point on this factor's axis is one of a fixed, finite level set
    /// (a <c>DiscreteNumericFactor</c>), rather than spanning a continuous range.
    /// </summary>
    public virtual bool IsDiscreteAxis => false;

    /// <summary>
    /// Snaps a coded value onto this factor's nearest allowed axis point. The default is just a clamp
    /// onto the valid code range; a discrete numeric factor overrides this to snap onto the nearest
    /// listed level.
    /// </summary>
    public virtual double SnapCoded(double coded) => Math.Clamp(coded, CodedMin, CodedMax);

    /// <summary>
    /// The coded values the 1-D slice plots sweep along this factor's axis. <c>continuousPoints</c> is
    /// the number of evenly spaced points (at least two) from <see cref="CodedMin"/> to <see cref="CodedMax"/>.
    /// </summary>
    public virtual IReadOnlyList<double> PlotSweep(int continuousPoints)
    {
        // At least two points are needed so that count - 1 never divides by zero. Example: 5 on
        // the standard code gives -1, -0.5, 0, 0.5, 1.
        int count = Math.Max(2, continuousPoints);
        var ticks = new double[count];
        for (int i = 0; i < count; i++)
            ticks[i] = CodedMin + (CodedMax - CodedMin) * i / (count - 1);
        return ticks;
    }

    /// <summary>
    /// Axis tick positions for the grid-based plots: <c>continuousTicks + 1</c> evenly spaced points
    /// (at least two) from <see cref="CodedMin"/> to <see cref="CodedMax"/>. Each entry's
    /// <c>CodedValue</c> is where the gridline and tick mark are placed, and <c>Label</c> is the text
    /// printed there.
    /// </summary>
    public virtual IReadOnlyList<(double CodedValue, string Label)> AxisTicks(int continuousTicks)
    {
        // Zero or negative tick counts are raised to one, which gives the two end ticks.
        int count = Math.Max(1, continuousTicks);
        var ticks = new (double CodedValue, string Label)[count + 1];
        for (int i = 0; i <= count; i++)
        {
            // Labels round to one decimal, so with a mixture range of [0.05, 0.25] and four
            // intervals, 0.05 and 0.15 may show with coarse labels such as 0.1 or 0.2.
            double coded = CodedMin + (CodedMax - CodedMin) * i / count;
            ticks[i] = (coded, coded.ToString("0.#", CultureInfo.InvariantCulture));
        }
        return ticks;
    }
}
