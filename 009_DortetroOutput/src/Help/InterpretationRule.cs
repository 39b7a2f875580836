/*
 * Immutable records holding, per help id and field, ordered When strings, each with a severity and
 * text.
 */
namespace Dortetro.Output.Help;

public sealed record InterpretationRange(string When, InterpretationSeverity Severity, string Text);

/// <summary>
/// Version defaults to 1.
/// </summary>
public sealed record InterpretationRule(
    string HelpId,
    string Field,
    IReadOnlyList<InterpretationRange> Ranges,
    int Version = 1);
