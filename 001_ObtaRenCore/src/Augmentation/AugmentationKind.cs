namespace ObtaRen.Core.Augmentation;

/// <summary>The kind of an augmentation.</summary>
public enum AugmentationKind
{
    None,
    FoldOver,
    Axial,
    Optimal,
}
