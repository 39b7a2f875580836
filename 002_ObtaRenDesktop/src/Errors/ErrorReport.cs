using System;

namespace ObtaRen.Desktop.Errors;

/// <summary>
/// A captured crash event.
/// </summary>
/// <param name="Channel">
/// Where the exception was caught.
/// </param>
/// <param name="Exception">The original exception instance.</param>
/// <param name="Recoverable">
/// True if the app continues running after the user dismisses the dialog;
/// false if the process is about to exit.
/// </param>
/// <param name="LogPath">Path to the on-disk message log.</param>
public sealed record ErrorReport(
    ErrorChannel Channel,
    Exception Exception,
    bool Recoverable,
    string? LogPath);
