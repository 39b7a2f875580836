namespace ObtaRen.Core.Audit;

/// <summary>A problem found when verifying the audit trail.</summary>
public enum AuditIssueKind
{
    BrokenChain,
    MalformedLines,
    CurrentStateMismatch,
    ExternalModification,
}
