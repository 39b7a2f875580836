namespace ObtaRen.Core.Augmentation;

/// <summary>Where the axial (star) points go.</summary>
public enum AxialPlacement
{
    /// <summary>α = nF^¼, the rotatable distance.</summary>
    Rotatable,

    /// <summary>α = 1, on the cube faces.</summary>
    FaceCentered,

    /// <summary>α given in the options.</summary>
    Custom,
}
