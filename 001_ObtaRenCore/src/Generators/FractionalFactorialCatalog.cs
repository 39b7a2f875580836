using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Static catalogue of textbook fractional factorial plans, 3...8 factors,
/// resolution III through VII.
///
/// <para>
/// Each entry is a <see cref="FractionOption"/> carrying its generator
/// templates (e.g. factor E = ABCD) written in ABC-order factor references,
/// which <see cref="ToGenerators"/> maps onto the actual factor names.
/// </para>
/// </summary>
public static class FractionalFactorialCatalog
{
    /// <summary>
    /// Each entry holds the factor count, run count, resolution and generator templates. Within
    /// each key the plans are listed from most to fewest runs. For example, 5 factors at 8 runs is
    /// 2^(5-2), with D=AB and E=AC.
    /// </summary>
    private static readonly Dictionary<int, List<FractionOption>> Catalog = new()
    {
        [3] = [new FractionOption(3, 4, 3, ["C=AB"])],               // 2⁽³⁻¹⁾(Rₛ=III)
        [4] = [new FractionOption(4, 8, 4, ["D=ABC"])],              // 2⁽⁴⁻¹⁾(Rₛ=IV)
        [5] = [new FractionOption(5, 16, 5, ["E=ABCD"]),             // 2⁽⁵⁻¹⁾(Rₛ=V)
               new FractionOption(5, 8, 3, ["D=AB", "E=AC"])],       // 2⁽⁵⁻²⁾(Rₛ=III)
        [6] = [new FractionOption(6, 32, 6, ["F=ABCDE"]),            // 2⁽⁶⁻¹⁾(Rₛ=VI)
               new FractionOption(6, 16, 4, ["E=ABC", "F=BCD"]),     // 2⁽⁶⁻²⁾(Rₛ=IV)
               new FractionOption(6, 8, 3, ["D=AB", "E=AC", "F=BC"])], // 2⁽⁶⁻³⁾(Rₛ=III)
        [7] = [new FractionOption(7, 64, 7, ["G=ABCDEF"]),           // 2⁽⁷⁻¹⁾(Rₛ=VII)
               new FractionOption(7, 32, 4, ["F=ABCD", "G=ABCE"]),   // 2⁽⁷⁻²⁾(Rₛ=IV)
               new FractionOption(7, 16, 4, ["E=ABC", "F=BCD", "G=ACD"]), // 2⁽⁷⁻³⁾(Rₛ=IV)
               new FractionOption(7, 8, 3, ["D=AB", "E=AC", "F=BC", "G=ABC"])], // 2⁽⁷⁻⁴⁾(Rₛ=III)
        [8] = [new FractionOption(8, 64, 5, ["G=ABCD", "H=ABEF"])   // 2⁽⁸⁻²⁾(Rₛ=V)
              ,new FractionOption(8, 32, 4, ["F=ABC", "G=ABD", "H=BCDE"])  // 2⁽⁸⁻³⁾(Rₛ=IV)
              ,new FractionOption(8, 16, 4, ["E=BCD", "F=ACD", "G=ABC", "H=ABD"])], // 2⁽⁸⁻⁴⁾(Rₛ=IV)
    };

    /// <summary>Largest factor count the catalogue holds plans for.</summary>
    public static int MaxFactors => Catalog.Keys.Max();

    /// <summary>Plans for a given factor count (largest run count first), empty if unknown.</summary>
    public static IReadOnlyList<FractionOption> For(int factors) =>
        Catalog.TryGetValue(factors, out var options) ? options : [];

    /// <summary>
    /// Builds the textbook generator list for a plan over the actual factors
    /// in the order they will be crossed.  Generator letters are positions in
    /// the supplied factor list (A = first); a reference beyond the supplied
    /// factor count is a caller error and throws instead of silently clamping
    /// the alias.
    /// </summary>
    /// <exception cref="InvalidOperationException">A generator references a factor position past the supplied count.</exception>
    public static List<string> ToGenerators(FractionOption option, IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(option);
        ArgumentNullException.ThrowIfNull(factors);
        var result = new List<string>(option.GeneratorTemplates.Count);
        foreach (var template in option.GeneratorTemplates)
        {
            // A template must contain exactly one '='. Anything else throws instead of producing a
            // partial generator.
            var parts = template.Split('=');
            if (parts.Length != 2)
            {
                throw new InvalidOperationException("Bad generator template '" + template + "'.");
            }

            // Only the first character of the left side is read, so a generated factor is always
            // named by a single letter.
            int left = parts[0].Trim()[0] - 'A';
            // Every right-hand letter becomes a factor name joined by '*'. For example, with
            // factors X1..X5, "E=ABCD" becomes "X5=X1*X2*X3*X4".
            var joined = string.Join("*", parts[1].Trim().Select(ch => NameAt(factors, ch - 'A')));
            result.Add(NameAt(factors, left) + "=" + joined);
        }
        return result;
    }

    /// <summary>
    /// Factor name at a 0-based generator-label position.
    /// </summary>
    /// <exception cref="InvalidOperationException">Position outside the supplied factor list.</exception>
    private static string NameAt(IReadOnlyList<Factor> factors, int index)
    {
        // Lowercase or non-letter characters give out-of-range positions, so they throw here just
        // like a position past the count.
        if (index < 0 || index >= factors.Count)
        {
            throw new InvalidOperationException(
                $"Generator references factor position {index + 1}, but only {factors.Count} factors are present.");
        }

        return factors[index].Name;
    }
}
