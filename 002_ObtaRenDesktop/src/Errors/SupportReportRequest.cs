namespace ObtaRen.Desktop.Errors;

/// <summary>
/// User-supplied details from the Report a Problem dialog.
/// </summary>
/// <param name="IncidentDetails">
/// Free-text reproduction steps the user wrote.
/// </param>
/// <param name="ProjectFile">
/// Path to the current project, or <c>null</c> if the app
/// had not yet loaded one.
/// </param>
public sealed record SupportReportRequest(
    string? IncidentDetails = null,
    string? ProjectFile = null
);
