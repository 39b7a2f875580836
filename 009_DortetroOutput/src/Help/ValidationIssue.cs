/*
 * One message tied to the field it concerns, with a severity.
 */
namespace Dortetro.Output.Help;

public sealed record ValidationIssue(string Field, string Message, ValidationSeverity Severity);
