/*
 * Defines the action names stored in audit entries and the SHA-256 helpers that fingerprint
 * project content as lowercase hex.
 */
using System.Text;
using System.Text.Json;
using ObtaRen.Core.Persistence;

namespace ObtaRen.Core.Audit;

public static class AuditActions
{
    public const string Create       = "create";
    public const string Edit         = "edit";
    public const string Undo         = "undo";
    public const string Redo         = "redo";
    public const string Save         = "save";
    public const string Load         = "load";
    public const string Import       = "import";
    public const string Export       = "export";
    public const string Analyze      = "analyze";
    public const string Optimize     = "optimize";
    public const string LegacyInit   = "legacy-init";

    /// <summary>
    /// Create, edit, undo, redo, import and legacy-init, along with any unlisted name, return
    /// false.
    /// </summary>
    public static bool IsNonMutating(string action)
        => action == Save || action == Load || action == Export || action == Analyze || action == Optimize;
}

public static class AuditHash
{
    public const string Unknown = "-";

    public static string Sha256Hex(string text)
    {
        byte[] hash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(text));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// The hash is taken from a copy with ProjectId and UndoHistory cleared. Projects that differ
    /// only in those fields therefore hash the same.
    /// </summary>
    public static string CanonicalProjectHash(DoeProject project)
        => Sha256Hex(DoeProjectSerializer.Save(project with { ProjectId = null, UndoHistory = null }));

    /// <summary>
    /// The JSON is parsed and saved again before hashing. The hash therefore depends on the
    /// serializer's output, not on the raw text's formatting.
    /// </summary>
    public static string CanonicalProjectHashFromJson(string json)
        => CanonicalProjectHash(DoeProjectSerializer.Load(json));
}
