namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>The user's answer in the error dialog.</summary>
public enum ErrorDialogChoice
{
    Continue,
    Quit,
}
