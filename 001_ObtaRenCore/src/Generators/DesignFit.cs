namespace ObtaRen.Core.Generators;

/// <summary>Whether a factor set fits a generator (<see cref="DesignCapabilities.Check"/>).</summary>
public enum DesignFit
{
    Ok,
    TooFewFactors,
    UnsupportedFactorType,
    TooFewContinuousAxes,
}
