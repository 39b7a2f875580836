namespace ObtaRen.Core.Simulation;

/// <summary>The distribution of a simulated input's variation.</summary>
public enum InputDistribution
{
    Normal,
    Uniform,
}
