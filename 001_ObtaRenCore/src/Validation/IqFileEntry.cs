namespace ObtaRen.Core.Validation;

/// <summary>
/// SHA-256 fingerprint of one file shipped as part of the validation
/// package. Recording these allows an IQ (Installation Qualification)
/// review to detect any post-delivery tampering by re-hashing the same
/// files and comparing.
/// </summary>
public sealed record IqFileEntry(
    /// <summary>Path relative to the package root (e.g. "ObtaRen.Core.dll").</summary>
    string RelativePath,
    /// <summary>File size on disk in bytes.</summary>
    long SizeBytes,
    /// <summary>SHA-256 hex digest of the file contents.</summary>
    string Sha256);
