namespace ObtaRen.Core.Plots;

/// <summary>
/// The data behind an interaction plot: one trace (line) per level of the
/// trace factor, each plotted against the X factor.
/// </summary>
/// <remarks>
/// <para>
/// The whole point of an interaction plot is to make the interaction readable:
/// parallel traces mean no interaction, and the greater the difference between
/// the trace slopes, the greater the interaction.
/// </para>
/// <para>
/// <strong>Data, not an <c>Image</c>.</strong> The plot emits the values needed
/// to draw it rather than drawing it, so each host decides how to paint it.
/// The points carry the fitted lines ready to draw.
/// </para>
/// </remarks>
public sealed record InteractionPlotData(
    IReadOnlyList<InteractionTrace> Traces,
    InteractionAxis XAxis,
    string TraceName,
    string ResponseName)
{
    /// <summary>
    /// The lowest plotted Y value, or <see cref="double.NaN" /> when there is
    /// nothing to plot.
    /// </summary>
    public double YMin { get; init; } = double.NaN;

    /// <summary>The highest plotted Y value; see <see cref="YMin" />.</summary>
    public double YMax { get; init; } = double.NaN;

    /// <summary>
    /// Whether the traces carry response intervals.
    /// </summary>
    public bool HasIntervals { get; init; }

    /// <summary>
    /// The interaction, in one number: spread of the traces' slopes across the
    /// X axis. Zero when the lines are parallel — no interaction; it grows as
    /// the slopes differ. <see cref="double.NaN" /> when fewer than two traces
    /// have a finite slope.
    /// </summary>
    public double SlopeSpread
    {
        get
        {
            // Traces with a NaN or infinite slope are dropped so that one degenerate trace does
            // not distort the spread of the others. The value is recomputed on every read.
            var slopes = Traces.Select(t => t.Slope).Where(double.IsFinite).ToList();
            // Max and Min throw on an empty list, and a single slope has no spread.
            if (slopes.Count < 2)
            {
                return double.NaN;
            }
            // Signs count here: slopes 2, -1 and 0.5 give a spread of 2 - (-1) = 3.
            return slopes.Max() - slopes.Min();
        }
    }
}
