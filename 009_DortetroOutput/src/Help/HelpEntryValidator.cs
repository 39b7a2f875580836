using System.Collections.Generic;

namespace Dortetro.Output.Help;

/// <summary>
/// Checks a help entry read from JSON before it enters the corpus. An entry without an id or a
/// label can't be looked up or shown, so it is an error.
/// </summary>
public static class HelpEntryValidator
{
    public static HelpEntryValidationResult Validate(HelpEntry entry)
    {
        List<ValidationIssue> issues = new();
        if (string.IsNullOrWhiteSpace(entry.Id))
        {
            issues.Add(new ValidationIssue(nameof(HelpEntry.Id), "Id is required.", ValidationSeverity.Error));
        }
        if (string.IsNullOrWhiteSpace(entry.Label))
        {
            issues.Add(new ValidationIssue(nameof(HelpEntry.Label), "Label is required.", ValidationSeverity.Error));
        }
        return new HelpEntryValidationResult(issues);
    }
}
