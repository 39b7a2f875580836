namespace ObtaRen.Core.Analysis;

/// <summary>The Taguchi signal-to-noise objective.</summary>
public enum SnrObjective
{
    NominalIsBest,
    SmallerIsBetter,
    LargerIsBetter,
}
