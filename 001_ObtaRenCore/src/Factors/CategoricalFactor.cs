using System.Globalization;

namespace ObtaRen.Core.Factors;

/// <summary>
/// A categorical factor with a fixed list of level labels.
///
/// <para>Its <i>natural</i> value is the level's label (a string). Its <i>coded</i> value is the
/// zero-based level index — categorical factors are not linearly centered, so e.g. a 3-level factor is
/// coded 0/1/2.</para>
/// </summary>
public sealed class CategoricalFactor : Factor
{
    private readonly string[] _levels;

    /// <param name="name">Unique factor name.</param>
    /// <param name="levels">Level labels, in order (at least two, all distinct).</param>
    /// <param name="coding">Coding of the levels in the model (default: <see cref="CategoricalCoding.Effect"/>).</param>
    /// <exception cref="ArgumentException">Fewer than two levels, empty labels or duplicates.</exception>
    public CategoricalFactor(string name, IEnumerable<string> levels, CategoricalCoding coding = CategoricalCoding.Effect)
        : base(name, FactorType.Categorical)
    {
        ArgumentNullException.ThrowIfNull(levels);
        _levels = levels.ToArray();
        if (_levels.Length < 2)
            throw new ArgumentException($"Factor '{name}': at least two levels are required.", nameof(levels));
        // Whitespace-only labels are rejected as well as empty ones.
        int blank = Array.FindIndex(_levels, string.IsNullOrWhiteSpace);
        if (blank >= 0)
            throw new ArgumentException($"Factor '{name}': level labels must be non-empty.", nameof(levels));
        // Uniqueness uses ordinal comparison, so "a" and "A" are distinct levels.
        if (_levels.Distinct(StringComparer.Ordinal).Count() != _levels.Length)
            throw new ArgumentException($"Factor '{name}': level labels must be unique.", nameof(levels));
        Coding = coding;
    }

    /// <summary>The level labels, in coded order 0..n-1.</summary>
    public IReadOnlyList<string> Levels => _levels;

    /// <summary>How the levels are coded in the model.</summary>
    public CategoricalCoding Coding { get; }

    /// <summary>Coded value = zero-based index of <paramref name="natural"/> among <see cref="Levels"/>.</summary>
    public override double ToCoded(object natural)
    {
        if (natural is string label)
        {
            // IndexOf is an ordinal, case-sensitive match, in line with the uniqueness check.
            int idx = Array.IndexOf(_levels, label);
            if (idx < 0) throw new ArgumentException($"Factor '{Name}': unknown level '{label}'.", nameof(natural));
            return idx;
        }
        if (natural is null) throw new ArgumentNullException(nameof(natural));
        // Accept an already-coded numeric index too.
        int i = Convert.ToInt32(natural, CultureInfo.InvariantCulture);
        if (i < 0 || i >= _levels.Length) throw new ArgumentOutOfRangeException(nameof(natural), i, "Level index out of range.");
        return i;
    }

    /// <summary>Natural value of the clamped, rounded level index.</summary>
    public override object ToNatural(double coded)
    {
        // Away-from-zero rounding sends a coded 0.5 to level 1; values outside the range are then
        // clamped to the first or last label.
        int i = (int)Math.Round(coded, MidpointRounding.AwayFromZero);
        i = Math.Clamp(i, 0, _levels.Length - 1);
        return _levels[i];
    }

    /// <summary>The level indices 0..n-1 (ignores <paramref name="gridDensity"/>).</summary>
    /// <returns>n ascending coded indices, one per level.</returns>
    public override IReadOnlyList<double> CandidateCodedLevels(int gridDensity)
    {
        var v = new double[_levels.Length];
        for (int i = 0; i < _levels.Length; i++) v[i] = i;
        return v;
    }

    /// <summary>Lowest coded value (0): the first level.</summary>
    public override double CodedMin => 0;

    /// <summary>Highest coded value (n−1): the last level.</summary>
    public override double CodedMax => _levels.Length - 1;

    /// <summary>Always <see langword="true"/> — level plots sweep the level indices, not a continuum.</summary>
    public override bool IsDiscreteAxis => true;

    /// <summary>Nearest level index (rounded, clamped).</summary>
    /// <returns>The coded value of the closest level: 0..n−1.</returns>
    public override double SnapCoded(double coded) =>
        Math.Clamp((int)Math.Round(coded, MidpointRounding.AwayFromZero), 0, _levels.Length - 1);

    /// <summary>Exactly the n level indices — never interpolated between them.</summary>
    public override IReadOnlyList<double> PlotSweep(int continuousPoints) => CandidateCodedLevels(continuousPoints);

    /// <summary>One tick per level, labelled with its natural (label) value.</summary>
    public override IReadOnlyList<(double CodedValue, string Label)> AxisTicks(int continuousTicks)
    {
        var ticks = new (double, string)[_levels.Length];
        for (int i = 0; i < _levels.Length; i++) ticks[i] = (i, _levels[i]);
        return ticks;
    }
}
