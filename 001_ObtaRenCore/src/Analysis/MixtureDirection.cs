namespace ObtaRen.Core.Analysis;

/// <summary>The direction along which a mixture trace moves a component.</summary>
public enum MixtureDirection
{
    Piepel,
}
