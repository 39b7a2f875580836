/*
 * Turns DoeProject records into indented JSON and back, and computes a lowercase hex SHA-256 of
 * the project's compact JSON with Meta.IntegrityHash cleared. SaveSigned writes that hash into
 * Meta, and LoadVerified recomputes it after loading to classify the project.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace ObtaRen.Core.Persistence;

public static class DoeProjectSerializer
{
    public const int CurrentVersion = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Compact output keeps the hashed text separate from Save's indented layout.
    /// </summary>
    private static readonly JsonSerializerOptions HashOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string Save(DoeProject project) => JsonSerializer.Serialize(project, Options);

    public static DoeProject Load(string json) => JsonSerializer.Deserialize<DoeProject>(json, Options)
        ?? throw new InvalidOperationException("Projektdatei konnte nicht gelesen werden.");

    public static string ComputeIntegrityHash(DoeProject project)
    {
        // The stored hash is cleared before hashing so that the digest does not depend on itself.
        var scopedProject = project.Meta is null ? project : project with { Meta = project.Meta with { IntegrityHash = null } };
        var json = JsonSerializer.Serialize(scopedProject, HashOptions);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    public static string SaveSigned(DoeProject project)
    {
        if (project.Meta is null) return Save(project);
        return Save(project with { Meta = project.Meta with { IntegrityHash = ComputeIntegrityHash(project) } });
    }

    public static ProjectLoadResult LoadVerified(string json)
    {
        var project = Load(json);
        // A missing Meta counts as schema version 0; for example, Version 1 with SchemaVersion 2
        // gives true.
        var schemaIsNewer = project.Version > CurrentVersion || (project.Meta?.SchemaVersion ?? 0) > CurrentVersion;
        // An absent or empty hash, or a mismatch on a newer schema, yields
        // TrustedLegacyWithoutIntegrity; only a mismatch at or below CurrentVersion yields
        // Invalid.
        var status = project.Meta?.IntegrityHash is null or { Length: 0 }
            ? ProjectIntegrityStatus.TrustedLegacyWithoutIntegrity
            : string.Equals(project.Meta.IntegrityHash, ComputeIntegrityHash(project), StringComparison.OrdinalIgnoreCase)
                ? ProjectIntegrityStatus.Valid
                : schemaIsNewer
                    ? ProjectIntegrityStatus.TrustedLegacyWithoutIntegrity
                    : ProjectIntegrityStatus.Invalid;
        return new ProjectLoadResult(project, status, schemaIsNewer);
    }
}
