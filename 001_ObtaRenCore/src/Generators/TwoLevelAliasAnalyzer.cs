using ObtaRen.Core.Design;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Resolution analysis and defining-relation (alias-chain) extraction for 2-level designs.
///
/// <para><b>Resolution</b> is the standard notion: the length of the shortest defining word — i.e.
/// the order of the smallest factor subset whose ± column product is constant across the runs
/// (III = main effects aliased with 2-factor interactions, IV = main effects clear, V = two-factor
/// interactions clear, …). A full factorial has no defining word (resolution ∞, represented by a
/// large number).</para>
///
/// <para><b>Alias chain</b>: every subset of factor columns whose product is constant across all
/// runs, signed, is a <i>defining word</i>; subsets sharing a word are mutually aliased. Each chain
/// lists its aliases in order of increasing interaction order.</para>
///
/// <para>The algorithm reads the design's coded matrix and brute-force enumerates subsets —
/// exponential in the factor count but exact, and bounded by <see cref="MaxFactors"/>.</para>
/// </summary>
public static class TwoLevelAliasAnalyzer
{
    /// <summary>
    /// Coded values within 1e-9 of ±1 count as two-level, which absorbs floating-point noise from
    /// the affine coding.
    /// </summary>
    private const double Tol = 1e-9;

    /// <summary>Designs with more factors than this are not analyzed (the subset scan is 2^k).</summary>
    public const int MaxFactors = 16;

    /// <summary>
    /// Analyze a design, or return <see langword="null"/> when it cannot be analyzed or no defining
    /// word exists.
    ///
    /// <para><see langword="null"/> is returned when the factor count is outside 1..<see cref="MaxFactors"/>,
    /// when no run lies entirely at ±1, or when no factor subset has a constant product — the last
    /// case means nothing is confounded (resolution ∞).</para>
    /// </summary>
    public static AliasStructure? Analyze(DesignMatrix design)
    {
        ArgumentNullException.ThrowIfNull(design);
        int k = design.FactorCount;
        // The subset loop visits 2^k masks and each mask is kept in an int, so k is capped at 16.
        if (k < 1 || k > MaxFactors) return null;   // exponential 2^k scan — out of scope for huge models

        // Pack each run's +/− coordinates into a bitmask (bit set = low level / −1). Runs with any column not at ±1 are skipped.
        var runMask = new List<int>(design.RunCount);
        for (int i = 0; i < design.RunCount; i++)
        {
            int mask = 0;
            bool twoLevel = true;
            for (int j = 0; j < k; j++)
            {
                double c = design.Coded[i, j];
                if (Math.Abs(c - 1) <= Tol) continue;                 // high
                // Bit j marks factor j at −1. The product of a subset's columns is −1 exactly when
                // an odd number of its factors are low.
                if (Math.Abs(c + 1) <= Tol) { mask |= 1 << j; continue; }  // low
                twoLevel = false; break;
            }
            // A run with any factor off ±1 is left out, so words are judged only over the runs
            // that are fully two-level.
            if (twoLevel) runMask.Add(mask);
        }
        if (runMask.Count == 0) return null;                          // not a 2-level design

        // A subset S is constant across all runs ⇔ (popcount(S ∧ run) & 1) is the same for
        // every run — the column product is then a defining word.
        var words = new List<(int Mask, int Sign)>();   // sign: +1 ⇔ product is +1 in every run (popcount(S∧run) even)
        {
            int size = 1 << k;
            for (int S = 1; S < size; S++)              // the empty set always matches (sign +1)
            {
                // This is the parity of the low factors in run 0. Every other run must share it
                // for the subset's product to be constant.
                int first = System.Numerics.BitOperations.PopCount((uint)(S & runMask[0])) & 1;
                bool constant = true;
                for (int i = 1; i < runMask.Count; i++)
                    if ((System.Numerics.BitOperations.PopCount((uint)(S & runMask[i])) & 1) != first)
                    { constant = false; break; }
                if (!constant) continue;
                // Parity 0 means the product is +1 in every run, giving word I = +S; parity 1
                // gives I = −S.
                words.Add((S, first == 0 ? +1 : -1));
            }
        }
        // A single qualifying run makes every subset constant, so that case always yields words
        // rather than reaching this return.
        if (words.Count == 0) return null;                 // no constant subset — full factorial-style, resolution ∞

        var factors = design.Factors;
        var genChain = new List<string> { "I" };                  // the intercept column is the identity relation
        genChain.AddRange(words.OrderBy(w => System.Numerics.BitOperations.PopCount((uint)w.Mask))
                               .ThenBy(w => w.Mask)              // tie-break for deterministic ordering within each order
                               .Select(w => Signed(factors, w.Mask, w.Sign)));
        // The resolution is the length of the shortest word, e.g. words {ABC} give resolution 3.
        int resolution = words.Min(w => System.Numerics.BitOperations.PopCount((uint)w.Mask));

        // Alias chain per main effect and two-factor interaction: XOR with each defining word, keep ≠ self, order by (popcount, mask).
        var aliases = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var subsets = new List<int>();
        for (int a = 0; a < k; a++) subsets.Add(1 << a);
        for (int a = 0; a < k; a++)
            for (int b = a + 1; b < k; b++)
                subsets.Add((1 << a) | (1 << b));

        foreach (int S in subsets)
        {
            // XOR-ing a subset with a word gives its alias, e.g. A ^ ABC = BC. The alias keeps the
            // word's sign, since a squared column is +1.
            var chain = words
                .Select(w => (Other: S ^ w.Mask, w.Sign))
                .Where(a => a.Other != S)                 // drop the identity self-pair entirely
                .OrderBy(a => System.Numerics.BitOperations.PopCount((uint)a.Other)).ThenBy(a => a.Other)
                .Select(a => a.Other == 0 ? (a.Sign > 0 ? "I" : "−I") : Signed(factors, a.Other, a.Sign))
                .ToList();
            // Keys are display names, so two subsets that share a name would overwrite each
            // other's entry.
            aliases[NameOf(factors, S)] = chain;
        }

        return new AliasStructure(genChain, resolution, aliases);
    }

    /// <summary>
    /// Design resolution: the shortest defining word's order. When <see cref="Analyze"/> returns
    /// <see langword="null"/>, the design is reported as <c>int.MaxValue</c> (resolution ∞) if it has at
    /// most <see cref="MaxFactors"/> factors and at least one run has every coded value at ±1, else 0.
    /// </summary>
    public static int Resolution(DesignMatrix design)
    {
        ArgumentNullException.ThrowIfNull(design);
        var structure = Analyze(design);
        if (structure is not null) return structure.Resolution;
        if (design.FactorCount > MaxFactors) return 0;   // not analyzed, so no resolution can be claimed

        // No word found — either a genuine 2^k factorial (resolution ∞) or not a 2-level design at all.
        for (int i = 0; i < design.RunCount; i++)
        {
            bool twoLevel = true;
            for (int j = 0; j < design.FactorCount; j++)
                if (Math.Abs(Math.Abs(design.Coded[i, j]) - 1) > Tol) { twoLevel = false; break; }
            // Any single fully ±1 run is enough to report infinity here, matching the null cases
            // in Analyze.
            if (twoLevel) return int.MaxValue;
        }
        return 0;
    }

    private static string Signed(IReadOnlyList<ObtaRen.Core.Factors.Factor> factors, int mask, int sign) =>
        (sign > 0 ? "" : "−") + NameOf(factors, mask);

    /// <summary>Display name of a factor subset: single-letter factors concatenate (AB), others separate with ·.</summary>
    private static string NameOf(IReadOnlyList<ObtaRen.Core.Factors.Factor> factors, int mask)
    {
        var parts = new List<string>();
        for (int j = 0; j < factors.Count; j++)
            if ((mask & (1 << j)) != 0) parts.Add(factors[j].Name);
        // Names are joined only when every part is one character, e.g. A,B gives "AB" but A,Temp
        // gives "A·Temp".
        bool concatenable = parts.All(n => n.Length == 1);
        var sb = new System.Text.StringBuilder();
        for (int a = 0; a < parts.Count; a++)
        {
            if (a > 0 && !concatenable) sb.Append('·');
            sb.Append(parts[a]);
        }
        return sb.ToString();
    }
}
