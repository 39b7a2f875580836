namespace ObtaRen.Core.Analysis;

/// <summary>
/// Generic profiler trace data -- renderer-agnostic.
///
/// The trace logically holds data for one covariate swept across its range while
/// other variables stay at their current levels. Several quantities move together
/// along the X axis:
///   - <see cref="Y"/> -- point-prediction trace.
///   - <see cref="YLower"/>/<see cref="YUpper"/> -- confidence interval around <see cref="Y"/>.
///   - <see cref="CurrentX"/>/<see cref="CurrentY"/> -- the operating point at the
///     present settings of every covariate (the "you are here" marker).
///   - <see cref="CurrentLower"/>/<see cref="CurrentUpper"/> -- the CI at that
///     same operating point.
///
/// The profiler panel plots all of these together so the user can read off both the
/// predicted response and how the response's uncertainty changes as the covariate
/// moves.
/// </summary>
public sealed record ProfilerTrace(
    double[] X,                                // swept-variable coordinates
    double[] Y,                                // predicted Y at each coordinate
    double CurrentX,                           // current covariate level (marker)
    double CurrentY,                           // predicted Y at the current level
    double YMin,                               // data Y min (for axis limits)
    double YMax                                // data Y max
)
{
    // Uncertainty outputs. Empty arrays when the model doesn't expose SEs
    // so consumers can guard simply with HasInterval rather than
    // null-checking each array.
    public double[] YLower { get; init; } = System.Array.Empty<double>();
    /// <summary>
    /// Each entry must line up with the same index in X and YLower.
    /// </summary>
    public double[] YUpper { get; init; } = System.Array.Empty<double>();
    /// <summary>
    /// True only when both bands match X index for index and X is non-empty. A partial result fails
    /// it, so renderers skip the band rather than read past a short array. Example: 50 X points, 50
    /// lower bounds and 0 upper bounds gives false.
    /// </summary>
    public bool HasInterval => YLower.Length == X.Length && YUpper.Length == X.Length && X.Length > 0;

    // CI at the operating point, on top of the trace. NaN when not computed.
    public double CurrentLower { get; init; } = double.NaN;
    /// <summary>
    /// The default of NaN is independent of HasInterval, so a trace can have a band with no
    /// operating-point interval. Test with double.IsNaN, because comparisons with NaN are always
    /// false.
    /// </summary>
    public double CurrentUpper { get; init; } = double.NaN;

    /// <summary>
    /// Interval quality metadata.
    /// </summary>
    public ProfilerInterval Interval { get; init; }

    /// <summary>Range of the swept axis, [XMin, XMax]. Defaults to [-1, 1].</summary>
    public double XMin { get; init; } = -1d;
    /// <summary>
    /// Nothing here checks that XMin is below XMax or that X stays inside the range.
    /// </summary>
    public double XMax { get; init; } = 1d;

    /// <summary>When true the X axis is categorical. Renderers should snap
    /// each plot column to its nearest grid value rather than draw a
    /// continuous line through fractional positions.</summary>
    public bool IsDiscrete { get; init; }

    /// <summary>Optional human-readable label for the operating point's grid
    /// index, e.g. a material name or a decoded numeric value. Lets discrete
    /// traces show <c>Material = Silver</c> on the readout instead of an
    /// opaque ordinal. Empty when no semantic label applies.</summary>
    public string CurrentLabel { get; init; } = string.Empty;

    /// <summary>Optional categorical tick positions: (X grid index, label).
    /// When non-empty, renderers can show the level names instead of raw
    /// ordinal numbers. Empty when the X axis isn't categorical or when
    /// labels aren't available.</summary>
    public System.Collections.Generic.IReadOnlyList<(double TickX, string Label)> XTicks { get; init; }
        = System.Array.Empty<(double, string)>();
}
