namespace ObtaRen.Core.Generators;

/// <summary>
/// One textbook two-level fractional factorial plan, 2^(k−p).
/// </summary>
/// <param name="Factors">The factor count k.</param>
/// <param name="Runs">The run count 2^(k−p).</param>
/// <param name="Resolution">The plan's resolution.</param>
/// <param name="GeneratorTemplates">One generator per added factor, in ABC letters (e.g. "E=ABCD").</param>
public sealed record FractionOption(int Factors, int Runs, int Resolution, IReadOnlyList<string> GeneratorTemplates)
{
    /// <summary>The number of generated (added) factors p.</summary>
    public int AddedFactors => GeneratorTemplates.Count;

    /// <summary>The plan in textbook form, e.g. "2^(5-2)".</summary>
    public string FractionLabel => $"2^({Factors}-{AddedFactors})";

    /// <summary>The resolution as a Roman numeral, e.g. "IV".</summary>
    public string ResolutionLabel => Resolution switch
    {
        3 => "III",
        4 => "IV",
        5 => "V",
        6 => "VI",
        7 => "VII",
        8 => "VIII",
        _ => Resolution.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
