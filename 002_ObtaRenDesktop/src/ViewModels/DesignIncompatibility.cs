namespace ObtaRen.Desktop.ViewModels;

/// <summary>Why the factors do not fit a design class.</summary>
public enum DesignIncompatibility
{
    MixtureNeedsSimplex,
    RequiresContinuous,
    RequiresMixture,
    RequiresMixtureAndProcess,
}
