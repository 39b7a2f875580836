namespace ObtaRen.Core.Audit;

/// <summary>A problem found when verifying the audit trail. MalformedLine and CurrentHashMismatch are the desktop's names.</summary>
public enum AuditIssueKind
{
    BrokenChain,
    MalformedLines,
    CurrentStateMismatch,
    ExternalModification,
    MalformedLine = MalformedLines,
    CurrentHashMismatch = CurrentStateMismatch,
}
