using ObtaRen.Core.Analysis;
using MathNet.Numerics.Distributions;

namespace ObtaRen.Core.Plots;

/// <summary>Lenth's Half-Normal plot: sort effect magnitudes ascending,
/// pair them with half-normal plotting positions, and mark as active
/// anything beyond the Lenth margin of error — see
/// <see cref="LenthPse"/>.</summary>
public static class HalfNormalPlotBuilder
{
    /// <param name="effects">Effect estimates. Null and non-estimable entries
    /// (see <see cref="EffectEstimate.IsEstimable"/>) are skipped.</param>
    /// <param name="responseName">Name of the response carried into the plot data.</param>
    /// <param name="alpha">Two-sided significance level for the margin of error.</param>
    public static HalfNormalPlotData Build(
        IReadOnlyList<EffectEstimate> effects,
        string responseName,
        double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(effects);
        ArgumentNullException.ThrowIfNull(responseName);

        var usable = effects
            .Where(e => e is not null && e.IsEstimable)
            .ToList();
        // PSE is computed from the estimable effects only, so skipped entries do not shrink the
        // scale.
        LenthScale scale = LenthPse.Compute(
            usable.Select(e => e.Effect).ToList(), alpha);

        int m = usable.Count;
        // With no usable effects the result has no points and a NaN slope, but it still carries
        // the scale.
        if (m == 0)
        {
            return new HalfNormalPlotData(
                Array.Empty<HalfNormalPoint>(), scale, double.NaN, responseName);
        }

        // Ties keep a stable, reproducible order via the term label.
        var ordered = usable
            .OrderBy(e => e.Magnitude)
            .ThenBy(e => e.Label, StringComparer.Ordinal)
            .ToList();

        var points = new List<HalfNormalPoint>(m);
        for (int i = 0; i < m; i++)
        {
            EffectEstimate effect = ordered[i];
            // Half-Normal plotting positions: Φ⁻¹((1 + pᵢ) / 2)
            // with pᵢ = (i + 0.5) / m.
            double position = (i + 0.5) / m;
            double quantile = Normal.InvCDF(0.0, 1.0, (1.0 + position) / 2.0);
            // When the Lenth scale is unusable, no effect is flagged as active.
            bool active = scale.IsUsable && effect.Magnitude > scale.MarginOfError;
            points.Add(new HalfNormalPoint(
                effect.Label,
                effect.Effect,
                effect.Magnitude,
                i,
                100.0 * position,
                quantile,
                active));
        }

        return new HalfNormalPlotData(
            points,
            scale,
            ReferenceSlope(points, scale),
            responseName);
    }

    /// <summary>Builds the plot from the effect estimates of a fit.</summary>
    public static HalfNormalPlotData FromFit(
        RsmModelFit fit,
        string responseName,
        EffectScale scale = EffectScale.Factorial,
        double alpha = 0.05)
    {
        return Build(EffectEstimates.FromFit(fit, scale), responseName, alpha);
    }

    /// <summary>Least-squares slope through the origin over the
    /// non-active points, in magnitude coordinates (magnitude =
    /// slope × standard normal quantile). Falls back to the PSE
    /// when fewer than two points are non-active.</summary>
    private static double ReferenceSlope(
        IReadOnlyList<HalfNormalPoint> points,
        LenthScale scale)
    {
        // Active effects are excluded so that large effects do not pull the noise line.
        var smallest = points.Where(p => !p.IsActive).ToList();
        if (smallest.Count < 2)
        {
            return scale.IsUsable ? scale.Pse : double.NaN;
        }

        double numerator = 0.0;
        double denominator = 0.0;
        foreach (HalfNormalPoint point in smallest)
        {
            numerator += point.Quantile * point.Magnitude;
            denominator += point.Quantile * point.Quantile;
        }

        // All chosen quantiles are positive, so a zero denominator should not occur, but it is
        // guarded with NaN anyway.
        return denominator > 0.0 ? numerator / denominator : double.NaN;
    }
}
