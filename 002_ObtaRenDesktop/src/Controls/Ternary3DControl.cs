using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ObtaRen.Core.Analysis;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Revolvable 3D view of a mixture response over its three-component simplex: the triangular grid
/// of <see cref="TernarySurfaceData"/> lifted to the response height, orbited by dragging as in
/// <see cref="Surface3DControl"/>, its r² cells depth-sorted and filled with the
/// <see cref="TernaryMath"/> ramp (infeasible cells grey), over the floor triangle with the
/// component names at its corners and the colour scale beside it.
/// </summary>
public sealed class Ternary3DControl : Control
{
    public static readonly StyledProperty<TernarySurfaceData?> SurfaceProperty =
        AvaloniaProperty.Register<Ternary3DControl, TernarySurfaceData?>(nameof(Surface));

    public static readonly StyledProperty<IReadOnlyList<string>?> ComponentNamesProperty =
        AvaloniaProperty.Register<Ternary3DControl, IReadOnlyList<string>?>(nameof(ComponentNames));

    private const double ZScale = 1.2;
    private const double FloorZ = -0.75;
    private const double Gutter = 54.0;

    // The floor triangle, side 2, centred on the origin: A at the back, B left, C right.
    private static readonly (double X, double Y) A = (0, 2 * TernaryMath.Height * 2 / 3);
    private static readonly (double X, double Y) B = (-1, -2 * TernaryMath.Height / 3);
    private static readonly (double X, double Y) C = (1, -2 * TernaryMath.Height / 3);

    private double _azimuth = 0.25;
    private double _elevation = 1.0;
    private Point? _lastDrag;

    static Ternary3DControl()
    {
        AffectsRender<Ternary3DControl>(SurfaceProperty, ComponentNamesProperty);
    }

    public Ternary3DControl()
    {
        MinHeight = 300;
        ClipToBounds = true;
    }

    public TernarySurfaceData? Surface { get => GetValue(SurfaceProperty); set => SetValue(SurfaceProperty, value); }

    public IReadOnlyList<string>? ComponentNames { get => GetValue(ComponentNamesProperty); set => SetValue(ComponentNamesProperty, value); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        _lastDrag = e.GetPosition(this);
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_lastDrag is not { } previous || !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var position = e.GetPosition(this);
        _azimuth += (position.X - previous.X) * 0.01;
        // The same tilt limits as the Cartesian surface: never edge-on, never past the top.
        _elevation = Math.Clamp(_elevation + (position.Y - previous.Y) * 0.01, 0.15, 1.5);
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
        var bounds = Bounds;
        if (surface is null || bounds.Width <= Gutter + 60 || bounds.Height <= 60)
        {
            return;
        }

        int r = surface.Resolution;
        double min = surface.Min;
        double range = surface.Max - min;
        // A flat surface lies at mid height in the low colour instead of dividing by zero.
        bool flat = range <= 1e-12;
        double cosA = Math.Cos(_azimuth), sinA = Math.Sin(_azimuth);
        double cosE = Math.Cos(_elevation), sinE = Math.Sin(_elevation);

        (double X, double Y, double Z) Project(double x, double y, double z)
        {
            var x1 = x * cosA - y * sinA;
            var y1 = x * sinA + y * cosA;
            return (x1, -(y1 * sinE + z * cosE), y1 * cosE - z * sinE);
        }

        double Norm(int ct, int dk) => flat ? 0.5 : Math.Clamp((surface.Value(ct, dk) - min) / range, 0, 1);

        // Barycentric grid vertex (ct / r of A, dk / r of B, the rest of C) at its height.
        (double X, double Y, double Z) Vertex(int ct, int dk, bool floor)
        {
            double a = (double)ct / r, b = (double)dk / r, c = 1 - a - b;
            double z = floor ? FloorZ : (Norm(ct, dk) - 0.5) * ZScale;
            return Project(a * A.X + b * B.X + c * C.X, a * A.Y + b * B.Y + c * C.Y, z);
        }

        var cells = new List<(double Depth, (double X, double Y, double Z)[] Points, Color Color)>();
        var mask = Color.FromRgb(201, 201, 201);

        void Cell(int ct1, int dk1, int ct2, int dk2, int ct3, int dk3)
        {
            // A cell whose corners lie outside the constraints on average is masked grey, as in
            // the contour view.
            bool infeasible = surface.Margin(ct1, dk1) + surface.Margin(ct2, dk2) + surface.Margin(ct3, dk3) < 0;
            var color = infeasible ? mask : TernaryMath.Ramp((Norm(ct1, dk1) + Norm(ct2, dk2) + Norm(ct3, dk3)) / 3.0);
            // Each cell also casts a translucent shadow on the floor, as the Cartesian surface does.
            foreach (bool floor in new[] { true, false })
            {
                var points = new[] { Vertex(ct1, dk1, floor), Vertex(ct2, dk2, floor), Vertex(ct3, dk3, floor) };
                cells.Add(((points[0].Z + points[1].Z + points[2].Z) / 3, points, floor ? Color.FromArgb(112, color.R, color.G, color.B) : color));
            }
        }

        for (int ct = 0; ct < r; ct++)
        {
            for (int dk = 0; dk < r - ct; dk++)
            {
                Cell(ct, dk, ct + 1, dk, ct, dk + 1);
                if (ct + dk < r - 1)
                {
                    Cell(ct + 1, dk, ct, dk + 1, ct + 1, dk + 1);
                }
            }
        }

        var floorA = Vertex(r, 0, true);
        var floorB = Vertex(0, r, true);
        var floorC = Vertex(0, 0, true);

        // Fit every cell corner and the floor into the area left of the scale gutter.
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity, minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        void Note((double X, double Y, double Z) p)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }

        Note(floorA); Note(floorB); Note(floorC);
        foreach (var cell in cells)
        {
            foreach (var p in cell.Points) Note(p);
        }

        double width = bounds.Width - Gutter;
        double scale = Math.Min((width - 60) / Math.Max(1e-9, maxX - minX), (bounds.Height - 60) / Math.Max(1e-9, maxY - minY));
        double offX = 30 - minX * scale + (width - 60 - (maxX - minX) * scale) / 2;
        double offY = 30 - minY * scale + (bounds.Height - 60 - (maxY - minY) * scale) / 2;
        Point To((double X, double Y, double Z) p) => new(p.X * scale + offX, p.Y * scale + offY);

        var outline = new Pen(new SolidColorBrush(Color.FromRgb(80, 80, 80)), 1.0);
        context.DrawLine(outline, To(floorA), To(floorB));
        context.DrawLine(outline, To(floorB), To(floorC));
        context.DrawLine(outline, To(floorC), To(floorA));

        // Painter's algorithm: the farthest cells first.
        cells.Sort((a, b) => b.Depth.CompareTo(a.Depth));
        var wire = new Pen(new SolidColorBrush(Color.FromArgb(36, 0, 0, 0)), 0.3);
        foreach (var (_, points, color) in cells)
        {
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                g.BeginFigure(To(points[0]), isFilled: true);
                g.LineTo(To(points[1]));
                g.LineTo(To(points[2]));
                g.EndFigure(isClosed: true);
            }
            context.DrawGeometry(new SolidColorBrush(color), wire, geometry);
        }

        var names = ComponentNames;
        string suffix = surface.Pseudo ? " (Pseudo)" : string.Empty;
        string labelA = (names is { Count: > 0 } ? names[0] : "A") + suffix;
        string labelB = names is { Count: > 1 } ? names[1] : "B";
        string labelC = names is { Count: > 2 } ? names[2] : "C";
        // Each name sits just outside its corner of the surface, away from the triangle's centre.
        var corners = new[] { To(Vertex(r, 0, false)), To(Vertex(0, r, false)), To(Vertex(0, 0, false)) };
        var centre = (corners[0] + corners[1] + corners[2]) / 3;
        string[] cornerLabels = [labelA, labelB, labelC];
        for (int i = 0; i < 3; i++)
        {
            var away = corners[i] - centre;
            double length = Math.Max(1e-9, Math.Sqrt(away.X * away.X + away.Y * away.Y));
            var at = corners[i] + away * (16 / length);
            TernaryMath.Label(context, cornerLabels[i], new Point(at.X - 3.5 * cornerLabels[i].Length, at.Y - 8), bold: true);
        }

        double barHeight = Math.Min(bounds.Height * 0.55, 190.0);
        TernaryMath.DrawScale(context, new Rect(bounds.Width - Gutter + 6, (bounds.Height - barHeight) / 2, 14, barHeight), min, surface.Max);
    }
}
