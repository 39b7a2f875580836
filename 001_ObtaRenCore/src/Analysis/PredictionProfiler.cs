using System.Globalization;
using ObtaRen.Core.Desirability;
using ObtaRen.Core.Transforms;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// A prediction profiler: one response's <b>prediction</b> (and, optionally, its
/// confidence or prediction limits) at one shared factor setting, with one-factor-
/// at-a-time traces — each the prediction and its limits swept across a factor's range holding
/// the rest at their current values.
/// </summary>
/// <remarks>
/// <para>
/// Each trace is pure arithmetic over the <see cref="RsmPrediction">interval seam</see> the
/// response model already carries, for one factor and a handful of points.
/// </para>
/// <para>
/// When the limits along a trace are not all finite, <see cref="Trace"/> drops them and falls
/// back to the extent of the fitted values.
/// </para>
/// </remarks>
public sealed class PredictionProfiler : IProfilerSource
{
    /// <summary>The fit, its predictions and limits taken back to the response's units.</summary>
    private readonly RsmResponsePredictor _fit;
    private readonly double[] _current;
    /// <summary>The design's factors in coded order, or <c>null</c> for an anonymous fit.</summary>
    private readonly IReadOnlyList<Factors.Factor>? _factors;
    /// <summary>Indices of the mixture components — empty for a crossed design.</summary>
    private readonly IReadOnlyList<int> _components;

    /// <summary>Which interval the limits bracket — the confidence interval unless the caller asks otherwise.</summary>
    public ProfilerInterval Interval { get; set; } = ProfilerInterval.Confidence;

    /// <summary>
    /// A profiler at the design's own coded point (all factors at their center unless
    /// <paramref name="initial"/> overrides), over one fitted model; a model fitted on a
    /// transformed response is profiled back-transformed through <paramref name="transform"/>.
    /// </summary>
    public PredictionProfiler(RsmModelFit fit, int factorCount,
        IReadOnlyList<double>? initial = null,
        IReadOnlyList<Factors.Factor>? factors = null,
        ResponseTransform? transform = null)
    {
        ArgumentNullException.ThrowIfNull(fit);
        if (factorCount < 1)
        {
            throw new ArgumentException("factorCount must be positive.",
                nameof(factorCount));
        }
        _fit = new RsmResponsePredictor(fit, transform);
        _factors = factors;
        _components = MixtureBlend.ComponentIndices(factors);
        _current = new double[factorCount];
        if (initial != null)
        {
            // Entries beyond factorCount are ignored, and missing entries stay at coded 0, the
            // center.
            for (int i = 0; i < factorCount && i < initial.Count; i++)
            {
                _current[i] = Snap(i, initial[i]);
            }
        }
    }

    /// <summary>How many factors the profile shares — one trace per factor.</summary>
    public int FactorCount => _current.Length;

    /// <summary>The current coded setting, one entry per factor. Shared, not a copy.</summary>
    public IReadOnlyList<double> Current => _current;

    /// <summary>The prediction at <see cref="Current"/>.</summary>
    public double CurrentPrediction => _fit.PredictNatural(_current);

    /// <summary>The current point with both intervals attached.</summary>
    public RsmPrediction CurrentPredictionWithIntervals => _fit.PredictNaturalWithIntervals(_current);

    /// <summary>
    /// The prediction at <see cref="Current"/> for the headline, formatted
    /// <c>"0.###"</c> invariant.
    /// </summary>
    public string CurrentHeadline =>
        CurrentPrediction.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Moves one factor's setting — clamped into the coded range, so a dragged handle parked
    /// outside the cube cannot drive the model into pure extrapolation.
    /// <para>
    /// For a mixture component the move goes through <see cref="MixtureBlend.Rebalance"/>,
    /// so the point stays on the composition simplex and the fit is never asked to predict
    /// outside the space it was fitted on.
    /// </para>
    /// </summary>
    public void SetFactor(int factor, double codedValue)
    {
        // A component move goes through Rebalance, which returns a whole blend, so every entry of
        // Current can change and not just the moved one.
        if (_components.Count > 0 && _factors != null && _components.Contains(factor))
        {
            Array.Copy(MixtureBlend.Rebalance(_current, _factors, _components,
                factor, codedValue, Direction), _current, _current.Length);
            return;
        }
        _current[factor] = Snap(factor, codedValue);
    }

    /// <summary>
    /// The direction a mixture move keeps the blend going — LEFT (toward Min) or RIGHT
    /// (toward Max).
    /// </summary>
    public MixtureDirection Direction { get; set; }

    /// <summary>
    /// <see cref="SetFactor"/>'s clamp: the factor's own coded snap when its metadata is
    /// known, otherwise a clamp into <c>[-1, 1]</c>.
    /// </summary>
    private double Snap(int factor, double coded)
    {
        // An index with no metadata, including an anonymous fit, falls back to the [-1, 1] cube.
        if (_factors is null || factor < 0 || factor >= _factors.Count)
        {
            return Math.Clamp(coded, -1, 1);
        }
        return _factors[factor].SnapCoded(coded);
    }

    /// <summary>
    /// <b>One factor's</b> prediction — and the band when <see cref="Interval"/> asks for it
    /// — swept across that factor's range with the remaining factors held at
    /// <see cref="Current"/>, plus the pinned readout at <see cref="Current"/>.
    /// </summary>
    /// <param name="factor">The swept factor.</param>
    /// <param name="points">Sweep samples; fewer than 2 is raised to 2.</param>
    /// <remarks>
    /// <para>
    /// A crossed factor's axis runs over its coded range (<c>[-1, 1]</c> without metadata);
    /// a mixture component's axis covers its reachable range with the other components
    /// rebalanced along <see cref="Direction"/>.
    /// </para>
    /// <para>
    /// Prediction, and fit or prediction LIMITS when <see cref="Interval"/> is not
    /// <see cref="ProfilerInterval.None"/>.
    /// </para>
    /// </remarks>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="factor"/> is out of range.</exception>
    public ProfilerTrace Trace(int factor, int points = 41)
    {
        if (factor < 0 || factor >= _current.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(factor));
        }
        if (points < 2)
        {
            points = 2;
        }

        Factors.Factor? meta = _factors is not null && factor < _factors.Count
            ? _factors[factor] : null;

        bool isComponent = _components.Count > 0 && _factors is not null
            && _components.Contains(factor);
        double legMin, legMax;
        if (!isComponent)
        {
            legMin = meta?.CodedMin ?? -1;
            legMax = meta?.CodedMax ?? 1;
        }
        else
        {
            (legMin, legMax) = MixtureBlend.ReachableRange(_current, _factors!, _components,
                factor, Direction);
        }
        // A mixture leg uses its reachable range, which can be narrower than the factor's coded
        // range, so the factor's own plot sweep does not apply to it.
        IReadOnlyList<double> coded =
            !isComponent
                ? (meta?.PlotSweep(points) ?? LinearSweep(points))
                : EvenSweep(legMin, legMax, points);

        int n = coded.Count;
        double[] xs = new double[n];
        double[] yFit = new double[n];
        // The sweep mutates a clone so moving one factor never disturbs the shared Current array
        // that callers read.
        double[] scratch = (double[])_current.Clone();
        double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        bool withLimits = Interval != ProfilerInterval.None;
        double[] yLo = withLimits ? new double[n] : Array.Empty<double>();
        double[] yHi = withLimits ? new double[n] : Array.Empty<double>();
        for (int i = 0; i < n; i++)
        {
            double value = coded[i];
            if (isComponent)
            {
                // Each mixture sample is rebalanced from the untouched current blend, not from the
                // previous sample, so every point is one move away from Current.
                scratch = MixtureBlend.Rebalance(_current, _factors!, _components,
                    factor, value, Direction);
            }
            else
            {
                scratch[factor] = value;
            }
            xs[i] = value;
            if (withLimits)
            {
                RsmPrediction p = _fit.PredictNaturalWithIntervals(scratch);
                yFit[i] = p.Fit;
                (yLo[i], yHi[i]) = Bounds(p);
                // Non-finite limits are kept out of the extent here; if any turn up, the whole
                // band is dropped after the loop anyway.
                if (double.IsFinite(yLo[i]) && yLo[i] < yMin)
                {
                    yMin = yLo[i];
                }
                if (double.IsFinite(yHi[i]) && yHi[i] > yMax)
                {
                    yMax = yHi[i];
                }
            }
            else
            {
                yFit[i] = _fit.PredictNatural(scratch);
            }
            if (yFit[i] < yMin)
            {
                yMin = yFit[i];
            }
            if (yFit[i] > yMax)
            {
                yMax = yFit[i];
            }
        }
        // One non-finite limit discards both bands for the whole trace, so a plot never shows a
        // band with gaps.
        if (withLimits && !(AllFinite(yLo) && AllFinite(yHi))) 
        {
            // Limits that are not all finite are dropped; the fitted values give the extent.
            withLimits = false;
            yLo = Array.Empty<double>();
            yHi = Array.Empty<double>();
            (yMin, yMax) = Extent(yFit);
        }

        double current = _current[factor];
        bool discrete = meta?.IsDiscreteAxis ?? false;
        // Only a discrete axis with metadata shows a natural label; if ToNatural gives null, the
        // coded value is shown instead.
        string currentLabel = meta is null
            ? current.ToString("0.00", CultureInfo.InvariantCulture)
            : !discrete
                ? current.ToString("0.00", CultureInfo.InvariantCulture)
                : meta.ToNatural(current)?.ToString() ??
                  current.ToString("0.00", CultureInfo.InvariantCulture);

        double currentLo, currentHi;
        // The pinned readout follows the trace's final choice, so a dropped band also drops the
        // limits at Current.
        if (!withLimits)
        {
            currentLo = currentHi = double.NaN;
        }
        else
        {
            (currentLo, currentHi) = Bounds(CurrentPredictionWithIntervals);
        }

        return new ProfilerTrace(xs, yFit, current, CurrentPrediction, yMin, yMax)
        {
            XMin = legMin,
            XMax = legMax,
            IsDiscrete = discrete,
            CurrentLabel = currentLabel,
            XTicks = discrete && meta != null
                ? meta.AxisTicks(4)
                : Array.Empty<(double, string)>(),
            YLower = yLo,
            YUpper = yHi,
            CurrentLower = currentLo,
            CurrentUpper = currentHi,
            Interval = withLimits ? Interval : ProfilerInterval.None,
        };
    }

    /// <summary>The limit pair the selected interval names on one prediction.</summary>
    private (double Lower, double Upper) Bounds(RsmPrediction p) =>
        Interval == ProfilerInterval.Prediction
            ? (p.PiLower, p.PiUpper)
            : (p.CiLower, p.CiUpper);

    /// <summary>Whether every element is finite.</summary>
    private static bool AllFinite(double[] values)
    {
        foreach (double value in values)
        {
            if (!double.IsFinite(value))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Minimum and maximum.</summary>
    private static (double Min, double Max) Extent(double[] values)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (double value in values)
        {
            if (value < lo)
            {
                lo = value;
            }
            if (value > hi)
            {
                hi = value;
            }
        }
        return (lo, hi);
    }

    /// <summary>
    /// <c>points</c> evenly spaced values over <c>[-1, 1]</c> — a crossed factor's leg,
    /// complete by definition.
    /// </summary>
    private static double[] LinearSweep(int points)
    {
        double[] xs = new double[points];
        for (int i = 0; i < points; i++)
        {
            // With 41 points the step is 2 / 40 = 0.05, and both ends -1 and 1 are hit exactly.
            xs[i] = -1 + 2d * i / (points - 1);
        }
        return xs;
    }

    /// <summary>
    /// <c>points</c> evenly spaced values over <c>[min, max]</c> — the plot sweep of a
    /// MIXTURE component, whose reachable leg may be narrower than <c>[-1, 1]</c>, so the
    /// axis stops where the blend does. A degenerate leg reads as a single point.
    /// </summary>
    private static double[] EvenSweep(double min, double max, int points)
    {
        // Also catches NaN bounds, since NaN fails the comparison; the trace then has one x value.
        if (!(max > min))
        {
            return new[] { min };
        }
        double[] xs = new double[points];
        for (int i = 0; i < points; i++)
        {
            // With min 0.2, max 0.6 and 5 points the samples are 0.2, 0.3, 0.4, 0.5, 0.6.
            xs[i] = min + (max - min) * i / (points - 1);
        }
        return xs;
    }
}
