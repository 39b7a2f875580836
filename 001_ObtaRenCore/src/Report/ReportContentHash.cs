using System.Security.Cryptography;

namespace ObtaRen.Core.Report;

/// <summary>SHA-256 helper behind the "Show Content Hash" / tamper-evidence stamp: a 64-char
/// lowercase-hex digest of the exact bytes a renderer returns, so a recipient can verify
/// integrity (a change to any single byte yields a completely different digest).</summary>
public static class ReportContentHash
{
    /// <summary>Lowercase-hex SHA-256 of <paramref name="bytes"/> (64 characters).</summary>
    public static string OfBytes(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
