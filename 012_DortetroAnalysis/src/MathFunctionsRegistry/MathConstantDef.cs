namespace Dortetro.Analysis.MathFunctionsRegistry;

/// <summary>
/// Defines a mathematical constant with multiple input aliases and a normalized output representation.
/// </summary>
public sealed record MathConstantDef
{
    /// <summary>
    /// Gets the primary, language-agnostic identifier for the constant (e.g., "pi").
    /// </summary>
    public required string CanonicalName { get; init; }

    /// <summary>
    /// Gets a collection of alternative names recognized by the lexer.
    /// </summary>
    public required IReadOnlyList<string> Aliases { get; init; }

    /// <summary>
    /// Gets the pre-calculated high-precision value of the constant.
    /// </summary>
    public required double Value { get; init; }

    /// <summary>
    /// Gets an optional LaTeX representation for the constant (e.g., "\\pi").
    /// </summary>
    public string? LatexCommand { get; init; }
}
