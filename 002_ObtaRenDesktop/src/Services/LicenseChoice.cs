namespace ObtaRen.Desktop.Services;

/// <summary>The answer in the licence-required and first-run dialogs.</summary>
public enum LicenseChoice
{
    Cancel,
    StartTrial,
    EnterLicense,
    ContinueViewer,
}
