namespace ObtaRen.Core.Generators;

/// <summary>The shape of a central composite design.</summary>
public enum CcdType
{
    /// <summary>Circumscribed: corners at ±1, axial points at ±α.</summary>
    Rotatable,

    /// <summary>Axial points on the faces (α = 1).</summary>
    FaceCentered,

    /// <summary>Axial points at ±1, the factorial part scaled down by 1/α.</summary>
    Inscribed,
}
