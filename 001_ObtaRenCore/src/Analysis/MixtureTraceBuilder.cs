using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// The mixture trace plot: sweep each component across the range it can
/// reach, move it, let the rule's <em>direction</em> rebalance the others,
/// read the curve off the fitted mixture model.
/// </summary>
public static class MixtureTraceBuilder
{
    /// <summary>Sweep every mixture component across the range it can reach
    /// from the reference blend, rebalancing the other components by
    /// <paramref name="direction"/>; the response axis uses the fitted
    /// model.</summary>
    public static MixtureTracePlot Build(RsmModelFit fit, IReadOnlyList<Factor> factors,
                                         IReadOnlyList<double> reference,
                                         MixtureDirection direction = MixtureDirection.Piepel,
                                         int points = 41)
    {
        ArgumentNullException.ThrowIfNull(fit); ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(reference);

        var indices = MixtureBlend.ComponentIndices(factors);
        if (indices.Count < 2) { throw new ArgumentException("A trace plot needs at least two mixture components.", nameof(factors)); }
        // At least two samples are needed to draw a curve, so smaller requests are raised to two.
        if (points < 2) { points = 2; }

        var curves = new List<MixtureTraceCurve>(indices.Count);
        foreach (int moved in indices)
        {
            // The sweep range is computed once from the reference blend, so every sample starts
            // from the same composition, not from the previous sample.
            var (SweepMin, SweepMax) = MixtureBlend.ReachableRange(
                reference, factors, indices, moved, direction);

            double centre   = reference[moved];
            var samples     = SamplesAround(SweepMin, centre, SweepMax, points);
            var sourceShift = new double[samples.Count];
            var response    = new double[samples.Count];
            var source      = new double[samples.Count];
            for (int p = 0; p < samples.Count; p++)
            {
                // Rebalance may clamp the requested value, so the plotted source is read back from
                // the point rather than taken from samples.
                var point = MixtureBlend.Rebalance(reference, factors, indices, moved, samples[p], direction);
                source[p]      = point[moved];
                // Relative to the reference composition of the swept factor,
                // so the axis reads by how far each component has been moved.
                sourceShift[p] = point[moved] - centre;
                // The response is predicted at the full rebalanced blend, so it reflects the
                // partners' shifts as well as the moved component.
                response[p]    = fit.Predict(point);
            }
            curves.Add(new MixtureTraceCurve(factors[moved].Name, sourceShift, source, response));
        }

        return new MixtureTracePlot(curves, reference.ToArray(), direction);
    }

    /// <summary>Evenly spaced values from <paramref name="min"/> to
    /// <paramref name="max"/> that always include <paramref name="centre"/>,
    /// so "0 on the axis" sits exactly at the reference composition rather
    /// than somewhere between two samples.</summary>
    private static IReadOnlyList<double> SamplesAround(double min, double centre, double max, int points)
    {
        // An empty or degenerate range yields the centre alone, and the curve becomes a single
        // point.
        if (!(max > min)) { return new[] { centre }; }
        centre = Math.Clamp(centre, min, max);
        // The share of the samples below the centre is proportional to where
        // the centre sits in the range, so the samples stay evenly spaced in
        // the unit actually plotted (|shift|). Splitting `points` evenly
        // between the two sides would crowd half the curve onto a fifth of
        // the range and draw it with corners.
        int below = (int)Math.Round((points - 1) * (centre - min) / (max - min));
        below = Math.Clamp(below, 0, points - 1);
        int above = (points - 1) - below;
        var list = new List<double>(points);
        // When below is 0 this loop does not run, so there is no division by zero; the same holds
        // for above in the later loop.
        for (int i = 0; i < below; i++) { list.Add(min + (centre - min) * i / below); }
        list.Add(centre);
        for (int i = 1; i <= above; i++)  { list.Add(centre + (max - centre) * i / above); }
        return list;
    }

    /// <summary>Equal parts of every mixture component from its lower bound,
    /// closed to sum 1: the composition a trace sweep starts from before any
    /// blend is supplied. Non-mixture coordinates are left at 0.</summary>
    public static double[] Centroid(IReadOnlyList<Factor> factors)
    {
        ArgumentNullException.ThrowIfNull(factors);
        var indices = MixtureBlend.ComponentIndices(factors);
        var point = new double[factors.Count];
        for (int i = 0; i < factors.Count; i++)
        { point[i] = factors[i] is MixtureComponent mc ? mc.Lower : 0; }

        double drift = 1 - indices.Sum(i => point[i]);
        // Only a positive shortfall is spread; when the lower bounds already sum to one or more,
        // the point is left at the lower bounds and may not sum to one.
        if (indices.Count > 0 && drift > 0)
        { foreach (int i in indices) { point[i] += drift / indices.Count; } }
        return point;
    }

    /// <summary>Response range of every curve, largest first.</summary>
    public static IReadOnlyList<(string Component, double Span)> EffectSpans(MixtureTracePlot plot)
    {
        ArgumentNullException.ThrowIfNull(plot);
        return plot.Curves
                   .Select(c => (c.ComponentName, Span: c.Response.Max() - c.Response.Min()))
                   .OrderByDescending(x => x.Span)
                   .ToList();
    }
}
