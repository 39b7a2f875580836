using System.Collections.Generic;
using System.Linq;

namespace Dortetro.Output.Help;

/// <summary>
/// Issues found in one help entry; the entry is valid when none of them is an error.
/// </summary>
public sealed record HelpEntryValidationResult(IReadOnlyList<ValidationIssue> Issues)
{
    public bool IsValid => Issues.All(i => i.Severity != ValidationSeverity.Error);
}
