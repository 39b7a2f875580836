/*
 * Immutable records for bubble charts: bubble size range and opacity defaults, plus named series
 * of sized points.
 */
using System.Collections.Generic;

namespace Dortetro.GraphicPlots.Plotting
{
    public sealed record BubbleOptions(double MinBubbleSize = 0, double MaxBubbleSize = 1, double Opacity = 0.65);

    public sealed record BubblePointSeries(string Name, IReadOnlyList<BubblePoint> Points);
    /// <summary>
    /// SourceRowIndex defaults to -1 when no source row is given.
    /// </summary>
    public sealed record BubblePoint(double X, double Y, double Size, int SourceRowIndex = -1);
}
