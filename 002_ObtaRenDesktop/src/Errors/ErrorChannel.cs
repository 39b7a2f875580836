namespace ObtaRen.Desktop.Errors;

/// <summary>Where an unhandled exception was caught.</summary>
public enum ErrorChannel
{
    UiThread,
    BackgroundTask,
    Process,
}
