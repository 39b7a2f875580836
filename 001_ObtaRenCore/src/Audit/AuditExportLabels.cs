namespace ObtaRen.Core.Audit;

/// <summary>Spaltenbeschriftungen für den menschenlesbaren Audit-Export.
/// Lokalisiert von der Aufruferseite gesetzt – die Kern-Library
/// bleibt bewusst sprach- und UI-unabhängig.</summary>
public sealed record AuditExportLabels(
    string Title,
    string ColTime,
    string ColUser,
    string ColAction,
    string ColDetail,
    string ColBefore,
    string ColAfter,
    string ColVersion);
