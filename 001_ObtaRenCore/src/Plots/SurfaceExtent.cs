using System;
using System.Collections.Generic;

namespace ObtaRen.Core.Plots;

/// <summary>The two‑dimensional region a response surface is evaluated over.</summary>
/// <remarks>
/// A surface grid is sampled over two design factors, so it carries <em>two</em> extents — one per axis.
/// </remarks>
public sealed record SurfaceExtent(double XMin, double XMax, double YMin, double YMax) {
    /// <summary>The surface computed in coded units: both factors over $-1..1$.</summary>
    /// <remarks>Lets a surface be drawn without any design metadata being present.</remarks>
    public static SurfaceExtent Coded { get; } = new(-1.0, 1.0, -1.0, 1.0);

    /// <summary>Both ranges are finite and non‑degenerate.</summary>
    public bool IsValid => double.IsFinite(XMin) && double.IsFinite(XMax) && XMax > XMin && double.IsFinite(YMin) && double.IsFinite(YMax) && YMax > YMin;

    /// <summary>Extends this region so it covers every point, leaving it unchanged when nothing would move.</summary>
    /// <param name="points">Points in the $(x,y)$ plane; non‑finite co‑ordinates are ignored.</param>
    public SurfaceExtent Covering(IEnumerable<(double X, double Y)> points) {
        ArgumentNullException.ThrowIfNull(points);
        // Starting from the current bounds means the region can only grow; with no points the
        // result equals this region.
        var (xMin, xMax, yMin, yMax) = (XMin, XMax, YMin, YMax);
        foreach (var (x, y) in points) {
            // Each co-ordinate is checked on its own, so a point with a non-finite y still widens
            // x.
            if (double.IsFinite(x)) { xMin = Math.Min(xMin, x); xMax = Math.Max(xMax, x); }
            if (double.IsFinite(y)) { yMin = Math.Min(yMin, y); yMax = Math.Max(yMax, y); }
        }
        return new SurfaceExtent(xMin, xMax, yMin, yMax);
    }

    /// <summary>Pads both ranges by a fraction of their own span, so markers on the planned design are not clipped at the plot edge.</summary>
    public SurfaceExtent Padded(double fraction) {
        // An invalid region or a non-positive fraction returns this region as is.
        if (!IsValid || !double.IsFinite(fraction) || fraction <= 0d) return this;
        // A fraction of 0.05 turns -1..1 into -1.1..1.1.
        var dx = (XMax - XMin) * fraction;
        var dy = (YMax - YMin) * fraction;
        return new SurfaceExtent(XMin - dx, XMax + dx, YMin - dy, YMax + dy);
    }

    /// <summary>An ascending, evenly spaced $x$ axis of <paramref name="count"/> points.</summary>
    public double[] XAxis(int count) => Axis(count, XMin, XMax);
    /// <summary>An ascending, evenly spaced $y$ axis of <paramref name="count"/> points.</summary>
    public double[] YAxis(int count) => Axis(count, YMin, YMax);

    /// <summary>This region's $x$ range rescaled to $0..1$ — the form the plotting surface expects.</summary>
    public double NormalizeX(double x) => XMax > XMin ? (x - XMin) / (XMax - XMin) : 0.5;
    /// <summary>This region's $y$ range rescaled to $0..1$ — the form the plotting surface expects.</summary>
    public double NormalizeY(double y) => YMax > YMin ? (y - YMin) / (YMax - YMin) : 0.5;

    private static double[] Axis(int count, double min, double max) {
        // Fewer than two samples would make the divisor count - 1 zero or negative.
        if (count < 2) throw new ArgumentOutOfRangeException(nameof(count), count, "An axis needs at least two samples.");
        var axis = new double[count];
        // Each sample is computed from its index rather than by adding a step repeatedly, so
        // rounding does not build up along the axis. With count 5 over -1..1 this gives -1, -0.5,
        // 0, 0.5, 1.
        for (var i = 0; i < count; i++) axis[i] = min + (max - min) * i / (count - 1);
        return axis;
    }
}
