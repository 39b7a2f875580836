namespace ObtaRen.Core.Generators;

/// <summary>Options for <see cref="DsdGenerator"/>.</summary>
public sealed record DsdOptions
{
    /// <summary>Extra replicates at the center point. Default 0.</summary>
    public int ExtraCenterPoints { get; init; }

    /// <summary>Extra model points. Default 0.</summary>
    public int ExtraModelPoints { get; init; }

    /// <summary>Extra lack-of-fit points. Default 0.</summary>
    public int ExtraLackOfFitPoints { get; init; }

    /// <summary>Random seed. Default 0.</summary>
    public int Seed { get; init; }
}
