namespace ObtaRen.Core.Plots;

/// <summary>
/// One line of the interaction plot: the response against the X factor
/// within one level of the trace factor, sampled at each X level.
/// </summary>
/// <remarks>
/// The trace carries both the fitted line and the raw observations, so the
/// slope (<see cref="Slope"/>) is read from the fitted points rather than
/// refitted by the renderer.
/// </remarks>
public sealed record InteractionTrace(
    InteractionLevel Level,
    IReadOnlyList<InteractionPoint> Points,
    IReadOnlyList<InteractionObservation> Observations)
{
    /// <summary>
    /// Rise of the fitted line over X, in response units per X unit, taken
    /// between the first and last point. The sign is the trace's direction and
    /// the magnitude against the other traces is the interaction.
    /// <see cref="double.NaN" /> when the fit has no span.
    /// </summary>
    public double Slope
    {
        get
        {
            if (Points.Count < 2)
            {
                return double.NaN;
            }
            // Only the end points are used; points between them never change the slope.
            var span = Points[^1].X - Points[0].X;
            // A zero or NaN span yields NaN rather than infinity. Points (1, 10) and (3, 14) give
            // (14 - 10) / 2 = 2.
            return Math.Abs(span) > 0 ? (Points[^1].Fit - Points[0].Fit) / span : double.NaN;
        }
    }
}
