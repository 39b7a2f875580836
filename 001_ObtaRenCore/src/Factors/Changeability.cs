namespace ObtaRen.Core.Factors;

/// <summary>How hard a factor's setting is to change between runs (split-plot structure).</summary>
public enum Changeability
{
    Easy,
    HardToChange,
    VeryHardToChange,
}
