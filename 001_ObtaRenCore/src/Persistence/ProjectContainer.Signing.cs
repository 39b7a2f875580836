using System.Collections.Generic;

namespace ObtaRen.Core.Persistence;

/// <summary>
/// Detached container signature block.
/// </summary>
public sealed record ContainerSignatureBlock(int FormatVersion, IReadOnlyList<ContainerSignature> Signatures);

/// <summary>Single container signature over manifest SHA-256.</summary>
public sealed record ContainerSignature(
    string Signer,
    string SignedUtc,
    string Meaning,
    string Algorithm,
    string ManifestSha256,
    string Value);
