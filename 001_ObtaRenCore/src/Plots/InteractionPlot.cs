namespace ObtaRen.Core.Plots;
/// <summary>
/// One axis of an interaction plot: a factor name plus the two numeric levels the plot is swept over.
/// </summary>
/// <param name="Index">The factor's column position in the design sheet.</param>
/// <param name="Name">The factor's resolved short name.</param>
/// <param name="Low">The axis's low level.</param>
/// <param name="High">The axis's high level.</param>
public sealed record InteractionAxis(int Index, string Name, double Low, double High)
{
    /// <summary>
    /// A coded axis, low = −1, high = +1.
    /// </summary>
    /// <param name="index">The factor's column position.</param>
    /// <param name="name">The factor's resolved short name.</param>
    /// <returns>An axis from −1 to +1 at the given factor.</returns>
    public static InteractionAxis Coded(int index, string name) => new(index, name, -1, +1);
}
/// <summary>
/// One labelled level of a categorical factor, with its coded value.
/// </summary>
/// <param name="Coded">This level's coded value.</param>
/// <param name="Label">This level's human-readable label.</param>
public sealed record InteractionLevel(double Coded, string Label);
/// <summary>
/// One drawable sample of an interaction-plot evaluation: the swept axis's value, the model's prediction
/// there, and (when supplied) the interval band around it.
/// </summary>
/// <param name="X">The swept axis's value.</param>
/// <param name="Fit">The model's point prediction at <paramref name="X"/>.</param>
/// <param name="CiLower">The interval's lower bound (NaN when no interval was supplied).</param>
/// <param name="CiUpper">The interval's upper bound (NaN when no interval was supplied).</param>
public sealed record InteractionPoint(double X, double Fit, double CiLower, double CiUpper)
{
    /// <summary>True when both interval bounds are finite, i.e. the caller supplied them.</summary>
    public bool HasInterval => double.IsFinite(CiLower) && double.IsFinite(CiUpper);
}
/// <summary>
/// One run of the experiment as it appears on an interaction plot. <paramref name="OffSlice"/> marks a run
/// whose swept-axis factor isn't at that axis's low/high level.
/// </summary>
/// <param name="RunNumber">The run's number.</param>
/// <param name="X">The swept axis's value for this run.</param>
/// <param name="Observed">The run's measured response.</param>
/// <param name="OffSlice">True when this run doesn't sit on either end of the swept axis.</param>
public sealed record InteractionObservation(int RunNumber, double X, double Observed, bool OffSlice);
