using System.Globalization;

namespace ObtaRen.Core.Factors;

/// <summary>
/// A factor defined by an explicit list of allowed levels, mapped linearly onto the coded [-1, +1]
/// span — the same linear map a continuous factor uses. With exactly two levels this reproduces a
/// classic 2-level factor. In a D-optimal design every candidate on this factor's axis is a discrete
/// level value, so the "grid" along this axis is just those levels, not a swept range.
/// </summary>
public sealed class DiscreteNumericFactor : Factor
{
    private readonly double[] _levels;

    public DiscreteNumericFactor(string name, IEnumerable<double> levels)
        : base(name, FactorType.DiscreteNumeric)
    {
        ArgumentNullException.ThrowIfNull(levels);
        // Duplicates are dropped and levels sorted so LevelMin and LevelMax are the ends; two
        // distinct levels guarantee a nonzero span in CodeValue.
        _levels = levels.Distinct().OrderBy(v => v).ToArray();
        if (_levels.Length < 2)
            throw new ArgumentException($"Factor '{name}': at least two distinct levels are required.", nameof(levels));
        if (_levels.Any(v => !double.IsFinite(v)))
            throw new ArgumentException($"Factor '{name}': levels must be finite.", nameof(levels));
    }

    public IReadOnlyList<double> Levels => _levels;

    private double LevelMin => _levels[0];
    private double LevelMax => _levels[^1];

    /// <summary>
    /// Linear map of the level range onto [-1, +1]. Example: levels {10, 20, 40} code to -1, -1/3,
    /// +1.
    /// </summary>
    private double CodeValue(double value) =>
        2.0 * (value - LevelMin) / (LevelMax - LevelMin) - 1.0;

    public override double ToCoded(object natural)
    {
        // Accepts any convertible value, so a value between or outside the listed levels still
        // codes linearly without being snapped.
        double value = Convert.ToDouble(natural, CultureInfo.InvariantCulture);
        return CodeValue(value);
    }

    public override object ToNatural(double coded)
    {
        // Snap to the nearest allowed level rather than inventing a value outside the listed set.
        double target = LevelMin + (coded + 1.0) / 2.0 * (LevelMax - LevelMin);
        // Ties keep the lower level, because the scan runs in ascending order and only a strictly
        // smaller distance replaces the current best.
        double best = _levels[0];
        double bestDistance = Math.Abs(target - best);
        foreach (double level in _levels)
        {
            double distance = Math.Abs(target - level);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = level;
            }
        }
        return best;
    }

    // The allowed natural levels are the only values this factor admits; its coded candidates are
    // those same values mapped through the linear code.
    public override IReadOnlyList<double> CandidateCodedLevels(int gridDensity) =>
        _levels.Select(CodeValue).ToArray();

    public override bool IsDiscreteAxis => true;

    public override double SnapCoded(double coded)
    {
        // Clamping first means an out-of-range code snaps to the nearest end level rather than
        // extrapolating.
        double clamped = Math.Clamp(coded, -1d, 1d);
        double best = CodeValue(_levels[0]);
        double bestDistance = Math.Abs(best - clamped);
        foreach (double level in _levels)
        {
            double code = CodeValue(level);
            double distance = Math.Abs(code - clamped);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = code;
            }
        }
        return best;
    }

    /// <summary>
    /// Plots and ticks ignore the requested point count and use exactly one entry per listed level.
    /// </summary>
    public override IReadOnlyList<double> PlotSweep(int continuousPoints) => _levels.Select(CodeValue).ToArray();

    /// <summary>
    /// Labels show at most three decimals, e.g. 0.12345 prints as 0.123.
    /// </summary>
    public override IReadOnlyList<(double CodedValue, string Label)> AxisTicks(int continuousTicks) =>
        _levels.Select(v => (CodeValue(v), v.ToString("0.###", CultureInfo.InvariantCulture))).ToArray();
}
