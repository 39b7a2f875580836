namespace ObtaRen.Core.Plots;

/// <summary>One contrast at a specific model order, ready to be drawn as a bar.</summary>
public sealed record EffectEstimate(string Label, double Effect, double TStatistic, double PValue)
{
    /// <summary>
    /// Absolute effect magnitude; the quantity a half-normal plot is built on.
    /// Signedness is recoverable afterwards from the sign of <see cref="Effect"/>.
    /// </summary>
    public double Magnitude => Math.Abs(Effect);

    /// <summary>False for aliased (NaN) or inestimable contrasts.</summary>
    public bool IsEstimable => double.IsFinite(Effect);
}

/// <summary>
/// One point of the half-normal plot. X is the half-normal quantile, Y is the
/// magnitude |effect|. The point is purely diagnostic: <see cref="IsActive"/>
/// records the *reference* fit, while the *current* selection travels
/// separately on <see cref="HalfNormalPlotData"/>, because the selection
/// mutates far more often than the data.
/// </summary>
public sealed record HalfNormalPoint(
    string Label,
    double Effect,
    double Magnitude,
    int Rank,
    double Probability,
    double Quantile,
    bool IsActive);

/// <summary>
/// Everything the view needs to draw one half-normal plot and mediate on it.
/// Built once per fit outside the view; everything here is already normalised
/// to the half-normal scale.
/// </summary>
/// <param name="Points">Every candidate effect for the response, ordered by ascending magnitude.</param>
/// <param name="Scale">The Lenth scale for the response.</param>
/// <param name="ReferenceSlope">Slope of the reference line.</param>
/// <param name="ResponseName">Response the points belong to, for the plot title.</param>
public sealed record HalfNormalPlotData(
    IReadOnlyList<HalfNormalPoint> Points,
    Analysis.LenthScale Scale,
    double ReferenceSlope,
    string ResponseName)
{
    /// <summary>
    /// Labels currently held as active. Null for a just-fitted response, where
    /// <see cref="IsSelected"/> falls back to <see cref="HalfNormalPoint.IsActive"/>
    /// instead. That fallback is what lets a plot render before any selection
    /// has been made.
    /// </summary>
    public IReadOnlySet<string>? Selected { get; init; }

    /// <summary>True when this point is currently selected.</summary>
    public bool IsSelected(HalfNormalPoint point)
    {
        // A null point throws here, before either branch dereferences it.
        ArgumentNullException.ThrowIfNull(point);
        // An empty set is not null, so it means nothing is selected and every point reads as
        // unselected even when IsActive is true. Label matching uses the comparer the set was
        // built with, which need not be the ordinal one ProposedLabels uses.
        return Selected is not null ? Selected.Contains(point.Label) : point.IsActive;
    }

    /// <summary>Label of the point at a candidate-plot index, or null when out of range.</summary>
    public string? LabelAt(int index)
    {
        // Both bounds are checked so that a stale or negative index, such as -1 or Points.Count,
        // yields null rather than throwing. With no points, every index yields null.
        if (index < 0 || index >= Points.Count) return null;
        // Indices follow the ascending-magnitude order, so index 0 is the smallest effect and
        // Points.Count - 1 is the point MaxMagnitude reads.
        return Points[index].Label;
    }

    /// <summary>
    /// Magnitude at which the plot should open its Y axis. NaN when there are
    /// no points.
    /// </summary>
    /// <remarks>
    /// Taken from the largest point so that changing the selection never
    /// rescales the image. Takes the last element instead of re-sorting because
    /// <see cref="Points"/> is already ordered ascending by magnitude.
    /// </remarks>
    public double MaxMagnitude => Points.Count > 0 ? Points[^1].Magnitude : double.NaN;

    /// <summary>
    /// Every point flagged as active, ordered by descending magnitude.
    /// </summary>
    /// <remarks>
    /// This is a *proposal* and deliberately ignores <see cref="Selected"/>:
    /// folding the current selection in would make the answer depend on
    /// prior interaction.
    /// </remarks>
    public IReadOnlyList<HalfNormalPoint> ActiveEffects =>
        [.. Points.Where(p => p.IsActive).Reverse()];

    /// <summary>
    /// The unedited proposal, as labels, reproducible from the points alone.
    /// </summary>
    public IReadOnlySet<string> ProposedLabels =>
        Points.Where(p => p.IsActive).Select(p => p.Label).ToHashSet(StringComparer.Ordinal);
}
