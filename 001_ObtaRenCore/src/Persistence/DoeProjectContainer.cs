using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObtaRen.Core.Persistence;

/// <summary>
/// Projektdateiformat „.doeprj“ — ein ZIP-Container mit Abschluss-/Integritätsmanifest.
/// Reine, UI-freie Logik: Aufbau, Öffnen und Prüfen eines Projekt-Containers.
///
/// Inhalt des Containers (alle Einträge UTF-8, deterministische Reihenfolge):
///   project.json      — Projektinhalt
///   audit/trail.jsonl  — der Audit-Trail als JSON-Lines; ohne Zeilen ist der Eintrag leer
///   manifest.json      — Metadaten, SHA256 je Eintrag;
///                       beim Schreiben erzeugt, beim Lesen zur Prüfung herangezogen
///   signature.json     — reservierter Abschluss-Block; beim Schreiben immer leer
///
/// Das Manifest ist ein Integritätsnachweis (kein Originalitätsbeweis): SHA256 ohne Schlüssel
/// lässt sich von jedem nachrechnen.
/// </summary>
public static class DoeProjectContainer
{
    /// <summary>Projektdateiformat (Nachfolger von `.doejson`).</summary>
    public const string Extension = ".doeprj";
    /// <summary>Altes Format.</summary>
    public const string LegacyExtension = ".doejson";

    /// <summary>Aktuelle Versionsziffer des Container-Formats (Manifest-Feld „formatVersion“).</summary>
    public const int FormatVersion = 1;

    /// <summary>Eintragsnamen innerhalb des Containers.</summary>
    public const string ProjectEntry = "project.json";
    public const string AuditEntry = "audit/trail.jsonl";
    public const string ManifestEntry = "manifest.json";
    public const string SignatureEntry = "signature.json";

    /// <summary>Anwendung, die das Manifest ausstellt.</summary>
    private const string ApplicationName = "ObtaRen";

    /// <summary>Obergrenze je Eintrag (256 MB); schützt beim Lesen vor entpackten Zipbomben.</summary>
    private const long MaxEntryBytes = 256L * 1024 * 1024;

    /// <summary>
    /// No byte order mark is emitted, so hashes cover exactly the text bytes and equal text gives
    /// equal hashes.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);
    private static readonly JsonSerializerOptions MetaOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Frühester im ZIP-Format darstellbarer Zeitpunkt.</summary>
    private static readonly DateTime DosEpoch = new(1980, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Projektdatei-Name (Endung .doeprj, Groß-/Kleinschreibung unabhängig)?</summary>
    public static bool IsContainerPath(string path) =>
        !string.IsNullOrEmpty(path)
        && string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Container-Signatur (ZIP „PK\x03\x04“) am Dateianfang — unterscheidet neues von altem Format.
    /// </summary>
    public static bool LooksLikeContainer(ReadOnlySpan<byte> head) =>
        head.Length >= 4 && head[0] == 'P' && head[1] == 'K' && head[2] == 0x03 && head[3] == 0x04;

    /// <summary>
    /// Projekt-Container bauen: project.json + Audit-Trail + Manifest + Signatur-Block. Einträge
    /// in fester Reihenfolge und mit fester Zeitmarke, damit keine datumsbedingten
    /// Byteunterschiede entstehen — gleicher Inhalt ergibt gleiche Bytes.
    /// </summary>
    public static byte[] Write(string projectJson, IEnumerable<string> auditLines, string author, string appVersion,
                               DateTime createdUtc)
    {
        // An unspecified Kind is taken as already UTC rather than converted from local time, so
        // the same input always yields the same stamp and bytes.
        DateTime created = createdUtc.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(createdUtc, DateTimeKind.Utc)
            : createdUtc.ToUniversalTime();

        byte[] project = Utf8.GetBytes(projectJson);
        byte[] trail = Utf8.GetBytes(JoinTrail(auditLines));

        var manifest = new ContainerManifest(
            FormatVersion: FormatVersion,
            Application: ApplicationName,
            AppVersion: appVersion,
            Author: author,
            CreatedUtc: created.ToString("o", CultureInfo.InvariantCulture),
            Entries: new[] { Describe(ProjectEntry, project), Describe(AuditEntry, trail) });

        // ZIP timestamps cannot go below 1980, so earlier creation times are clamped to the DOS
        // epoch; the manifest still records the unclamped time.
        var stamp = new DateTimeOffset(created < DosEpoch ? DosEpoch : created);
        using var ms = new MemoryStream();
        // The archive must be disposed before ToArray, because the central directory is written on
        // dispose; leaveOpen keeps the stream usable for that call.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The entry order is fixed here, so equal input produces byte-identical containers.
            AddEntry(zip, ProjectEntry, project, stamp);
            AddEntry(zip, AuditEntry, trail, stamp);
            AddEntry(zip, ManifestEntry, Serialize(manifest), stamp);
            AddEntry(zip, SignatureEntry, Serialize(EmptySignatures()), stamp);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Projekt-Container lesen: holt project.json und den Audit-Trail, prüft SHA256 des
    /// Manifests und ordnet Status zu (intakt / beschädigt / ohne Manifest).
    /// Beschädigung hindert nicht am Öffnen; das Ergebnis trägt Status und Abweichungen.
    /// Fehlt project.json ganz, gilt der Container als nicht öffenbar (`InvalidOperationException`).
    /// </summary>
    public static ContainerReadResult Read(Stream stream)
    {
        ZipArchive zip;
        try
        {
            zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException e)
        {
            throw new InvalidOperationException(
                "Projektdatei konnte nicht gelesen werden: Der Container ist beschädigt.", e);
        }

        using (zip)
        {
            // A later entry with the same normalized name overwrites an earlier one.
            var payload = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            try
            {
                foreach (var entry in zip.Entries)
                {
                    // Names ending in '/' are directory entries with no content and are not
                    // stored.
                    if (!entry.FullName.EndsWith('/'))
                        payload[Normalize(entry.FullName)] = ReadEntry(entry);
                }
            }
            catch (InvalidDataException e)
            {
                // Decompression errors surface here while entries are read, so they get their own
                // message distinct from an unreadable archive header.
                throw new InvalidOperationException(
                    "Projektdatei konnte nicht gelesen werden: Ein Bestandteil des Containers ist beschädigt.", e);
            }

            // Only project.json is mandatory; the audit trail, manifest and signature block may
            // all be absent.
            if (!payload.TryGetValue(ProjectEntry, out byte[] project))
                throw new InvalidOperationException(
                    "Projektdatei konnte nicht gelesen werden: Der Container enthält kein Projekt (project.json fehlt).");

            ContainerManifest manifest = TryReadManifest(payload);
            // Without a manifest there is nothing to compare against, so no mismatches are
            // reported and the status becomes unverified, not corrupt.
            string[] mismatches = manifest == null ? Array.Empty<string>() : Verify(manifest, payload);
            string[] trail = payload.TryGetValue(AuditEntry, out byte[] trailBytes)
                ? SplitTrail(Utf8.GetString(trailBytes))
                : Array.Empty<string>();
            ContainerIntegrityStatus status = manifest == null
                ? ContainerIntegrityStatus.LegacyOrUnverified
                : mismatches.Length == 0 ? ContainerIntegrityStatus.Verified : ContainerIntegrityStatus.Corrupt;
            return new ContainerReadResult(Utf8.GetString(project), trail, manifest, status, mismatches);
        }
    }

    /// <summary>Byte-Fassung von <see cref="Read(Stream)"/>.</summary>
    public static ContainerReadResult Read(byte[] bytes)
    {
        // The buffer is wrapped read-only and not copied; the caller's array must stay unchanged
        // during reading.
        using var ms = new MemoryStream(bytes, writable: false);
        return Read(ms);
    }

    /// <summary>SHA256 als Kleinbuchstaben-Hex — Manifest-Hash eines Eintrags.</summary>
    public static string HashOf(ReadOnlySpan<byte> content)
        => Convert.ToHexString(SHA256.HashData(content)).ToLowerInvariant();

    /// <summary>
    /// Only the manifest and signature block are excluded; every other entry name, including
    /// unknown ones, counts as payload that must be declared.
    /// </summary>
    private static bool IsPayload(string name) =>
        !string.Equals(name, ManifestEntry, StringComparison.Ordinal)
        && !string.Equals(name, SignatureEntry, StringComparison.Ordinal);

    /// <summary>
    /// Manifest prüfen: je Manifest-Eintrag muss der Container-Eintrag vorhanden sein und seine
    /// SHA256 treffen; ein Container-Eintrag ohne Manifest-Zeile gilt als nicht registriert.
    /// Rückgabe: Namen mit Abweichung, deterministisch geordnet.
    /// </summary>
    private static string[] Verify(ContainerManifest manifest, Dictionary<string, byte[]> payload)
    {
        var problems = new List<string>();
        var declared = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in manifest.Entries ?? Array.Empty<ContainerEntryHash>())
        {
            string name = entry?.Name;
            // Manifest lines with a null or empty name are skipped and are neither checked nor
            // counted as declared.
            if (name == null || name.Length == 0) continue;
            declared.Add(name);
            // A declared entry that is missing from the container is reported like a hash
            // mismatch. Hex case is ignored, so "AB12" and "ab12" both match.
            if (!payload.TryGetValue(name, out byte[] content)
                || !string.Equals(HashOf(content), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                problems.Add(name);
        }
        // A second pass catches entries present in the container but absent from the manifest;
        // manifest.json and signature.json are excluded because they are not hashed.
        foreach (var name in payload.Keys)
            if (IsPayload(name) && !declared.Contains(name))
                problems.Add(name);
        // Ordinal sorting gives a stable order: for example "audit/trail.jsonl" comes before
        // "project.json" regardless of archive order.
        problems.Sort(StringComparer.Ordinal);
        return problems.ToArray();
    }

    /// <summary>Manifest aus dem Container-Inhalt holen; fehlt es oder ist unbrauchbar, <c>null</c>.</summary>
    private static ContainerManifest TryReadManifest(Dictionary<string, byte[]> payload)
    {
        if (!payload.TryGetValue(ManifestEntry, out byte[] ciph)) return null;
        try
        {
            var manifest = JsonSerializer.Deserialize<ContainerManifest>(Utf8.GetString(ciph), MetaOptions);
            // A manifest that parses but has no entries list is treated as missing, so the file
            // reads as unverified instead of verified with nothing to check.
            return manifest?.Entries == null ? null : manifest;
        }
        catch (JsonException) { return null; }
    }

    private static ContainerEntryHash Describe(string name, byte[] content)
        => new ContainerEntryHash(name, HashOf(content), content.Length);

    private static ContainerSignatureBlock EmptySignatures()
        => new ContainerSignatureBlock(FormatVersion: 1, Signatures: Array.Empty<ContainerSignature>());

    private static byte[] Serialize<T>(T value) => Utf8.GetBytes(JsonSerializer.Serialize(value, MetaOptions));

    private static void AddEntry(ZipArchive zip, string name, byte[] content, DateTimeOffset stamp)
    {
        ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        entry.LastWriteTime = stamp; // feste Zeitmarke: byte-identischer Container
        using Stream s = entry.Open();
        s.Write(content, 0, content.Length);
    }

    private static byte[] ReadEntry(ZipArchiveEntry entry)
    {
        // Oversized entries fail with InvalidOperationException, which is not wrapped by the
        // InvalidDataException handler in Read.
        if (entry.Length > MaxEntryBytes)
            throw new InvalidOperationException(
                $"Projektdatei konnte nicht gelesen werden: Der Eintrag {entry.FullName} ist unplausibel groß.");
        using Stream s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Backslash separators are turned into '/', so "audit\trail.jsonl" is found under AuditEntry.
    /// </summary>
    private static string Normalize(string name) => name.Replace('\\', '/');

    private static string JoinTrail(IEnumerable<string> lines)
    {
        StringBuilder sb = new();
        foreach (string line in lines)
            if (!string.IsNullOrWhiteSpace(line)) sb.Append(line).Append('\n');
        return sb.ToString();
    }

    private static string[] SplitTrail(string text)
    {
        // A trailing '\r' is trimmed so CRLF trails read the same as LF, and empty lines,
        // including the one after the final '\n', are discarded.
        return !string.IsNullOrEmpty(text)
            ? System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(
                    text.Split('\n'), l => l.TrimEnd('\r')), l => l.Length > 0))
            : System.Array.Empty<string>();
    }
}
