namespace ObtaRen.Core.Persistence
{
    /// <summary>A factor as saved in the project file.</summary>
    /// <param name="Name">The factor name.</param>
    /// <param name="Type">The factor type's name (Continuous, Categorical, DiscreteNumeric, Mixture, …).</param>
    /// <param name="Min">The low end in natural units (a mixture component's lower share).</param>
    /// <param name="Max">The high end in natural units (a mixture component's upper share).</param>
    /// <param name="LevelsText">The comma-separated levels of a categorical or discrete factor.</param>
    /// <param name="Changeability">The name of the factor's Changeability (Easy, HardToChange, VeryHardToChange), or null for easy.</param>
    public sealed record FactorSpec(
        string Name,
        string Type,
        double Min,
        double Max,
        string LevelsText = "",
        string? Changeability = null);
}
