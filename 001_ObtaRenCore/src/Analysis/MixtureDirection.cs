namespace ObtaRen.Core.Analysis;

/// <summary>The direction along which a mixture trace moves a component.</summary>
public enum MixtureDirection
{
    /// <summary>The others give up or take up mass by their free headroom above their lower bounds.</summary>
    Piepel,

    /// <summary>The others keep their proportions to one another (a proportional release).</summary>
    Cox,
}
