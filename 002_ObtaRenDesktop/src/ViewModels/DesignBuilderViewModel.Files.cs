using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

public sealed partial class DesignBuilderViewModel
{
    private ProjectFileService? _projectFiles;

    /// <summary>New, open, save and the recent files; the window supplies the pickers and dialogs.</summary>
    public ProjectFileService ProjectFiles => _projectFiles ??= new ProjectFileService(this);
}
