/*
 * Draws several polylines over one shared pair of X and Y axes in an Avalonia control, with
 * optional dashed spec markers, a title and labels at the line ends. Render scans every series for
 * the finite data extent, widens it to take in any finite spec values, pads and clamps Y through
 * Padded, then draws axes, title, series, end labels and spec markers in that order, so later
 * items sit on top. Every styled property is registered with AffectsRender, so assigning any of
 * them repaints the control. The spec and limit properties default to NaN, and any non-finite
 * value means "not set".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Compact multi-line plot: N lines over a shared X axis.
/// </summary>
public sealed class MultiLinePlotControl : Control
{
    /// <summary>
    /// Each LineSeries supplies X and Y arrays, a ColorHex and a Label; only pairs up to the
    /// shorter array's length are plotted.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<LineSeries>> SeriesProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, IReadOnlyList<LineSeries>>(nameof(Series));

    public static readonly StyledProperty<string> XNameProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, string>(nameof(XName));

    public static readonly StyledProperty<string> YNameProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, string>(nameof(YName));

    public static readonly StyledProperty<string> TitleProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, string>(nameof(Title));

    /// <summary>
    /// LowerSpec and UpperSpec are X positions drawn as vertical dashed lines; finite values also
    /// stretch the X range so the markers stay visible.
    /// </summary>
    public static readonly StyledProperty<double> LowerSpecProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, double>(
            nameof(LowerSpec),
            double.NaN);

    public static readonly StyledProperty<double> UpperSpecProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, double>(
            nameof(UpperSpec),
            double.NaN);

    /// <summary>
    /// LowerSpecY and UpperSpecY are Y values drawn as horizontal dashed lines; they widen the Y
    /// range before padding is applied.
    /// </summary>
    public static readonly StyledProperty<double> LowerSpecYProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, double>(nameof(LowerSpecY), double.NaN);

    public static readonly StyledProperty<double> UpperSpecYProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, double>(nameof(UpperSpecY), double.NaN);

    /// <summary>
    /// YLimitMin and YLimitMax are hard bounds applied in Padded after the 6% padding, so they can
    /// cut data off.
    /// </summary>
    public static readonly StyledProperty<double> YLimitMinProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, double>(nameof(YLimitMin), double.NaN);

    public static readonly StyledProperty<double> YLimitMaxProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, double>(nameof(YLimitMax), double.NaN);

    public static readonly StyledProperty<bool> ShowEndLabelsProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, bool>(nameof(ShowEndLabels));

    /// <summary>
    /// When set, the series whose Label matches ordinally is drawn thicker, the others fade to 15%
    /// opacity, and only the match gets an end label.
    /// </summary>
    public static readonly StyledProperty<string?> HighlightedLabelProperty =
        AvaloniaProperty.Register<MultiLinePlotControl, string?>(nameof(HighlightedLabel));

    static MultiLinePlotControl()
    {
        AffectsRender<MultiLinePlotControl>(
            SeriesProperty, XNameProperty, YNameProperty, TitleProperty,
            LowerSpecProperty, UpperSpecProperty, LowerSpecYProperty, UpperSpecYProperty,
            YLimitMinProperty, YLimitMaxProperty, ShowEndLabelsProperty, HighlightedLabelProperty);
    }

    public MultiLinePlotControl()
    {
        // Keeps lines, rotated axis text and end labels from painting outside the control's
        // rectangle.
        ClipToBounds = true;
    }

    public IReadOnlyList<LineSeries>? Series
    {
        get => GetValue(SeriesProperty);
        set => SetValue(SeriesProperty, value);
    }

    public string? XName
    {
        get => GetValue(XNameProperty);
        set => SetValue(XNameProperty, value);
    }

    public string? YName
    {
        get => GetValue(YNameProperty);
        set => SetValue(YNameProperty, value);
    }

    public string? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowEndLabels
    {
        get => GetValue(ShowEndLabelsProperty);
        set => SetValue(ShowEndLabelsProperty, value);
    }

    public string? HighlightedLabel
    {
        get => GetValue(HighlightedLabelProperty);
        set => SetValue(HighlightedLabelProperty, value);
    }

    public double YLimitMin
    {
        get => GetValue(YLimitMinProperty);
        set => SetValue(YLimitMinProperty, value);
    }

    public double YLimitMax
    {
        get => GetValue(YLimitMaxProperty);
        set => SetValue(YLimitMaxProperty, value);
    }

    public double LowerSpec
    {
        get => GetValue(LowerSpecProperty);
        set => SetValue(LowerSpecProperty, value);
    }

    public double UpperSpec
    {
        get => GetValue(UpperSpecProperty);
        set => SetValue(UpperSpecProperty, value);
    }

    public double LowerSpecY
    {
        get => GetValue(LowerSpecYProperty);
        set => SetValue(LowerSpecYProperty, value);
    }

    public double UpperSpecY
    {
        get => GetValue(UpperSpecYProperty);
        set => SetValue(UpperSpecYProperty, value);
    }

    /// <summary>
    /// Pixel margins: the left one holds Y tick labels and the rotated Y name, and the bottom one
    /// holds X ticks and the X name.
    /// </summary>
    private const double AxisLeft = 52d, AxisBottom = 36d, PadRight = 14d;
    private const double EndLabelStrip = 150d;

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        Rect bounds = Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // The top margin grows to 26 only when there is a title; otherwise it reuses the 14px
        // right padding.
        double top = string.IsNullOrEmpty(Title) ? PadRight : 26d;
        double pr = ShowEndLabels ? EndLabelStrip : PadRight;
        // Example: a 400x300 control with no title and no end labels gives a plot rectangle at
        // (52,14) sized 334x250.
        Rect plot = new(AxisLeft, top, bounds.Width - pr - AxisLeft, bounds.Height - AxisBottom - top);
        // Below 20px in either direction nothing is drawn at all, not even the empty frame.
        if (plot.Width < 20 || plot.Height < 20) return;

        IReadOnlyList<LineSeries>? series = Series;
        if (series is null || series.Count == 0)
        {
            DrawEmpty(context, plot);
            return;
        }

        // The extent scan skips any pair where X or Y is NaN, matching the skip in the drawing
        // loop below.
        double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
        double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        foreach (LineSeries s in series)
        {
            int len = Math.Min(s.X.Length, s.Y.Length);
            for (int i = 0; i < len; i++)
            {
                if (double.IsNaN(s.X[i]) || double.IsNaN(s.Y[i])) continue;
                if (s.X[i] < xMin) xMin = s.X[i];
                if (s.X[i] > xMax) xMax = s.X[i];
                if (s.Y[i] < yMin) yMin = s.Y[i];
                if (s.Y[i] > yMax) yMax = s.Y[i];
            }
        }
        // Bounds still infinite means no series had a single usable pair, so only the empty frame
        // is shown.
        if (double.IsInfinity(xMin) || double.IsInfinity(yMin))
        {
            DrawEmpty(context, plot);
            return;
        }

        double lower = LowerSpec;
        double upper = UpperSpec;
        if (double.IsFinite(lower)) { xMin = Math.Min(xMin, lower); xMax = Math.Max(xMax, lower); }
        if (double.IsFinite(upper)) { xMin = Math.Min(xMin, upper); xMax = Math.Max(xMax, upper); }
        // A single distinct X value would make MapX divide by zero, so the range is widened by 1;
        // Y is handled inside Padded.
        if (xMax - xMin < 1e-9) xMax = xMin + 1.0;

        double lowerY = LowerSpecY;
        double upperY = UpperSpecY;
        if (double.IsFinite(lowerY)) { yMin = Math.Min(yMin, lowerY); yMax = Math.Max(yMax, lowerY); }
        if (double.IsFinite(upperY)) { yMin = Math.Min(yMin, upperY); yMax = Math.Max(yMax, upperY); }

        (yMin, yMax) = Padded(yMin, yMax, YLimitMin, YLimitMax);
        // Axes are drawn first so the series lines paint over the frame.
        DrawAxes(context, plot, bounds, xMin, xMax, yMin, yMax);

        if (!string.IsNullOrEmpty(Title))
        {
            // The title is 12pt SemiBold, centred over the plot area rather than the whole
            // control, at y 6.
            var t = Fmt(Title!, bold: true, 12);
            context.DrawText(t, new Point(plot.X + (plot.Width - t.Width) / 2d, 6));
        }

        // Y is inverted because screen y grows downward. Example: yMin 0, yMax 10, plot bottom
        // 264, height 250; v 5 maps to 264 - 0.5 * 250 = 139.
        double MapX(double v) => plot.X + (v - xMin) / (xMax - xMin) * plot.Width;
        double MapY(double v) => plot.Bottom - (v - yMin) / (yMax - yMin) * plot.Height;

        string? highlighted = HighlightedLabel;
        bool anyHighlight = !string.IsNullOrEmpty(highlighted);

        var endLabels = new List<(double PlotYPos, string Label, Color Color)>();
        foreach (LineSeries s in series)
        {
            Color color = ParseColor(s.ColorHex);
            // With no highlight active every series counts as highlighted, so all keep full
            // opacity and normal thickness.
            bool isHi = !anyHighlight || string.Equals(
                s.Label, highlighted, StringComparison.Ordinal);
            // The thicker 3px stroke only appears for the matched series while a highlight is
            // active; every other case uses 1.8px.
            double thickness = isHi && anyHighlight ? 3.0 : 1.8;

            var brush = new SolidColorBrush(color, 1.0) { Opacity = isHi ? 1.0 : 0.15 };
            var pen = new Pen(brush, thickness);

            var geom = new StreamGeometry();
            // Ends up as the screen Y of the last finite point, which becomes the anchor for this
            // series' end label.
            double lastY = double.NaN;
            using (StreamGeometryContext gc = geom.Open())
            {
                bool started = false;
                int len = Math.Min(s.X.Length, s.Y.Length);
                for (int i = 0; i < len; i++)
                {
                    // NaN points are skipped without ending the figure, so the line joins straight
                    // across such gaps.
                    if (double.IsNaN(s.X[i]) || double.IsNaN(s.Y[i])) continue;
                    var pt = new Point(MapX(s.X[i]), MapY(s.Y[i]));
                    // The first finite point opens an unfilled figure, giving an open polyline
                    // rather than a closed shape.
                    if (!started) { gc.BeginFigure(pt, isFilled: false); started = true; }
                    else gc.LineTo(pt);
                    lastY = pt.Y;
                }
            }
            // A series with no finite points yields an empty geometry and draws nothing.
            context.DrawGeometry(null, pen, geom);

            // Faded series get no label, and neither does a series without any finite point.
            if (ShowEndLabels && !double.IsNaN(lastY) && isHi)
                endLabels.Add((lastY, s.Label, color));
        }

        // Labels and spec markers come after all series so they are not hidden under the lines.
        DrawEndLabels(context, plot, bounds, endLabels);
        DrawSpec(context, plot, lower, xMin, xMax);
        DrawSpec(context, plot, upper, xMin, xMax);
        DrawSpecY(context, plot, lowerY, yMin, yMax);
        DrawSpecY(context, plot, upperY, yMin, yMax);
    }

    private static void DrawEndLabels(
        DrawingContext context,
        Rect plot,
        Rect bounds,
        List<(double PlotYPos, string Label, Color Color)> anchors)
    {
        // Labels are stacked in a column right of the plot, 13px apart, in the same top-to-bottom
        // order as the line ends.
        if (anchors.Count == 0) return;

        // Too many labels to fit without overlap: draw none
        int maxLabels = Math.Max(1, (int)(plot.Height / 13));
        // Example: a 250px plot fits 250 / 13 = 19 labels; more than that and none are drawn.
        // Sorting by screen Y puts the topmost line end first.
        var sorted = anchors.OrderBy(a => a.PlotYPos).ToList();
        if (sorted.Count > maxLabels) return;

        // Forward pass: each label sits at its own anchor or 13px below the previous label,
        // whichever is lower. Example: anchors 100, 105, 106 become 100, 113, 126.
        double[] anchorsY = new double[sorted.Count];
        double minY = plot.Y;
        for (int i = 0; i < sorted.Count; i++)
        {
            anchorsY[i] = Math.Max(sorted[i].PlotYPos, minY);
            minY = anchorsY[i] + 13;
        }
        // If pushed off the plot bottom, compress upward
        if (anchorsY[anchorsY.Length - 1] + 13 > plot.Bottom)
        {
            // Backward pass: label i may end no lower than bottom minus 13 times the labels from i
            // to the end. Example: bottom 264 with three labels caps them at 225, 238 and 251.
            for (int i = sorted.Count - 1; i >= 0; i--)
            {
                anchorsY[i] = Math.Min(anchorsY[i],
                    plot.Bottom - (sorted.Count - i) * 13);
            }
        }

        // Text may use the strip from the plot's right edge to the control's edge less 10px, at
        // least 20px, and is cut to one line with an ellipsis.
        double maxTextWidth = Math.Max(20, bounds.Width - plot.Right - 10);
        for (int i = 0; i < sorted.Count; i++)
        {
            var (origY, label, color) = sorted[i];
            var brush = new SolidColorBrush(color, 1.0);
            var formatted = new FormattedText(
                label,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default),
                10.5,
                brush)
            {
                MaxTextWidth = maxTextWidth,
                MaxLineCount = 1,
                Trimming = TextTrimming.CharacterEllipsis
            };
            double y = anchorsY[i];
            // Thin connector line from the line end to the label position
            if (Math.Abs(y - origY) > 1)
            {
                // A half-transparent leader runs from the true line end to the label's vertical
                // centre, only when the label moved more than 1px.
                var leaderBrush = new SolidColorBrush(color, 0.45);
                var leader = new Pen(leaderBrush, 0.8);
                context.DrawLine(leader,
                    new Point(plot.Right, origY),
                    new Point(plot.Right + 5, y + formatted.Height / 2));
            }
            // The 6px gap leaves room for the leader, which ends 5px right of the plot.
            context.DrawText(formatted, new Point(plot.Right + 6, y));
        }
    }

    private static void DrawSpecY(DrawingContext context, Rect plot,
        double value, double yMin, double yMax)
    {
        // Skips unset values and near-zero ranges, which would otherwise divide by almost nothing.
        if (!double.IsFinite(value) || yMax - yMin < 1e-12) return;
        // Uses the same mapping as MapY, so the line lands on the padded and clamped scale.
        double y = plot.Bottom - (value - yMin) / (yMax - yMin) * plot.Height;
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)), 1.2)
        {
            DashStyle = DashStyle.Dash
        };
        context.DrawLine(pen, new Point(plot.X, y), new Point(plot.Right, y));
        var fmt = new FormattedText(value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default), 9,
            new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)));
        // The value label is centred on the line but kept inside the plot vertically, at the left
        // edge.
        double ty = Math.Min(Math.Max(y - fmt.Height / 2, plot.Y), plot.Bottom - fmt.Height);
        context.DrawText(fmt, new Point(plot.X + 2, ty));
    }

    private static void DrawSpec(DrawingContext context, Rect plot,
        double value, double xMin, double xMax)
    {
        // Same guard as in DrawSpecY, applied to the X range.
        if (!double.IsFinite(value) || xMax - xMin < 1e-12) return;
        double x = plot.X + (value - xMin) / (xMax - xMin) * plot.Width;
        var pen = new Pen(new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)), 1.2)
        {
            DashStyle = DashStyle.Dash
        };
        context.DrawLine(pen, new Point(x, plot.Y), new Point(x, plot.Bottom));
        var fmt = new FormattedText(value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default), 9,
            new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)));
        // The value label is centred on the marker but kept inside the plot horizontally, along
        // its top edge.
        double tx = Math.Min(Math.Max(x - fmt.Width / 2, plot.X), plot.Right - fmt.Width);
        context.DrawText(fmt, new Point(tx, plot.Y + 1));
    }

    private static void DrawEmpty(DrawingContext context, Rect plot)
    {
        // The empty state is just a faint translucent grey frame, with no ticks or names.
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80)));
        context.DrawRectangle(null, pen, plot);
    }

    private void DrawAxes(DrawingContext context, Rect plot, Rect bounds,
        double xMin, double xMax, double yMin, double yMax)
    {
        var axisPen = new Pen(new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50)));
        context.DrawRectangle(null, axisPen, plot);
        var tickPen = new Pen(new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x70)), 0.8);

        // Five evenly spaced ticks per axis carry interpolated, not rounded, values. Example: xMin
        // 0 and xMax 10 give 0, 2.5, 5, 7.5 and 10.
        const int divisions = 4;
        for (int i = 0; i <= divisions; i++)
        {
            double u = i / (double)divisions;
            double value = xMin + u * (xMax - xMin);
            double x = plot.X + u * plot.Width;
            context.DrawLine(tickPen, new Point(x, plot.Bottom), new Point(x, plot.Bottom + 4));
            // "0.##" shows at most two decimals and uses the invariant culture, so the decimal
            // separator is always a point.
            var lbl = Fmt(value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), bold: false, 10);
            context.DrawText(lbl, new Point(x - lbl.Width / 2d, plot.Bottom + 5));

            double yValue = yMin + u * (yMax - yMin);
            double y = plot.Bottom - u * plot.Height;
            context.DrawLine(tickPen, new Point(plot.X - 4, y), new Point(plot.X, y));
            var ylbl = Fmt(yValue.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), bold: false, 10);
            context.DrawText(ylbl, new Point(plot.X - 7 - ylbl.Width, y - ylbl.Height / 2d));
        }

        // Missing axis names fall back to "X" and "Y".
        var xText = Fmt(string.IsNullOrEmpty(XName) ? "X" : XName!, bold: true, 11);
        context.DrawText(xText, new Point(plot.X + (plot.Width - xText.Width) / 2d, bounds.Height - xText.Height - 1));

        var yText = Fmt(string.IsNullOrEmpty(YName) ? "Y" : YName!, bold: true, 11);
        // Rotating by -90 degrees makes the text read bottom to top. The translation puts its
        // start 12px from the left and half its width below the plot's middle, which centres it
        // vertically.
        Matrix rotation = Matrix.CreateRotation(-Math.PI / 2)
                          * Matrix.CreateTranslation(12, plot.Y + plot.Height / 2d + yText.Width / 2d);
        using (context.PushTransform(rotation))
            context.DrawText(yText, new Point(0, 0));
    }

    /// <summary>Pads the Y domain and clamps it to the given hard limits (NaN = no limit).</summary>
    internal static (double Min, double Max) Padded(double min, double max, double limitMin, double limitMax)
    {
        // With a non-degenerate range each end grows by 6%; example 0..10 becomes -0.6..10.6. A
        // flat range, such as one constant value 3, becomes 2.5..3.5.
        double lo, hi;
        if (max - min < 1e-9)
        {
            lo = min - 0.5;
            hi = max + 0.5;
        }
        else
        {
            double pad = (max - min) * 0.06;
            lo = min - pad;
            hi = max + pad;
        }

        if (double.IsFinite(limitMin)) lo = Math.Max(lo, limitMin);
        if (double.IsFinite(limitMax)) hi = Math.Min(hi, limitMax);
        // Clamping can leave an empty or inverted range, for example data 10..12 with YLimitMax 5
        // gives lo 9.88 and hi 5. The range is then rebuilt from the hard limits where set, or
        // placed 0.5 beyond the other end where not.
        if (hi - lo < 1e-9)
        {
            // Tracing the comment's case: limitMax is set, so hi becomes 5; limitMin is not, so lo
            // becomes min(9.88, 5) - 0.5 = 4.5, giving 4.5..5.
            lo = double.IsFinite(limitMin) ? limitMin : Math.Min(lo, hi) - 0.5;
            hi = double.IsFinite(limitMax) ? limitMax : Math.Max(lo, hi) + 0.5;
        }
        return (lo, hi);
    }

    private static Color ParseColor(string? hex)
    {
        // If parsing throws for any reason, the series falls back to a fixed blue instead of
        // stopping the render.
        try { return Color.Parse(hex!); }
        catch (Exception) { return Color.FromRgb(0x1E, 0x66, 0xC0); }
    }

    /// <summary>
    /// Shared text factory: dark grey, invariant culture, and SemiBold in place of Normal when bold
    /// is asked for.
    /// </summary>
    private static FormattedText Fmt(string text, bool bold, double size)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: bold ? FontWeight.SemiBold : FontWeight.Normal),
            size,
            new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)));
    }
}
