namespace ObtaRen.Core.Audit;

/// <summary>Einzelner Befund einer Audit-Verifikation.</summary>
public sealed record AuditIssue(AuditIssueKind Kind, int Index, string Message);

/// <summary>Ergebnis einer Audit-Verifikation.</summary>
public sealed record AuditVerificationResult(
    bool IsValid,
    int EntryCount,
    IReadOnlyList<AuditIssue> Issues);
