using System.IO;
using System.Threading.Tasks;

namespace ObtaRen.Core.Persistence;

/// <summary>Writes a file through a temporary sibling and a rename, so a crash never leaves a half-written file.</summary>
public static class AtomicFileWriter
{
    public static Task WriteAllTextAsync(string path, string text)
        => WriteAllBytesAsync(path, new System.Text.UTF8Encoding(false).GetBytes(text));

    public static async Task WriteAllBytesAsync(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path);
        string temp = full + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
        File.Move(temp, full, overwrite: true);
    }
}
