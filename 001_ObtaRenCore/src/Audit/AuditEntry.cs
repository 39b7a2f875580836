namespace ObtaRen.Core.Audit;

/// <summary>
/// Eine Audit-Trail-Zeile (Zeitpunkt, Benutzer, Aktion, Detail, Hash vorher/nachher,
/// Anwendungsversion). Reines Domänenmodell, keine UI-Abhängigkeit.
/// </summary>
public sealed record AuditEntry(
    string TimestampUtc,
    string User,
    string Action,
    string Detail,
    string BeforeHash,
    string AfterHash,
    string? AppVersion = null);
