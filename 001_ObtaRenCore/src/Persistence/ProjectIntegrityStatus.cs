namespace ObtaRen.Core.Persistence;

/// <summary>The result of checking a loaded project's integrity.</summary>
public enum ProjectIntegrityStatus
{
    Valid,
    Invalid,
    TrustedLegacyWithoutIntegrity,
    Tampered,
}
