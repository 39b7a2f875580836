using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// A native x/y scatter plot (points, optionally joined in order) with axis names and an optional
/// horizontal reference line, e.g. zero for residuals. Points may carry their own brush and a
/// text label; <see cref="IndexAt"/> finds the point under a position.
/// </summary>
public sealed class ScatterPlotControl : Control
{
    public static readonly StyledProperty<double[]?> XProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double[]?>(nameof(X));

    public static readonly StyledProperty<double[]?> YProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double[]?>(nameof(Y));

    public static readonly StyledProperty<string?> XNameProperty =
        AvaloniaProperty.Register<ScatterPlotControl, string?>(nameof(XName));

    public static readonly StyledProperty<string?> YNameProperty =
        AvaloniaProperty.Register<ScatterPlotControl, string?>(nameof(YName));

    public static readonly StyledProperty<bool> ConnectLineProperty =
        AvaloniaProperty.Register<ScatterPlotControl, bool>(nameof(ConnectLine));

    /// <summary>
    /// NaN is the default and means no line. Any finite value draws one across the x range and
    /// widens the y range to include it.
    /// </summary>
    public static readonly StyledProperty<double> ReferenceYProperty =
        AvaloniaProperty.Register<ScatterPlotControl, double>(nameof(ReferenceY), double.NaN);

    public static readonly StyledProperty<IReadOnlyList<IBrush?>?> PointBrushesProperty =
        AvaloniaProperty.Register<ScatterPlotControl, IReadOnlyList<IBrush?>?>(nameof(PointBrushes));

    public static readonly StyledProperty<IReadOnlyList<string?>?> PointLabelsProperty =
        AvaloniaProperty.Register<ScatterPlotControl, IReadOnlyList<string?>?>(nameof(PointLabels));

    /// <summary>
    /// Margins in px: the left leaves room for y tick labels and the bottom for x ticks and the
    /// axis name.
    /// </summary>
    private const double AxisLeft = 52, AxisBottom = 40, Pad = 12;
    private static readonly IBrush PointBrush = new SolidColorBrush(Color.Parse("#1f77b4"));
    private static readonly IPen AxisPen = new Pen(Brushes.Gray, 1);
    private static readonly IPen LinePen = new Pen(new SolidColorBrush(Color.Parse("#1f77b4")), 1.2);
    private static readonly IPen ReferencePen = new Pen(Brushes.IndianRed, 1, new DashStyle([4, 3], 0));

    static ScatterPlotControl()
    {
        AffectsRender<ScatterPlotControl>(XProperty, YProperty, XNameProperty, YNameProperty, ConnectLineProperty, ReferenceYProperty,
            PointBrushesProperty, PointLabelsProperty);
    }

    public double[]? X { get => GetValue(XProperty); set => SetValue(XProperty, value); }
    public double[]? Y { get => GetValue(YProperty); set => SetValue(YProperty, value); }
    public string? XName { get => GetValue(XNameProperty); set => SetValue(XNameProperty, value); }
    public string? YName { get => GetValue(YNameProperty); set => SetValue(YNameProperty, value); }
    public bool ConnectLine { get => GetValue(ConnectLineProperty); set => SetValue(ConnectLineProperty, value); }
    public double ReferenceY { get => GetValue(ReferenceYProperty); set => SetValue(ReferenceYProperty, value); }
    /// <summary>Fill of each point (by index); a missing or null entry uses the default blue.</summary>
    public IReadOnlyList<IBrush?>? PointBrushes { get => GetValue(PointBrushesProperty); set => SetValue(PointBrushesProperty, value); }
    /// <summary>Text drawn to the right of each point (by index); null or empty draws none.</summary>
    public IReadOnlyList<string?>? PointLabels { get => GetValue(PointLabelsProperty); set => SetValue(PointLabelsProperty, value); }

    /// <summary>The index of the point drawn within <paramref name="radius"/> px of <paramref name="position"/> (the nearest), or -1.</summary>
    public int IndexAt(Point position, double radius = 6)
    {
        // Uses the same scale as Render, so hit tests match what is drawn. No scale (too small, no
        // data) means no hit.
        if (Scale() is not { } scale) return -1;
        int found = -1;
        // Squared distances avoid a square root. With <=, a later point at equal distance wins,
        // and that is the one drawn on top.
        double best = radius * radius;
        for (int i = 0; i < scale.Count; i++)
        {
            // Non-finite points are never drawn, so they can never be hit.
            if (!double.IsFinite(X![i]) || !double.IsFinite(Y![i])) continue;
            var d = scale.Map(X[i], Y[i]) - position;
            double distance = d.X * d.X + d.Y * d.Y;
            if (distance <= best) { best = distance; found = i; }
        }
        return found;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var plot = new Rect(AxisLeft, Pad, Bounds.Width - AxisLeft - Pad, Bounds.Height - AxisBottom - Pad);
        // Below 20 px in either direction nothing is drawn. Above that, axes and names appear even
        // without data.
        if (plot.Width < 20 || plot.Height < 20) return;
        context.DrawLine(AxisPen, plot.BottomLeft, plot.BottomRight);
        context.DrawLine(AxisPen, plot.BottomLeft, plot.TopLeft);
        DrawText(context, XName, new Point(plot.Center.X, plot.Bottom + 20), center: true);
        DrawText(context, YName, new Point(4, plot.Top - 2), center: false);

        if (Scale() is not { } scale) return;
        // Scale() returned a value, so both arrays were non-null.
        double[] xs = X!, ys = Y!;
        int n = scale.Count;
        double xMin = scale.XMin, xMax = scale.XMax, yMin = scale.YMin, yMax = scale.YMax;
        Point Map(double x, double y) => scale.Map(x, y);

        DrawText(context, xMin.ToString("G4", CultureInfo.CurrentCulture), new Point(plot.Left, plot.Bottom + 2), center: false);
        // Shifted 30 px left so the max label stays within the plot's right edge.
        DrawText(context, xMax.ToString("G4", CultureInfo.CurrentCulture), new Point(plot.Right - 30, plot.Bottom + 2), center: false);
        DrawText(context, yMax.ToString("G4", CultureInfo.CurrentCulture), new Point(4, plot.Top + 10), center: false);
        DrawText(context, yMin.ToString("G4", CultureInfo.CurrentCulture), new Point(4, plot.Bottom - 14), center: false);

        if (double.IsFinite(ReferenceY))
            context.DrawLine(ReferencePen, Map(xMin, ReferenceY), Map(xMax, ReferenceY));

        // previous only advances on finite points, so with ConnectLine a run of NaN points is
        // bridged rather than breaking the line.
        Point? previous = null;
        for (int i = 0; i < n; i++)
        {
            if (!double.IsFinite(xs[i]) || !double.IsFinite(ys[i])) continue;
            var p = Map(xs[i], ys[i]);
            if (ConnectLine && previous is { } q) context.DrawLine(LinePen, q, p);
            var brush = PointBrushes is { } brushes && i < brushes.Count ? brushes[i] ?? PointBrush : PointBrush;
            context.DrawEllipse(brush, null, p, 3, 3);
            if (PointLabels is { } labels && i < labels.Count)
                DrawText(context, labels[i], new Point(p.X + 5, p.Y - 7), center: false);
            previous = p;
        }
    }

    /// <summary>The plot area and the data range of the shown points, or null when there is nothing to draw.</summary>
    private PlotScale? Scale()
    {
        var plot = new Rect(AxisLeft, Pad, Bounds.Width - AxisLeft - Pad, Bounds.Height - AxisBottom - Pad);
        if (plot.Width < 20 || plot.Height < 20) return null;
        double[]? xs = X, ys = Y;
        if (xs is null || ys is null) return null;
        // Only the first Math.Min(X, Y) entries are used; the rest of the longer array is ignored.
        int n = Math.Min(xs.Length, ys.Length);
        double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity, yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            if (!double.IsFinite(xs[i]) || !double.IsFinite(ys[i])) continue;
            xMin = Math.Min(xMin, xs[i]); xMax = Math.Max(xMax, xs[i]);
            yMin = Math.Min(yMin, ys[i]); yMax = Math.Max(yMax, ys[i]);
        }
        // Still infinite means no point had both coordinates finite.
        if (double.IsInfinity(xMin)) return null;
        if (double.IsFinite(ReferenceY)) { yMin = Math.Min(yMin, ReferenceY); yMax = Math.Max(yMax, ReferenceY); }
        // A degenerate range (one point, or all values equal) is widened by 1 so Map never divides
        // by zero. For example, all x = 5 gives an axis from 5 to 6.
        if (xMax - xMin < 1e-12) xMax = xMin + 1;
        if (yMax - yMin < 1e-12) yMax = yMin + 1;
        return new PlotScale(plot, n, xMin, xMax, yMin, yMax);
    }

    private readonly record struct PlotScale(Rect Plot, int Count, double XMin, double XMax, double YMin, double YMax)
    {
        /// <summary>
        /// Y grows upward: YMin maps to the bottom edge. For example, with Left 52, Width 200 and
        /// an x range of 0..10, x = 5 maps to 52 + 0.5 * 200 = 152.
        /// </summary>
        public Point Map(double x, double y) => new(
            Plot.Left + (x - XMin) / (XMax - XMin) * Plot.Width,
            Plot.Bottom - (y - YMin) / (YMax - YMin) * Plot.Height);
    }

    /// <summary>
    /// 11 px dim grey text. center shifts it left by half its measured width. Null or empty text
    /// draws nothing.
    /// </summary>
    private static void DrawText(DrawingContext context, string? text, Point at, bool center)
    {
        if (string.IsNullOrEmpty(text)) return;
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface.Default, 11, Brushes.DimGray);
        context.DrawText(formatted, center ? new Point(at.X - formatted.Width / 2, at.Y) : at);
    }
}
