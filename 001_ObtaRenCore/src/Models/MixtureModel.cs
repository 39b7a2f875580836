namespace ObtaRen.Core.Models;

/// <summary>Scheffé mixture models, in increasing order (each holds the terms of the ones before).</summary>
public enum MixtureModel
{
    Linear,
    Quadratic,
    SpecialCubic,
    FullCubic,
    FourthOrderCornell,
}
