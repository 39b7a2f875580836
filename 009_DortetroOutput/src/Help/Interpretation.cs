/*
 * Immutable record pairing a severity and text with its source help id, field and rule version.
 */
namespace Dortetro.Output.Help;

public sealed record Interpretation(
    InterpretationSeverity Severity,
    string Text,
    string SourceHelpId,
    string SourceField,
    int RuleVersion);
