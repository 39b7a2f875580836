using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Models;

/// <summary>
/// Specification of a regression model: how many factors there are and which
/// terms (main effects, interactions, quadratics) are included.
/// <para>
/// The model matrix is built from <b>coded levels</b> in [-1, 1]; the
/// intercept column is optional.
/// </para>
/// </summary>
public sealed class ModelSpec
{
    /// <summary>Creates a specification with an explicit term list.</summary>
    public ModelSpec(int factorCount, IReadOnlyList<ModelTerm> terms, bool hasIntercept = true)
    {
        if (factorCount < 1) throw new ArgumentException("factorCount must be positive.", nameof(factorCount));
        ArgumentNullException.ThrowIfNull(terms);
        FactorCount = factorCount;
        Terms = terms;
        HasIntercept = hasIntercept;
    }

    /// <summary>Number of factors this model expands (dimension of the coded point).</summary>
    public int FactorCount { get; }

    /// <summary>The model terms in column order (intercept excluded).</summary>
    public IReadOnlyList<ModelTerm> Terms { get; }

    /// <summary>Whether a leading intercept column (all ones) is included.</summary>
    public bool HasIntercept { get; }

    /// <summary>Number of columns of the expanded design matrix.</summary>
    public int ParameterCount => (HasIntercept ? 1 : 0) + Terms.Count;

    /// <summary>
    /// Expands a coded point into the model-matrix row: the (optional)
    /// intercept followed by each term's value.
    /// </summary>
    public double[] Expand(IReadOnlyList<double> codedPoint)
    {
        ArgumentNullException.ThrowIfNull(codedPoint);
        // Row length is always ParameterCount; e.g. intercept plus 9 terms gives 10 columns.
        var row = new double[ParameterCount];
        int col = 0;
        // The intercept takes column 0 and shifts every term one column right, matching the
        // coefficient order of a fitted model.
        if (HasIntercept) { row[0] = 1.0; col = 1; }
        for (int j = 0; j < Terms.Count; j++)
            row[col + j] = Terms[j].Evaluate(codedPoint);
        return row;
    }

    /// <summary>
    /// Column labels of the term part (intercept excluded) as expected by the
    /// engines' <c>formula</c> grammar, e.g. <c>"A B C A*A A*B B*B B*C C*C"</c>.
    /// </summary>
    public IReadOnlyList<string> ToEngineTermStrings(IReadOnlyList<string> factorNames)
        => Terms.Select(t => t.Label(factorNames)).ToArray();

    /// <summary>
    /// Builds a standard model for the given number of factors.
    /// <paramref name="quadratic"/> (optional, per factor) disables the
    /// quadratic term of each factor whose entry is <c>false</c>.
    /// </summary>
    public static ModelSpec Standard(
        int factorCount,
        RsmModelKind kind,
        IReadOnlyList<bool>? quadratic = null)
    {
        if (factorCount < 1) throw new ArgumentException("factorCount must be positive.", nameof(factorCount));

        var terms = new List<ModelTerm>();
        for (int i = 0; i < factorCount; i++)
            terms.Add(new ModelTerm((i, 1)));

        // Interactions are added in (i, j) order with i < j, giving n(n-1)/2 columns; three
        // factors add AB, AC, BC after the main effects.
        if (kind is RsmModelKind.TwoFactorInteraction or RsmModelKind.Quadratic)
            for (int i = 0; i < factorCount; i++)
                for (int j = i + 1; j < factorCount; j++)
                    terms.Add(new ModelTerm((i, 1), (j, 1)));

        if (kind is RsmModelKind.Quadratic or RsmModelKind.MainEffectsPlusQuadratic)
            for (int i = 0; i < factorCount; i++)
            {
                // A missing or short quadratic list keeps the square, so only an explicit false
                // drops one; with three factors and {true,false}, A² and C² stay.
                if (quadratic is not null && i < quadratic.Count && !quadratic[i]) continue;
                terms.Add(new ModelTerm((i, 2)));
            }

        // Standard always includes the intercept; column order is main effects, interactions,
        // squares.
        return new ModelSpec(factorCount, terms);
    }

    /// <summary>
    /// Builds the standard model matching a factor list; quadratics are only
    /// allowed for continuous and discrete-numeric factors.
    /// </summary>
    public static ModelSpec Standard(IReadOnlyList<Factor> factors, RsmModelKind kind)
    {
        ArgumentNullException.ThrowIfNull(factors);
        return Standard(factors.Count,
            kind,
            factors.Select(f => f is ContinuousFactor or DiscreteNumericFactor).ToList());
    }

    // A token is a factor reference, optionally followed by a `^<n>` power.
    // e.g. "T" or "T^2" (both refer to factor T). Resolution ignores the exponent.
    private static bool Resolves(string token, IReadOnlyDictionary<string, int> nameToIndex)
    {
        string bare = token.Trim();
        int caret = bare.IndexOf('^');
        // Only the text before '^' is looked up, so "T^x" still counts as resolving; the exponent
        // is checked in the parsing loop.
        if (caret >= 0) bare = bare[..caret].Trim();
        return nameToIndex.ContainsKey(bare);
    }

    /// <summary>
    /// Builds a model from engine term strings:
    /// whitespace or <c>·</c>/<c>*</c> separates the factors of a term, <c>^k</c>
    /// raises that factor to a power (order = sum of powers). Unknown factor
    /// names throw <see cref="ArgumentException"/>.
    /// </summary>
    public static ModelSpec FromTermStrings(
        int factorCount,
        IReadOnlyList<string> factorNames,
        IEnumerable<string> termStrings,
        bool hasIntercept = true)
    {
        ArgumentNullException.ThrowIfNull(factorNames);
        ArgumentNullException.ThrowIfNull(termStrings);

        var nameToIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // A duplicated factor name maps to its last index; lookups are case-sensitive.
        for (int i = 0; i < factorNames.Count; i++) nameToIndex[factorNames[i]] = i;

        var terms = new List<ModelTerm>();
        foreach (string raw in termStrings)
        {
            string str = raw.Trim();
            // Empty entries and the intercept spellings "1"/"Intercept" are skipped; the intercept
            // comes only from hasIntercept, never from the term list.
            if (str.Length == 0 || str == "1" || str.Equals("Intercept", StringComparison.OrdinalIgnoreCase))
                continue;

            var powers = new Dictionary<int, int>();
            // Each '·'/'*' piece is kept whole when it names a factor (a name containing a space
            // still resolves); otherwise it is split on spaces, so "A B" becomes two factors of
            // one term.
            foreach (string part in str.Split(['·', '*'], StringSplitOptions.RemoveEmptyEntries)
                                       .SelectMany(part => Resolves(part, nameToIndex)
                                           ? new[] { part }
                                           : part.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
            {
                string name = part.Trim();
                int exponent = 1;
                int caret = name.IndexOf('^');
                if (caret >= 0)
                {
                    // Powers below one or not parsable as an integer are rejected, so "A^0" or
                    // "A^x" throws instead of silently dropping the factor.
                    if (!int.TryParse(name[(caret + 1)..].Trim(), out exponent) || exponent < 1)
                        throw new ArgumentException($"Ungültige Potenz in Term '{str}'.");
                    name = name[..caret].Trim();
                }
                if (!nameToIndex.TryGetValue(name, out int idx))
                    throw new ArgumentException($"Unbekannter Faktor '{name}' im Term '{str}'.");
                // Repeated factors add their powers, so "A*A", "A A" and "A^2" all give the same
                // term with A squared.
                powers[idx] = powers.GetValueOrDefault(idx) + exponent;
            }
            // A term with no factor parts (e.g. "*") adds nothing here; if every entry ends up
            // like that, the check below throws.
            if (powers.Count > 0) terms.Add(new ModelTerm(powers.Select(kv => (kv.Key, kv.Value))));
        }

        if (terms.Count == 0)
            throw new ArgumentException("Keine gültigen Modellterme angegeben.");

        // factorCount is not checked against factorNames.Count here; the constructor only requires
        // it to be at least one.
        return new ModelSpec(factorCount, terms, hasIntercept);
    }

}
