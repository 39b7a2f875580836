namespace ObtaRen.Desktop.ViewModels;

/// <summary>Asks the window for the reason a run is excluded; RunNumber is one-based.</summary>
public sealed record ExclusionReasonRequest(int RunNumber, string? ResponseName);
