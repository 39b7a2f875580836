namespace ObtaRen.Core.Import;

/// <summary>A factor of an imported Design-Expert study.</summary>
/// <param name="Name">The factor name.</param>
/// <param name="Unit">The unit, or empty.</param>
/// <param name="Kind">The factor type as the file names it (Numeric, Categorical, Mixture).</param>
/// <param name="Changes">How hard the factor is to change (Easy, Hard, VeryHard), or null when the file does not say.</param>
/// <param name="CoreFactor">The factor as the core models it.</param>
public sealed record ImportedFactor(string Name, string Unit, string Kind, string? Changes, ObtaRen.Core.Factors.Factor CoreFactor);
