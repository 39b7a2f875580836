using System.Security.Cryptography;

namespace ObtaRen.Core.Validation;

/// <summary>
/// Builds the IQ file manifest: size and SHA-256 of every file below the install directory,
/// so a later review can re-hash the same files and detect changes.
/// </summary>
public static class IqManifestScanner
{
    /// <summary>Hashes every file below <paramref name="directory"/>, ordered by relative
    /// path ('/' separated); a missing directory gives an empty manifest.</summary>
    public static IReadOnlyList<IqFileEntry> Scan(string directory)
    {
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var entries = new List<IqFileEntry>();
        foreach (string path in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(directory, path).Replace(Path.DirectorySeparatorChar, '/');
            using var stream = File.OpenRead(path);
            entries.Add(new IqFileEntry(relative, stream.Length, Convert.ToHexString(SHA256.HashData(stream))));
        }

        entries.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return entries;
    }
}
