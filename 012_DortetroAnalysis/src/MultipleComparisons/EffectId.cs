namespace Dortetro.Analysis.MultipleComparisons;

/// <summary>
/// Canonical identifier for one effect (main or interaction) inside a studied
/// model. Wraps a sorted set of distinct factor indices.
///
/// Order is derived from the index count: 1 = main effect, 2 = two-way
/// interaction, 3 = three-way, etc.
///
/// <see cref="Slug"/> is derived from indices alone: it is alphabetic over
/// <c>abcdefghijklmnopqrstuvwxyz</c> (index 0 → 'a', 25 → 'z'), higher
/// indices become <c>f{index + 1}</c>. <see cref="DisplayName"/> joins the
/// factor names with <c>*</c>.
/// </summary>
public readonly struct EffectId : IEquatable<EffectId>
{
    /// <summary>
    /// Null only in a default(EffectId); every member treats that like an empty set, the grand
    /// mean.
    /// </summary>
    private readonly int[]? _indices;

    public EffectId(IEnumerable<int> factorIndices)
    {
        if (factorIndices == null) throw new ArgumentNullException(nameof(factorIndices));
        // Deduplicating and sorting makes the set canonical: Interaction(2, 0, 2) equals
        // Interaction(0, 2), and Equals and GetHashCode compare positionally on that order.
        _indices = factorIndices.Distinct().OrderBy(i => i).ToArray();
    }

    public IReadOnlyList<int> FactorIndices => _indices ?? Array.Empty<int>();

    /// <summary>1 for main effect, 2 for two-way, 3 for three-way, etc.</summary>
    public int Order => _indices?.Length ?? 0;

    public static EffectId Main(int factorIndex) => new EffectId(new[] { factorIndex });

    public static EffectId Interaction(params int[] factorIndices) => new EffectId(factorIndices);

    /// <summary>
    /// Alphabetic slug combining the per-index letters with <c>_</c>, e.g.
    /// <c>a</c>, <c>b</c>, <c>a_b</c>, <c>a_b_c</c>. The grand mean (empty
    /// indices) returns <c>grand</c>.
    /// </summary>
    public string Slug
    {
        get
        {
            if (_indices == null || _indices.Length == 0) return "grand";
            return string.Join("_", _indices.Select(IndexToLetter));
        }
    }

    /// <summary>
    /// Human-readable name joining the factor names with <c>*</c>. A factor
    /// without a supplied name falls back to its upper-case letter.
    /// </summary>
    public string DisplayName(IReadOnlyList<string>? factorNames)
    {
        if (_indices == null || _indices.Length == 0) return "(grand mean)";
        // A name is used only if it sits at the factor's index and is non-empty; otherwise index 1
        // gives "B" and index 30 gives "F31".
        return string.Join("*", _indices.Select(i =>
            factorNames != null && i < factorNames.Count && !string.IsNullOrEmpty(factorNames[i])
                ? factorNames[i]
                : IndexToLetter(i).ToUpperInvariant()));
    }

    private static string IndexToLetter(int i)
    {
        // Past 'z' the letters run out, so index 26 becomes "f27"; [0, 26] gives the slug "a_f27".
        if (i >= 26) return $"f{i + 1}";
        return ((char)('a' + i)).ToString();
    }

    public bool Equals(EffectId other)
    {
        // Default and explicitly empty instances compare equal, matching the shared hash of 0.
        if (_indices == null) return other._indices == null || other._indices.Length == 0;
        if (other._indices == null) return _indices.Length == 0;
        if (_indices.Length != other._indices.Length) return false;
        for (int i = 0; i < _indices.Length; i++)
            if (_indices[i] != other._indices[i]) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is EffectId other && Equals(other);

    public override int GetHashCode()
    {
        if (_indices == null || _indices.Length == 0) return 0;
        unchecked
        {
            int h = 17;
            foreach (var i in _indices) h = h * 31 + i;
            return h;
        }
    }

    public static bool operator ==(EffectId a, EffectId b) => a.Equals(b);
    public static bool operator !=(EffectId a, EffectId b) => !a.Equals(b);

    public override string ToString() => Slug;
}
