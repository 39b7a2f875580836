namespace ObtaRen.Core.Plots;

/// <summary>"Nice" axis tick placement. Pure geometry — no
/// dependencies, so it lives apart from the plot builders and is usable
/// by the platform renderers too.</summary>
public static class AxisTicks
{
    /// <summary>Evenly spaced ticks at a 1/2/5 × 10ᵏ step covering
    /// <paramref name="min"/>..<paramref name="max"/> (aims for
    /// <paramref name="target"/> ticks). Degenerate or non-finite input
    /// falls back to just the two bounds.</summary>
    public static IReadOnlyList<double> Nice(double min, double max, int target = 5)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min || target < 2)
        {
            return new[] { min, max };
        }

        // For example, min 0, max 7 and target 5 give a raw step of 1.75, rounded up to 2, so the
        // ticks are 0, 2, 4, 6.
        double step = NiceStep((max - min) / (target - 1));
        var ticks = new List<double>(target + 2);
        // Round to the step grid to strip floating noise (0.30000000000000004).
        // The relative epsilon guards an endpoint that lands a few ulps short
        // of its grid multiple by the accumulating `+= step` walk.
        double epsilon = step * 1e-9;
        for (double v = Math.Ceiling((min - epsilon) / step) * step; v <= max + epsilon; v += step)
        {
            ticks.Add(Math.Round(v / step) * step);
        }

        // Only one grid multiple can fall in the range when the step outgrows it, so the bounds
        // are returned instead.
        return ticks.Count >= 2 ? ticks : new[] { min, max };
    }

    /// <summary>1, 2, or 5 × 10ᵏ rounded up to the next.</summary>
    private static double NiceStep(double raw)
    {
        // Log10 is undefined for zero or negative values, so 1 is returned.
        if (raw <= 0 || !double.IsFinite(raw))
        {
            return 1.0;
        }

        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double fraction = raw / magnitude;
        // For example, raw 0.3 has magnitude 0.1 and fraction 3, which rounds up to 5, giving 0.5;
        // a fraction above 5 becomes 10, the next decade.
        double niceFraction = fraction <= 1.0 ? 1.0
            : fraction <= 2.0 ? 2.0
            : fraction <= 5.0 ? 5.0
            : 10.0;
        return niceFraction * magnitude;
    }
}
