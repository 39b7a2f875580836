/*
 * Draws a grid of response values as a shaded 3D surface that the user orbits by dragging with the
 * left button. The pointer handlers update two view angles held in fields and request a redraw.
 * Render normalises heights against a colour domain and projects every grid point through the
 * current rotation. It fits the projected bounding box into the control minus a 54-pixel legend
 * strip. Cells are gathered as quads, depth-sorted and filled, then observed-run rods, the three
 * axes with tick labels and the colour bar are painted on top. Observed points and tick values are
 * placed in real units through the extent, while the surface itself spans -1 to 1 in both plane
 * directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ObtaRen.Core.Plots;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Revolvable 3D surface of a design's predicted response: isometric pseudo-perspective
/// orbited by dragging, cells depth-sorted and drawn back to front, ramp-midpoint fill
/// with a thin outline on every cell, a floor shadow, floor tick labels, observed-point
/// rods and a colour legend.
/// </summary>
public sealed class Surface3DControl : Control
{
    public static readonly StyledProperty<double[,]?> SurfaceProperty =
        AvaloniaProperty.Register<Surface3DControl, double[,]?>(nameof(Surface));

    public static readonly StyledProperty<string?> XNameProperty =
        AvaloniaProperty.Register<Surface3DControl, string?>(nameof(XName));

    public static readonly StyledProperty<string?> YNameProperty =
        AvaloniaProperty.Register<Surface3DControl, string?>(nameof(YName));

    public static readonly StyledProperty<string?> ResponseNameProperty =
        AvaloniaProperty.Register<Surface3DControl, string?>(nameof(ResponseName));

    public static readonly StyledProperty<double> ColorMinProperty =
        AvaloniaProperty.Register<Surface3DControl, double>(nameof(ColorMin), double.NaN);

    public static readonly StyledProperty<double> ColorMaxProperty =
        AvaloniaProperty.Register<Surface3DControl, double>(nameof(ColorMax), double.NaN);

    public static readonly StyledProperty<IReadOnlyList<SurfaceRunPoint>?> ObservedPointsProperty =
        AvaloniaProperty.Register<Surface3DControl, IReadOnlyList<SurfaceRunPoint>?>(nameof(ObservedPoints));

    // Extent of the coded grid px 0‥1 maps over — [-1, 1] both ways when unset.
    public static readonly StyledProperty<SurfaceExtent?> ExtentProperty =
        AvaloniaProperty.Register<Surface3DControl, SurfaceExtent?>(nameof(Extent));

    public SurfaceExtent? Extent
    {
        get => GetValue(ExtentProperty);
        set => SetValue(ExtentProperty, value);
    }

    /// <summary>
    /// Falls back to SurfaceExtent.Coded both when Extent is null and when it reports IsValid
    /// false.
    /// </summary>
    private SurfaceExtent Span => Extent is { IsValid: true } extent ? extent : SurfaceExtent.Coded;

    public IReadOnlyList<SurfaceRunPoint>? ObservedPoints
    {
        get => GetValue(ObservedPointsProperty);
        set => SetValue(ObservedPointsProperty, value);
    }

    static Surface3DControl()
    {
        // Any change to these properties triggers a redraw; the orbit angles are plain fields, so
        // the drag handler has to call InvalidateVisual itself.
        AffectsRender<Surface3DControl>(
            SurfaceProperty, XNameProperty, YNameProperty, ResponseNameProperty,
            ColorMinProperty, ColorMaxProperty, ObservedPointsProperty, ExtentProperty);
    }

    public Surface3DControl()
    {
        // Clips shapes and labels that land outside the control's bounds.
        ClipToBounds = true;
    }

    // Drag-to-orbit, persisted per instance.
    private double _azimuth = 0.7;
    /// <summary>
    /// Tilt in radians, kept between 0.15 and ZScale by the move handler; the azimuth above has no
    /// bound.
    /// </summary>
    private double _elevation = 1.0;
    /// <summary>
    /// Position of an active drag; null when no press is in progress, which makes OnPointerMoved
    /// ignore plain hovering.
    /// </summary>
    private Point? _lastDrag;

    public double[,]? Surface
    {
        get => GetValue(SurfaceProperty);
        set => SetValue(SurfaceProperty, value);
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

    public string? ResponseName
    {
        get => GetValue(ResponseNameProperty);
        set => SetValue(ResponseNameProperty, value);
    }

    // Colour domain for the legend; the surface's own span is used when unset.
    public double ColorMin
    {
        get => GetValue(ColorMinProperty);
        set => SetValue(ColorMinProperty, value);
    }

    public double ColorMax
    {
        get => GetValue(ColorMaxProperty);
        set => SetValue(ColorMaxProperty, value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        // Only records the start point; rotation happens in OnPointerMoved.
        _lastDrag = e.GetPosition(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Ignores moves with no preceding press or without the left button held.
        if (_lastDrag is not { } previous || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var position = e.GetPosition(this);
        // Each pixel turns the view by 0.01 rad, so a 100-pixel horizontal drag adds 1 rad of
        // azimuth; vertical drags tilt, clamped to [0.15, 1.5].
        _azimuth += (position.X - previous.X) * 0.01;
        _elevation = Math.Clamp(_elevation + (position.Y - previous.Y) * 0.01, 0.15, ZScale);
        // Storing the new position makes each step relative to the previous move rather than to
        // the press point.
        _lastDrag = position;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        _lastDrag = null;
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var surface = Surface;
        var size = Bounds;
        if (surface is null || size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        var rows = surface.GetLength(0);
        var cols = surface.GetLength(1);
        // A single row or column can't form a cell, and ColX and ColY divide by cols - 1 and rows
        // - 1.
        if (rows < 2 || cols < 2)
        {
            return;
        }

        // Surface span for normalisation, and the colour domain.
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        // NaN entries are holes and are left out of the span; foreach over a 2D array visits every
        // element.
        foreach (var value in surface)
        {
            if (!double.IsNaN(value))
            {
                if (value < min) min = value;
                if (value > max) max = value;
            }
        }

        // min stays infinite only when every value is NaN.
        if (double.IsInfinity(min))
        {
            return;
        }

        var cmin = ColorMin;
        var cmax = ColorMax;
        // The configured domain is used only when both bounds are set and differ by at least
        // 1e-12; otherwise the data's own span applies, e.g. values 3..9 with ColorMin unset give
        // cmin 3, cmax 9.
        if (double.IsNaN(cmin) || double.IsNaN(cmax) || cmax - cmin < 1e-12)
        {
            cmin = min;
            cmax = max;
        }

        var crange = cmax - cmin;
        // A flat domain puts every cell at mid-height and mid-ramp instead of dividing by a
        // near-zero range.
        var flat = crange < 1e-12;

        // Caps the drawn grid at about MaxCells cells per side: 101 rows give stride 101 / 40 = 2,
        // so cells span rows 0-2, 2-4 … 98-100, while 30 rows keep stride 1.
        var stride = Math.Max(1, rows / MaxCells);
        var strideCols = Math.Max(1, cols / MaxCells);
        var cosA = Math.Cos(_azimuth);
        var sinA = Math.Sin(_azimuth);
        var cosE = Math.Cos(_elevation);
        var sinE = Math.Sin(_elevation);
        var origin = Span;

        // Projection as a local so the visible cells can be collected, depth-sorted,
        // then drawn back to front.
        (double X, double Y, double Z) Projected(double x, double y, double z)
        {
            // Rotates about the vertical axis by the azimuth, then tilts by the elevation; x1
            // becomes screen X, -z2 screen Y so higher values point up, and y2 the depth used for
            // sorting.
            var x1 = x * cosA - y * sinA;
            var y1 = x * sinA + y * cosA;
            var y2 = y1 * cosE - z * sinE;
            var z2 = y1 * sinE + z * cosE;
            return (x1, -z2, y2);
        }

        // Maps grid indices onto -1..1: with 5 columns, c = 0..4 gives -1, -0.5, 0, 0.5, 1.
        double ColX(int c) => -1 + 2.0 * c / (cols - 1);
        double ColY(int r) => -1 + 2.0 * r / (rows - 1);

        double ColZ(int r, int c)
        {
            // With cmin 10 and cmax 20, a value 15 gives 0.5 and height 0, while 25 is clamped to
            // 1 and height 0.75, so heights stay within ±ZScale/2.
            var value = flat ? 0.5 : Math.Clamp((surface[r, c] - cmin) / crange, 0, 1);
            return (value - 0.5) * ZScale;
        }

        // Cells, collected for depth sorting.
        var cells = new List<(double Depth, (double X, double Y, double Z)[] Pts, Color Color)>();

        // Any NaN corner drops the quad, and because floor and surface calls test the same grid
        // values the shadow goes too. Depth is the mean projected depth of the four corners, and
        // the colour comes from their mean normalised value.
        void Cell(bool floor, int r, int c, int r2, int c2)
        {
            var corners = new (int r, int c)[] { (r, c), (r, c2), (r2, c2), (r2, c) };
            var pts = new (double X, double Y, double Z)[4];
            var depth = 0.0;
            var mean = 0.0;
            for (var i = 0; i < 4; i++)
            {
                var (rr, cc) = corners[i];
                if (double.IsNaN(surface[rr, cc]))
                {
                    return;
                }

                pts[i] = Projected(ColX(cc), ColY(rr), floor ? FloorZ : ColZ(rr, cc));
                depth += pts[i].Z;
                mean += flat ? 0.5 : Math.Clamp((surface[rr, cc] - cmin) / crange, 0, 1);
            }

            mean /= 4;
            var ramp = TernaryMath.Ramp(mean);
            // The shadow reuses the ramp colour at alpha 112 so it reads as a translucent
            // footprint.
            var color = floor ? Color.FromArgb(112, ramp.R, ramp.G, ramp.B) : ramp;
            cells.Add((depth / 4, pts, color));
        }

        for (var r = 0; r + stride < rows; r += stride)
        {
            for (var c = 0; c + strideCols < cols; c += strideCols)
            {
                // The shadow is added before the surface cell, but the final drawing order comes
                // from the depth sort.
                Cell(true, r, c, r + stride, c + strideCols); // floor shadow
                Cell(false, r, c, r + stride, c + strideCols);
            }
        }

        // Navigation frame: the floor square, then the vertical edge at the left-most corner.
        var f00 = Projected(-1, -1, FloorZ);
        var f10 = Projected(1, -1, FloorZ);
        var f11 = Projected(1, 1, FloorZ);
        var f01 = Projected(-1, 1, FloorZ);
        var edges = new (double x, double y)[] { (-1, -1), (1, -1), (1, 1), (-1, 1) };
        var edgeX = -1.0;
        var edgeY = -1.0;
        var nearest = double.PositiveInfinity;
        // Picks the corner with the smallest projected screen X, i.e. the left-most on screen, to
        // carry the Z axis.
        foreach (var (x, y) in edges)
        {
            var depth = Projected(x, y, FloorZ).X;
            if (depth < nearest)
            {
                nearest = depth;
                edgeX = x;
                edgeY = y;
            }
        }

        // The axis runs from -0.75 to 0.75, the full height range ColZ can produce.
        var base0 = Projected(edgeX, edgeY, -0.75);
        var base1 = Projected(edgeX, edgeY, 0.75);
        var minX = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var minY = double.PositiveInfinity;
        var maxY = double.NegativeInfinity;

        // Grows the screen-space bounding box so the fit below keeps the frame, the Z axis and
        // every cell corner visible.
        void Note((double X, double Y, double Z) p)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }

        Note(f00); Note(f10); Note(f01); Note(f11); Note(base0); Note(base1);
        foreach (var (_, pts, _) in cells)
        {
            foreach (var p in pts)
            {
                Note(p);
            }
        }

        // Reserves 54 px on the right for the legend and 30 px margins; the smaller ratio keeps
        // the aspect uniform and the offsets centre the box. E.g. a 454×400 control leaves
        // 340×340, and a box 2.4 wide by 2 tall gives scale min(340/2.4, 340/2) ≈ 141.7.
        var width = size.Width - 54.0;
        var scale = Math.Min((width - 60) / Math.Max(1e-9, maxX - minX),
                             (size.Height - 60) / Math.Max(1e-9, maxY - minY));
        var offX = 30 - minX * scale + (width - 60 - (maxX - minX) * scale) / 2;
        var offY = 30 - minY * scale + (size.Height - 60 - (maxY - minY) * scale) / 2;

        Point To((double X, double Y, double Z) p) => new(p.X * scale + offX, p.Y * scale + offY);

        var faint = new Pen(new SolidColorBrush(Color.FromRgb(136, 136, 136)), 1);
        context.DrawLine(faint, To(f00), To(f10));
        context.DrawLine(faint, To(f10), To(f11));
        context.DrawLine(faint, To(f11), To(f01));
        context.DrawLine(faint, To(f01), To(f00));

        // Larger depth values are drawn first, so quads with smaller depth paint over them;
        // shadows sort together with surface cells.
        cells.Sort((a, b) => b.Depth.CompareTo(a.Depth));
        // Thin, mostly transparent outline drawn on each cell.
        var wire = new Pen(new SolidColorBrush(Color.FromArgb(36, 0, 0, 0)), 0.3);
        // Same height mapping as ColZ for arbitrary values; it is used only below, where crange >
        // 0.
        double CoordY(double value) => (Math.Clamp((value - cmin) / crange, 0, 1) - 0.5) * ZScale;

        foreach (var (_, pts, color) in cells)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(To(pts[0]), true);
                for (var i = 1; i < pts.Length; i++)
                {
                    ctx.LineTo(To(pts[i]));
                }

                ctx.EndFigure(true);
            }

            context.DrawGeometry(new SolidColorBrush(color), wire, geometry);
        }

        // Observed points as "did it perform as modelled" rods, only when a ramp to
        // colour them by exists.
        if (ObservedPoints is { } observedPoints && crange > 0)
        {
            var ink = new Pen(new SolidColorBrush(Color.FromRgb(64, 64, 64)), 1.2);
            var inkStrong = new Pen(new SolidColorBrush(Color.FromRgb(32, 32, 32)), 1.1);
            var red = new Pen(new SolidColorBrush(Color.FromRgb(198, 40, 40)), 2.2);
            foreach (var point in observedPoints)
            {
                // Points off the current slice, or with any NaN coordinate or value, are skipped.
                if (point.OffSlice || double.IsNaN(point.X) || double.IsNaN(point.Y)
                    || double.IsNaN(point.Observed) || double.IsNaN(point.Fitted))
                {
                    continue;
                }

                // Converts real units to the plane's -1..1 through the extent's 0..1
                // normalisation, e.g. normalised 0.25 becomes -0.5.
                var cx = 2 * origin.NormalizeX(point.X) - 1;
                var cy = 2 * origin.NormalizeY(point.Y) - 1;
                var at = To(Projected(cx, cy, CoordY(point.Observed)));
                var on = To(Projected(cx, cy, CoordY(point.Fitted)));
                // The rod runs from the fitted height to the observed height at the same plane
                // position.
                context.DrawLine(ink, on, at); // the deviation from the fitted surface

                // The dot takes the observed value's colour in the surface's domain, clamped to
                // the ramp ends.
                var low = Math.Clamp((point.Observed - cmin) / crange, 0, 1);
                // Selected runs get a larger dot with a red outline.
                var radius = point.IsSelected ? 6.0 : 4.5;
                context.DrawEllipse(
                    new SolidColorBrush(TernaryMath.Ramp(low)), point.IsSelected ? red : inkStrong,
                    at, radius, radius);
            }
        }

        var axisPen = new Pen(new SolidColorBrush(Color.FromRgb(64, 64, 64)), 1.2);
        var tick = 8.0;
        // Projected floor centre, used to decide which side of the Z axis gets labels.
        var origin3 = Projected(0, 0, FloorZ);

        // X axis, along the visible floor edge the surface sits behind.
        context.DrawLine(axisPen, To(f00), To(f10));
        // Tick values come from AxisTicks.Nice over the extent in real units and are placed back
        // on the y = -1 floor edge.
        foreach (var value in AxisTicks.Nice(origin.XMin, origin.XMax, 5))
        {
            var anchor = To(Projected(2 * origin.NormalizeX(value) - 1, -1, FloorZ));
            context.DrawLine(axisPen, anchor, new Point(anchor.X, anchor.Y + tick));
            // Invariant culture with up to two decimals, independent of the user's locale.
            var text = Fmt(value.ToString("0.##", CultureInfo.InvariantCulture), false, 9);
            context.DrawText(text, new Point(anchor.X - text.Width / 2, anchor.Y + tick + 2));
        }

        var xTitleAnchor = To(Projected(0, -1, FloorZ));
        // Falls back to "X" when no name is set.
        var xTitle = Fmt(string.IsNullOrEmpty(XName) ? "X" : XName!, true, 12);
        context.DrawText(xTitle, new Point(xTitleAnchor.X - xTitle.Width / 2, xTitleAnchor.Y + tick + 16));

        // Y axis, along the other floor edge, ticks pointing away from the cube.
        context.DrawLine(axisPen, To(f00), To(f01));
        foreach (var value in AxisTicks.Nice(origin.YMin, origin.YMax, 5))
        {
            // Placed along the x = -1 floor edge, with ticks drawn leftwards in screen space.
            var anchor = To(Projected(-1, 2 * origin.NormalizeY(value) - 1, FloorZ));
            context.DrawLine(axisPen, anchor, new Point(anchor.X - tick, anchor.Y));
            var text = Fmt(value.ToString("0.##", CultureInfo.InvariantCulture), false, 9);
            context.DrawText(text, new Point(anchor.X - tick - 3 - text.Width, anchor.Y - text.Height / 2));
        }

        var yTitleAnchor = To(Projected(-1, 0, FloorZ));
        var yTitle = Fmt(string.IsNullOrEmpty(YName) ? "Y" : YName!, true, 12);
        context.DrawText(yTitle, new Point(yTitleAnchor.X - yTitle.Width - tick - 8, yTitleAnchor.Y - yTitle.Height / 2));

        // Z axis at the left-most base corner, labels on the side facing away from the
        // floor's centre.
        var zFoot = To(base0);
        // If the axis foot lies left of the floor centre on screen, ticks and labels go left;
        // otherwise right.
        var zSign = zFoot.X <= To(origin3).X ? -1.0 : 1.0;
        context.DrawLine(axisPen, To(base0), To(base1));
        // Five evenly spaced levels across the colour domain: cmin 10 and cmax 20 give labels 10,
        // 12.5, 15, 17.5, 20, each at its matching surface height.
        for (var index = 0; index <= 4; index++)
        {
            var z = index / 4.0;
            var anchor = To(Projected(edgeX, edgeY, (z - 0.5) * ZScale));
            context.DrawLine(axisPen, anchor, new Point(anchor.X + zSign * tick, anchor.Y));
            var text = Fmt((cmin + crange * z).ToString("0.#", CultureInfo.InvariantCulture), false, 9);
            var labelX = zSign < 0 ? anchor.X - tick - 3 - text.Width : anchor.X + tick + 3;
            context.DrawText(text, new Point(labelX, anchor.Y - text.Height / 2));
        }

        // The response title sits above the top of the Z axis, on the same side as its labels.
        if (!string.IsNullOrEmpty(ResponseName))
        {
            var top = To(base1);
            var label = Fmt(ResponseName!, true, 11);
            var labelX = zSign < 0 ? top.X - label.Width - tick : top.X + tick;
            context.DrawText(label, new Point(labelX, top.Y - label.Height - 2));
        }

        // Colour legend.
        var barHeight = Math.Min(size.Height * 0.55, 190.0);
        // The bar sits in the reserved 54 px strip, 14 px wide, vertically centred, no taller than
        // 190 px or 55% of the height.
        var barRect = new Rect(size.Width - 54 + 6, (size.Height - barHeight) / 2, 14, barHeight);
        TernaryMath.DrawScale(context, barRect, cmin, cmax);
    }

    /// <summary>
    /// Shared text factory: invariant culture, left-to-right, default font family, semibold for
    /// titles, dark grey.
    /// </summary>
    private static FormattedText Fmt(string text, bool bold, double size)
        => new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: bold ? FontWeight.SemiBold : FontWeight.Normal),
            size, new SolidColorBrush(Color.FromRgb(48, 48, 48)));

    /// <summary>
    /// Total height of the surface band, and also the upper limit of the elevation angle.
    /// </summary>
    private const double ZScale = 1.5;
    /// <summary>
    /// The floor sits just below the lowest surface height of -0.75.
    /// </summary>
    private const double FloorZ = -0.9;
    /// <summary>
    /// Per-side cell limit used to derive the row and column strides.
    /// </summary>
    private const int MaxCells = 40;
}
