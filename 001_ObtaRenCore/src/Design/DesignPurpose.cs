namespace ObtaRen.Core.Design;

/// <summary>What an experiment is for; the design classes are offered per purpose.</summary>
public enum DesignPurpose
{
    Screening,
    Rsm,
    Validation,
    Robust,
}
