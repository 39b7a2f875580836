namespace ObtaRen.Desktop.Services;

/// <summary>The answer to the unsaved-changes prompt.</summary>
public enum UnsavedChangesChoice
{
    Save,
    Discard,
    Cancel,
}
