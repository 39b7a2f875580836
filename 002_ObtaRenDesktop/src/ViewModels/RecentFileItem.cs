using System.IO;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>One entry of the start screen's recent projects.</summary>
public sealed record RecentFileItem(string Path)
{
    public string FileName => System.IO.Path.GetFileName(Path);

    public string Directory => System.IO.Path.GetDirectoryName(Path) ?? string.Empty;
}
