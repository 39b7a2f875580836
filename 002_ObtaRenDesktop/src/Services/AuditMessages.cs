/*
 * Builds one localized, multi-line verdict from an audit verification result and the recorder's
 * file state: a success count or a bulleted issue list, then at most one note on where the trail
 * is stored. Issue kinds map to translated templates.
 */
using System.Globalization;
using System.Text;
using ObtaRen.Core.Audit;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Formats audit-trail diagnostics for display: translated, user-facing text instead of the core
/// layer's developer-style English.
/// </summary>
public static class AuditMessages
{
    /// <summary>A multi-line, localized account of a trail's integrity and on-file state.</summary>
    public static string Describe(AuditVerificationResult result, AuditTrailRecorder recorder)
    {
        var sb = new StringBuilder();
        if (result.IsValid)
        {
            sb.AppendFormat(CultureInfo.InvariantCulture, Loc.T("Audit.Verify.Ok"), result.EntryCount);
        }
        else
        {
            sb.AppendLine(Loc.T("Audit.Verify.Fail"));
            foreach (var issue in result.Issues)
            {
                sb.AppendLine("• " + Localize(issue, recorder));
            }
        }

        if (recorder.FilePath is null && recorder.ContainerPath is null)
        {
            // After a valid summary this only ends that line; after the issue list, whose bullets
            // already end in newlines, it leaves a blank line.
            sb.AppendLine();
            sb.Append(Loc.T("Audit.Verify.NoFile"));
        }
        else if (recorder.HasUnwrittenEntries)
        {
            sb.AppendLine();
            // Reached only when some path is set; a trail inside a container gets a different note
            // than one in a plain file.
            sb.Append(Loc.T(recorder.ContainerPath is null
                ? "Audit.Verify.Unwritten"
                : "Audit.Verify.UnsavedInContainer"));
        }

        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// BrokenChain names the link between the previous and the flagged entry, e.g. Index 5 yields 4
    /// and 5. The malformed count comes from the recorder; unknown kinds show the issue's
    /// untranslated Message.
    /// </summary>
    private static string Localize(AuditIssue issue, AuditTrailRecorder recorder) => issue.Kind switch
    {
        AuditIssueKind.BrokenChain => string.Format(
            CultureInfo.InvariantCulture, Loc.T("Audit.Issue.BrokenChain"), issue.Index - 1, issue.Index),
        AuditIssueKind.ExternalModification => string.Format(
            CultureInfo.InvariantCulture, Loc.T("Audit.Issue.External"), issue.Index),
        AuditIssueKind.CurrentStateMismatch => Loc.T("Audit.Issue.CurrentMismatch"),
        AuditIssueKind.MalformedLines => string.Format(
            CultureInfo.InvariantCulture, Loc.T("Audit.Issue.Malformed"), recorder.MalformedLineCount),
        _ => issue.Message,
    };
}
