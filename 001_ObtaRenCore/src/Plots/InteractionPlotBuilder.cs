using ObtaRen.Core.Analysis;

namespace ObtaRen.Core.Plots;

/// <summary>
/// Builds the <b>interaction plot</b> for a fitted response model. It draws one line per discrete
/// level of the trace factor, showing the fitted response over the swept x axis, with a band of
/// intervals around it. Parallel lines mean no interaction; crossing lines mean there is one.
///
/// <para>Pure and UI-free: the two factors that are plotted carry their own settings, and every other
/// factor is held at the given point. The caller supplies the prediction function.</para>
/// </summary>
public static class InteractionPlotBuilder
{
    /// <summary>Two coded settings within this distance of each other count as the same setting.</summary>
    public const double LevelTolerance = 1e-6;

    /// <summary>Default number of points per level line.</summary>
    public const int DefaultResolution = 25;

    /// <summary>
    /// Builds the plot from a prediction function over full coded factor vectors.
    /// </summary>
    /// <param name="predict">
    /// Predicts with an interval at a coded factor vector. The vector has one entry per model factor,
    /// in the model's order.
    /// </param>
    /// <param name="factorCount">How many factors the fit has.</param>
    /// <param name="heldPoint">
    /// Where the other factors rest. The entries of the swept and the traced factor are ignored, and
    /// missing entries count as 0.
    /// </param>
    /// <param name="xAxis">The swept factor.</param>
    /// <param name="traceIndex">The traced factor's index in the model's factor order.</param>
    /// <param name="traceName">The traced factor's name (the legend title).</param>
    /// <param name="traceLevels">One line per entry. At least 2 are needed.</param>
    /// <param name="responseName">The response, for the labels.</param>
    /// <param name="resolution">Points per line, at least 2.</param>
    /// <param name="codedRuns">
    /// Every run of the design in coded form, in the model's factor order. This is optional: leave it
    /// null to draw the lines without measured points. Runs that do not sit on a traced level are not
    /// drawn.
    /// </param>
    /// <param name="observed">
    /// The response each of those runs measured, in the same order as <paramref name="codedRuns"/>.
    /// </param>
    /// <exception cref="ArgumentException">No span on the swept axis, fewer than two levels, the two
    /// factors clash or lie outside the fit, or two levels share a setting.</exception>
    public static InteractionPlotData Build(
        Func<IReadOnlyList<double>, RsmPrediction> predict,
        int factorCount,
        IReadOnlyList<double> heldPoint, InteractionAxis xAxis,
        int traceIndex, string traceName, IReadOnlyList<InteractionLevel> traceLevels,
        string responseName, int resolution = DefaultResolution,
        IReadOnlyList<double[]>? codedRuns = null, IReadOnlyList<double>? observed = null)
    {
        ArgumentNullException.ThrowIfNull(predict);
        ArgumentNullException.ThrowIfNull(heldPoint);
        ArgumentNullException.ThrowIfNull(traceName);
        ArgumentNullException.ThrowIfNull(responseName);
        Validate(factorCount, xAxis, traceIndex, traceLevels);

        // Fewer than two points would make steps - 1.0 zero below. With 25 steps over -1..1, step
        // 12 lands on x = -1 + 2*12/24 = 0.
        var steps = Math.Max(2, resolution);
        // The slice is a private copy, so the caller's heldPoint is never written to. Entries past
        // its end become 0.
        var slice = new double[factorCount];
        for (var i = 0; i < factorCount; i++)
        {
            slice[i] = i < heldPoint.Count ? heldPoint[i] : 0.0;
        }

        // At least two levels are guaranteed by Validate, so there are always two or more traces.
        var traces = new List<InteractionTrace>(traceLevels.Count);
        var ymin = double.PositiveInfinity;
        var ymax = double.NegativeInfinity;
        var haveAllIntervals = true;
        foreach (var level in traceLevels)
        {
            var points = new List<InteractionPoint>(steps);
            var allIntervals = true;
            for (var step = 0; step < steps; step++)
            {
                // Step 0 gives exactly Low and step steps-1 gives exactly High, so the line spans
                // the whole axis.
                var x = xAxis.Low + ((xAxis.High - xAxis.Low) * step) / (steps - 1.0);
                // The same array is reused and overwritten for every call. The swept and traced
                // entries are set on each step, so no value leaks from the previous level.
                slice[xAxis.Index] = x;
                slice[traceIndex] = level.Coded;
                // predict receives the shared slice itself. A kept reference will see later
                // overwrites.
                var prediction = predict(slice);
                var point = new InteractionPoint(x, prediction.Fit, prediction.CiLower, prediction.CiUpper);
                points.Add(point);
                // A single point without an interval marks the whole line as having none.
                allIntervals &= point.HasInterval;
                // The y range covers the fit, both bounds and the measured values. Non-finite
                // values are dropped inside Track.
                Track(ref ymin, ref ymax, point.Fit);
                Track(ref ymin, ref ymax, point.CiLower);
                Track(ref ymin, ref ymax, point.CiUpper);
            }

            haveAllIntervals &= allIntervals;
            // The slice still holds the last swept x and this level in those two entries.
            // Observations skips exactly those indices, so only the held entries are compared.
            var observations = Observations(codedRuns, observed, xAxis, traceIndex, level, slice, factorCount);
            foreach (var observation in observations)
            {
                Track(ref ymin, ref ymax, observation.Observed);
            }

            traces.Add(new InteractionTrace(level, points, observations));
        }

        // If no finite value was seen, the bounds stay at ±infinity and are reported as NaN
        // instead.
        var finite = double.IsFinite(ymin) && double.IsFinite(ymax);
        return new InteractionPlotData(traces, xAxis, traceName, responseName)
        {
            YMin = finite ? ymin : double.NaN,
            YMax = finite ? ymax : double.NaN,
            HasIntervals = haveAllIntervals && traces.Count > 0,
        };
    }

    /// <summary>
    /// Builds the plot from a fit's own <see cref="RsmModelFit.PredictWithIntervals"/>.
    /// </summary>
    public static InteractionPlotData FromFit(
        RsmModelFit fit,
        int factorCount, IReadOnlyList<double> heldPoint, InteractionAxis xAxis,
        int traceIndex, string traceName, IReadOnlyList<InteractionLevel> traceLevels,
        string responseName, int resolution = DefaultResolution,
        IReadOnlyList<double[]>? codedRuns = null, IReadOnlyList<double>? observed = null)
    {
        ArgumentNullException.ThrowIfNull(fit);
        return Build(p => fit.PredictWithIntervals(p), factorCount, heldPoint, xAxis, traceIndex, traceName,
            traceLevels, responseName, resolution, codedRuns, observed);
    }

    /// <summary>The design's runs at this level's setting of the traced factor. Each run carries its
    /// own swept coordinate and its run number. The result is empty when no runs were given or none
    /// qualifies. A run whose other factors are off the held slice is still kept, flagged as
    /// off-slice.</summary>
    private static IReadOnlyList<InteractionObservation> Observations(
        IReadOnlyList<double[]>? codedRuns, IReadOnlyList<double>? observed,
        InteractionAxis xAxis, int traceIndex, InteractionLevel level,
        double[] slice, int factorCount)
    {
        if (codedRuns is null || observed is null)
        {
            return Array.Empty<InteractionObservation>();
        }

        var result = new List<InteractionObservation>();
        // When the two lists differ in length, the extra entries of the longer one are ignored.
        var count = Math.Min(codedRuns.Count, observed.Count);
        for (var run = 0; run < count; run++)
        {
            var point = codedRuns[run];
            var value = observed[run];
            // Null runs, non-finite responses and vectors too short to hold either plotted factor
            // are skipped. So are runs whose traced setting is more than LevelTolerance from this
            // level.
            if (point is null || !double.IsFinite(value)
                || traceIndex >= point.Length || xAxis.Index >= point.Length
                || Math.Abs(point[traceIndex] - level.Coded) > LevelTolerance)
            {
                continue;
            }

            var offSlice = false;
            // A run shorter than factorCount is compared only on the entries it has.
            for (var i = 0; i < factorCount && i < point.Length; i++)
            {
                if (i != xAxis.Index && i != traceIndex && Math.Abs(point[i] - slice[i]) > LevelTolerance)
                {
                    offSlice = true;
                    break;
                }
            }

            // Run numbers are 1-based positions in the full list, so skipped runs still use up a
            // number.
            result.Add(new InteractionObservation(run + 1, point[xAxis.Index], value, offSlice));
        }

        return result;
    }

    private static void Track(ref double min, ref double max, double value)
    {
        // NaN and infinities are ignored so they cannot poison the min/max.
        if (!double.IsFinite(value))
        {
            return;
        }

        if (value < min)
        {
            min = value;
        }

        if (value > max)
        {
            max = value;
        }
    }

    private static void Validate(
        int factorCount, InteractionAxis xAxis, int traceIndex, IReadOnlyList<InteractionLevel> levels)
    {
        ArgumentNullException.ThrowIfNull(xAxis);
        ArgumentNullException.ThrowIfNull(levels);
        if (xAxis.Index == traceIndex)
        {
            throw new ArgumentException("An interaction plot needs two distinct factors.", nameof(traceIndex));
        }

        // A negative or too-large index would be written into the slice array in Build.
        if (xAxis.Index < 0 || traceIndex < 0 || xAxis.Index >= factorCount || traceIndex >= factorCount)
        {
            throw new ArgumentOutOfRangeException(nameof(traceIndex), "A factor index points outside the fit's factors.");
        }

        // A zero span would collapse every x step onto one value and leave the axis range empty.
        if (Math.Abs(xAxis.High - xAxis.Low) <= LevelTolerance)
        {
            throw new ArgumentException($"The x factor “{xAxis.Name}” has no span between its low and high setting.", nameof(xAxis));
        }

        if (levels.Count < 2)
        {
            throw new ArgumentException("An interaction plot needs at least two settings of the traced factor.", nameof(levels));
        }

        // Pairwise check: two levels within LevelTolerance would draw overlapping lines and claim
        // the same runs.
        for (var i = 0; i < levels.Count; i++)
        {
            for (var j = i + 1; j < levels.Count; j++)
            {
                if (Math.Abs(levels[i].Coded - levels[j].Coded) <= LevelTolerance)
                {
                    throw new ArgumentException("Two traced levels sit at the same setting.", nameof(levels));
                }
            }
        }
    }
}
