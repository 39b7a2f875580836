using System.Collections.Generic;

namespace ObtaRen.Core.Persistence;

/// <summary>
/// Immutable container manifest.
/// Entries list SHA-256 of manifest-listed <em>payload</em> entries.
/// </summary>
public sealed record ContainerManifest(
    int FormatVersion,
    string Application,
    string AppVersion,
    string Author,
    string CreatedUtc,
    IReadOnlyList<ContainerEntryHash> Entries);

/// <summary>
/// Container bytes together with the audit entry recorded for the save.
/// </summary>
public sealed record ProjectContainerPayload(byte[] Bytes, ObtaRen.Core.Audit.AuditEntry SaveEntry);

/// <summary>
/// Parsed container with its integrity evaluation.
/// </summary>
/// <param name="ProjectJson">Payload project JSON text.</param>
/// <param name="AuditLines">Payload audit lines.</param>
/// <param name="Manifest">Parsed manifest.</param>
/// <param name="Status">Integrity evaluation outcome.</param>
/// <param name="ChangedEntries">Human-readable checksum mismatch descriptions.</param>
public sealed record ContainerReadResult(
    string ProjectJson,
    IReadOnlyList<string> AuditLines,
    ContainerManifest Manifest,
    ContainerIntegrityStatus Status,
    IReadOnlyList<string> ChangedEntries);
