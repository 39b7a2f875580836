using System.Numerics;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Two-level fractional factorial screening designs, 2^(k−p).
/// </summary>
/// <remarks>
/// Factors are coded ±1 internally through bitmasks: the first (k−p) factors are
/// <i>basic</i>, and each generated factor's column is the elementwise product of its
/// generator's basic columns.
/// Generator strings use the conventional sign-free notation, e.g. <c>D=ABC</c> means
/// the D column equals the product of the A, B and C columns.
/// </remarks>
public sealed class FractionalFactorialGenerator : IDesignGenerator
{
    /// <inheritdoc />
    public string Family => "Fractional Factorial";

    /// <inheritdoc />
    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.TwoLevelTypes,
        MinFactors = 2,
    };

    /// <inheritdoc />
    public DesignResult Generate(
        IReadOnlyList<Factor> factors,
        IReadOnlyList<string> generators,
        FractionalFactorialOptions? options = null,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(generators);
        options ??= new FractionalFactorialOptions();
        constraints ??= ConstraintSet.Empty;

        // Bit i of every mask stands for factors[i], so effects, defining words and alias chains
        // all share the caller's factor order.
        int k = factors.Count;
        int p = generators.Count;
        DesignAssembler.EnsureTwoLevelCapable(factors, "Fractional Factorial");
        // A mask is a 32-bit int with one bit per factor, so 32 factors is the most it can carry.
        if (k > 32)
        {
            throw new ArgumentException(
                $"Fractional factorial designs support at most 32 factors ({k} requested); " +
                "more would overflow the 32-bit mask limit of the alias bookkeeping. " +
                "Use an optimal (D/A/I) design instead.",
                nameof(factors));
        }
        if (p < 1)
        {
            throw new ArgumentException(
                "At least one generator is required (else use a full factorial).", nameof(generators));
        }
        if (p >= k)
        {
            throw new ArgumentException(
                "There must be fewer generators than factors.", nameof(generators));
        }
        int basicCount = k - p;
        // The row count 1 << basicCount must stay a positive int, which caps the basic factors at
        // 30 bits.
        if (basicCount > 30)
        {
            throw new ArgumentException(
                $"A 2^({k}-{p}) fraction needs 2^{basicCount} runs, which exceeds the 32-bit mask " +
                "limit (at most 2^30). Add more design generators or use an optimal (D/A/I) design instead.",
                nameof(generators));
        }
        // Check the run count before allocating the coded rows, which grow as 2^(k−p).
        RunCountValidator.EnsureWithinHardLimit(
            RunCountValidator.EstimateTwoLevelFactorial(basicCount, options.CenterPoints));
        RunCountValidator.EnsureAliasDerivationFeasible(k, p);

        // With duplicate names the last index wins, so the name points at the later factor.
        var factorIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < k; i++)
        {
            factorIndex[factors[i].Name] = i;
        }

        var addedToBasis = new Dictionary<int, int>(); // factor index -> basic-part bit mask
        var definingWords = new List<int>();           // basic-parts plus the added bit
        foreach (string generator in generators)
        {
            (string lhs, IReadOnlyList<string> rhs) = ParseGenerator(generator);
            if (!factorIndex.TryGetValue(lhs, out int factorBit))
            {
                throw new ArgumentException($"Generator '{generator}': unknown factor '{lhs}'.", nameof(generators));
            }
            // Only the last p factors can be generated; the first k−p factors are basic.
            if (factorBit < basicCount)
            {
                // A factor already in the basic set would receive two generators and the
                // last one silently overwrite the coding.
                throw new ArgumentException(
                    $"Generator '{generator}': '{lhs}' is a basic factor and cannot be generated.",
                    nameof(generators));
            }
            int basicMask = 0;
            foreach (string factorName in rhs)
            {
                if (!factorIndex.TryGetValue(factorName, out int rhsBit))
                {
                    throw new ArgumentException($"Generator '{generator}': unknown factor '{factorName}'.", nameof(generators));
                }
                if (rhsBit >= basicCount)
                {
                    throw new ArgumentException(
                        $"Generator '{generator}': right-hand side factor '{factorName}' must be a basic factor.",
                        nameof(generators));
                }
                // A repeated right-hand factor sets the same bit again, so "D=AAB" reads the same
                // as "D=AB".
                basicMask |= 1 << rhsBit;
            }
            // A second generator for the same factor replaces its mask here, but both words are
            // still added to definingWords.
            addedToBasis[factorBit] = basicMask;
            // The defining word is the generator with its target included, e.g. D=ABC gives the
            // word ABCD, so that I = ABCD.
            definingWords.Add(basicMask | (1 << factorBit));
        }
        // Every generated factor needs exactly one generator: a missing generator leaves
        // the factor out of the design entirely.
        if (addedToBasis.Count != p || Enumerable.Range(basicCount, p).Any(i => !addedToBasis.ContainsKey(i)))
        {
            throw new ArgumentException(
                "Each of the last p factors must have exactly one generator.", nameof(generators));
        }

        // One row per assignment of the ±1 columns of the basic factors; each generated
        // factor takes the product of its defining word's basic columns.
        int rowsPerReplicate = 1 << basicCount;
        var coded = new List<double[]>(rowsPerReplicate);
        var kinds = new List<RunKind>(rowsPerReplicate);
        for (int mask = 0; mask < rowsPerReplicate; mask++)
        {
            var row = new double[k];
            for (int i = 0; i < basicCount; i++)
            {
                // Bit i of the row counter sets basic factor i, so factor A alternates fastest:
                // rows 0..3 read A = -1, +1, -1, +1.
                row[i] = ((mask >> i) & 1) == 1 ? 1 : -1;
            }
            foreach ((int factorBit, int basicMask) in addedToBasis)
            {
                // An empty mask is impossible because the parser rejects an empty right-hand side,
                // so the product has at least one term.
                double value = 1;
                for (int i = 0; i < basicCount; i++)
                {
                    if ((basicMask & (1 << i)) != 0)
                    {
                        value *= row[i];
                    }
                }
                row[factorBit] = value;
            }
            coded.Add(row);
            kinds.Add(RunKind.Corner);
        }
        for (int c = 0; c < options.CenterPoints; c++)
        {
            // A zero array is the coded centre, with every factor at its mid level.
            coded.Add(new double[k]);
            kinds.Add(RunKind.Center);
        }

        var aliases = BuildAliasStructure(factors, definingWords);
        // Aliases come from the defining words alone, so they describe the unconstrained fraction
        // even when constraints remove runs.
        return DesignAssembler.Assemble(factors, coded, kinds, constraints, null) with { Aliases = aliases };
    }

    /// <summary>Parses a generator such as <c>D=ABC</c> (or <c>D=A*B*C</c>) into its factor name and factor list.</summary>
    public static (string LeftHand, IReadOnlyList<string> RightHand) ParseGenerator(string generator)
    {
        string[] sides = generator.Split('=');
        if (sides.Length != 2)
        {
            throw new ArgumentException($"Generator '{generator}' must be of the form 'D=ABC'.", nameof(generator));
        }
        string left = sides[0].Trim();
        string right = sides[1].Trim();
        if (left.Length == 0 || right.Length == 0)
        {
            throw new ArgumentException($"Generator '{generator}' is incomplete.", nameof(generator));
        }

        // Without '*' or a space, each character becomes one factor name, so multi-character names
        // need a separator, as in "Temp=A*Press".
        IReadOnlyList<string> rhs = right.Contains('*') || right.Contains(' ')
            ? right.Split(new[] { '*', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            : right.Select(c => c.ToString()).ToArray();
        return (left, rhs);
    }

    /// <summary>The complete defining contrast subgroup, labeled alias chains, and resolution.</summary>
    private AliasStructure BuildAliasStructure(
        IReadOnlyList<Factor> factors,
        IReadOnlyList<int> definingWords)
    {
        int k = factors.Count;
        // Closure of the defining words under XOR: the defining subgroup, I = these words.
        var subgroup = new HashSet<int> { 0 };
        foreach (int word in definingWords)
        {
            // Take a snapshot first, because adding to a HashSet while enumerating it throws.
            foreach (int member in subgroup.ToArray())
            {
                subgroup.Add(member ^ word);
            }
        }
        var words = subgroup.OrderBy(m => BitOperations.PopCount((uint)m)).ThenBy(m => m)
            .Select(m => m == 0 ? "I" : NameOf(factors, m)).ToList();
        // The resolution is the length of the shortest non-identity word, e.g. I = ABCD gives
        // resolution 4. DefaultIfEmpty covers a subgroup holding only I.
        int resolution = subgroup.Where(m => m != 0).Select(m => BitOperations.PopCount((uint)m)).DefaultIfEmpty(0).Min();

        // Alias chains are derived for main effects and two-factor interactions only,
        // rather than the full power set of effects.
        var aliases = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        var basisEffects = new List<int>();
        for (int i = 0; i < k; i++)
        {
            basisEffects.Add(1 << i);
        }
        for (int i = 0; i < k; i++)
        {
            for (int j = i + 1; j < k; j++)
            {
                basisEffects.Add((1 << i) | (1 << j));
            }
        }
        foreach (int effect in basisEffects)
        {
            var chain = subgroup.Select(w => effect ^ w).Where(a => a != effect)
                .OrderBy(m => BitOperations.PopCount((uint)m)).ThenBy(m => m)
                .Select(m => m == 0 ? "I" : NameOf(factors, m)).ToList();
            aliases[NameOf(factors, effect)] = chain;
        }
        return new AliasStructure(words, resolution, aliases);
    }

    /// <summary>Joins the factor names selected by a bitmask into one effect name, e.g. "AC" for bits A and C.</summary>
    private static string NameOf(IReadOnlyList<Factor> factors, int mask)
    {
        var names = new List<string>();
        for (int i = 0; i < factors.Count; i++)
        {
            if ((mask & (1 << i)) != 0)
            {
                names.Add(factors[i].Name);
            }
        }
        // Single-character factor names concatenate ("ACD"); longer names are separated
        // with a middle dot so e.g. "Temp·Press" stays unambiguous.
        bool allSingle = names.All(n => n.Length == 1);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < names.Count; i++)
        {
            if (i > 0 && !allSingle)
            {
                sb.Append('·');
            }
            sb.Append(names[i]);
        }
        return sb.ToString();
    }
}
