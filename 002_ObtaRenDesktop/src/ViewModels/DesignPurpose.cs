namespace ObtaRen.Desktop.ViewModels;

/// <summary>What the experiment is for; the design classes are offered beneath their purposes.</summary>
public enum DesignPurpose
{
    Screening,
    Rsm,
    Robust,
    Validation,
}
