namespace ObtaRen.Core.Persistence;

/// <summary>The result of checking a project container's entry hashes and signature.</summary>
public enum ContainerIntegrityStatus
{
    Verified,
    LegacyOrUnverified,
    Corrupt,
    Tampered,
}
