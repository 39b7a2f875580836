using System.IO;
using System.Threading.Tasks;

namespace ObtaRen.Core.Persistence;

/// <summary>Reads a project file: a .doeprj container (zip with manifest) or a plain project json (.doejson/.doedef).</summary>
public static class ProjectFile
{
    public static async Task<ProjectFileContent> ReadAsync(string path)
        => FromBytes(await File.ReadAllBytesAsync(path).ConfigureAwait(false));

    public static ProjectFileContent FromBytes(byte[] bytes)
    {
        if (DoeProjectContainer.LooksLikeContainer(bytes))
        {
            var read = DoeProjectContainer.Read(bytes);
            // The container reports entries that differ from its manifest as Corrupt; the window warns on Tampered.
            var status = read.Status is ContainerIntegrityStatus.Corrupt ? ContainerIntegrityStatus.Tampered : read.Status;
            return new ProjectFileContent(read.ProjectJson, read.AuditLines, status, read.ChangedEntries);
        }
        return new ProjectFileContent(System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'), [], null, []);
    }
}
