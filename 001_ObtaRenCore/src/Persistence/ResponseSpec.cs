namespace ObtaRen.Core.Persistence
{
    /// <summary>A response and its optimisation goal as saved in the project file.</summary>
    /// <param name="Name">The response name.</param>
    /// <param name="Goal">The goal's name (Maximize, Minimize, Target).</param>
    /// <param name="Target">The target value of a Target goal.</param>
    /// <param name="Lower">The lower desirability bound, or null.</param>
    /// <param name="Upper">The upper desirability bound, or null.</param>
    /// <param name="Importance">The response's weight in the overall desirability.</param>
    /// <param name="WeightS">The shape weight below the target (or of the single ramp).</param>
    /// <param name="WeightT">The shape weight above the target.</param>
    public sealed record ResponseSpec(
        string Name,
        string Goal,
        double? Target = null,
        double? Lower = null,
        double? Upper = null,
        double Importance = 1,
        double WeightS = 1,
        double WeightT = 1);
}
