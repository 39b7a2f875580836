/*
 * Draws a ternary contour plot of a TernarySurfaceData in Avalonia. Render maps the surface's
 * triangular grid of (ct, dk) indices to pixels inside an equilateral triangle and fills each
 * small cell with a colour from TernaryMath.Ramp. It then traces iso-lines cell by cell, masks
 * negative-margin regions gray, and adds the outline, corner names, level labels and a scale bar.
 * Paint order matters because later layers cover earlier ones: the opaque mask hides fills and
 * iso-lines under it, and labels sit above both. Nothing survives between Render calls; the label
 * anchors are rebuilt on each pass, and TernaryMath supplies the ramp shared by the cells and the
 * scale bar.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Core.Analysis;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Native Avalonia renderer for a mixture ternary contour surface. The simplex is subdivided into r² small cells; each
/// is filled with the <see cref="TernaryMath"/> sequential ramp at the mean of its three corner values. Iso-lines are
/// drawn by marching triangles, and the chord midpoint nearest the triangle centroid gets the value label. Points with
/// a negative margin are masked light gray on top.
/// </summary>
public sealed class TernaryContourControl : Control
{
    /// <summary>
    /// Render reads Resolution, Min, Max, Value, Margin, HasInfeasible and Pseudo from this
    /// surface; a null surface draws nothing.
    /// </summary>
    public static readonly StyledProperty<TernarySurfaceData?> SurfaceProperty =
        AvaloniaProperty.Register<TernaryContourControl, TernarySurfaceData?>(nameof(Surface));

    /// <summary>
    /// Names for corners A, B and C in that order; any entry past the list's end falls back to its
    /// letter.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<string>?> ComponentNamesProperty =
        AvaloniaProperty.Register<TernaryContourControl, IReadOnlyList<string>?>(nameof(ComponentNames));

    public static readonly StyledProperty<int> LevelsProperty =
        AvaloniaProperty.Register<TernaryContourControl, int>(nameof(Levels), 12);

    /// <summary>
    /// Every level index divisible by this value gets one boxed label; 0 or a negative value turns
    /// labels off. Example: 12 levels and a value of 3 label indices 3, 6 and 9.
    /// </summary>
    public static readonly StyledProperty<int> LabelEveryNthProperty =
        AvaloniaProperty.Register<TernaryContourControl, int>(nameof(LabelEveryNth), 0);

    static TernaryContourControl()
    {
        // A change to any of these four properties invalidates the visual, so Render runs again.
        AffectsRender<TernaryContourControl>(SurfaceProperty, ComponentNamesProperty, LevelsProperty, LabelEveryNthProperty);
    }

    public TernarySurfaceData? Surface { get => GetValue(SurfaceProperty); set => SetValue(SurfaceProperty, value); }

    public IReadOnlyList<string>? ComponentNames { get => GetValue(ComponentNamesProperty); set => SetValue(ComponentNamesProperty, value); }

    /// <summary>Number of equal-width iso intervals, floored at 2.</summary>
    public int Levels { get => GetValue(LevelsProperty); set => SetValue(LevelsProperty, value); }

    public int LabelEveryNth { get => GetValue(LabelEveryNthProperty); set => SetValue(LabelEveryNthProperty, value); }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var surface = Surface;
        var bounds = Bounds;
        if (surface is null || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        int r = surface.Resolution;
        double min = surface.Min;
        double range = surface.Max - min;
        // A flat surface would divide by zero in Norm; with range 1 every value normalises to
        // about 0, the bottom of the ramp.
        if (range <= 1e-12)
        {
            range = 1.0;
        }

        // Triangle vertices (apex A top, B bottom-left, C bottom-right) beside a right-hand gutter reserved for the
        // scale bar.
        const double gutter = 58.0;
        double drawW = bounds.Width - gutter;
        // The side is capped by the width left of the gutter and by the height, each less a 60px
        // margin. Example: 600×500 bounds give drawW 542, side min(482, 508.1) = 482 and top (500
        // − 417.4) / 2 ≈ 41.3, centring the triangle vertically.
        double triSide = Math.Min(drawW - 60.0, (bounds.Height - 60.0) / TernaryMath.Height);
        double cx = drawW / 2.0;
        double top = (bounds.Height - triSide * TernaryMath.Height) / 2.0;
        var apex = new Point(cx, top);
        var bottomLeft = new Point(cx - triSide / 2.0, top + triSide * TernaryMath.Height);
        var bottomRight = new Point(cx + triSide / 2.0, top + triSide * TernaryMath.Height);

        // Barycentric (ct / r = proportion of A, dk / r of B, the rest of C) → pixel.
        Point Pos(int ct, int dk)
        {
            // With r = 10, (10, 0) lands on the apex, (0, 10) on the bottom-left corner and (0, 0)
            // on the bottom-right; callers keep ct + dk ≤ r.
            double a = (double)ct / r;
            double b = (double)dk / r;
            double c = (double)(r - ct - dk) / r;
            return new Point(a * apex.X + b * bottomLeft.X + c * bottomRight.X, a * apex.Y + b * bottomLeft.Y + c * bottomRight.Y);
        }

        double Norm(int ct, int dk) => (surface.Value(ct, dk) - min) / range;

        double Mar(int ct, int dk) => surface.Margin(ct, dk);

        // Triangle centroid; each labelled level's text goes to the chord midpoint closest to it.
        var anchor = new Point((apex.X + bottomLeft.X + bottomRight.X) / 3.0, (apex.Y + bottomLeft.Y + bottomRight.Y) / 3.0);
        var mask = Color.FromRgb(201, 201, 201);

        // Cell fills first, then the iso-lines, then the infeasible mask on top.
        for (int ct = 0; ct < r; ct++)
        {
            // Row ct holds r − ct up-cells and r − ct − 1 down-cells, giving r(r+1)/2 + r(r−1)/2 =
            // r² cells; r = 2 yields three up-cells and one down-cell.
            for (int dk = 0; dk < r - ct; dk++)
            {
                FillCell(context, Pos(ct, dk), Pos(ct + 1, dk), Pos(ct, dk + 1),
                    TernaryMath.Ramp((Norm(ct, dk) + Norm(ct + 1, dk) + Norm(ct, dk + 1)) / 3.0));
                // A down-cell exists only while its far vertex (ct + 1, dk + 1) stays inside the
                // simplex, that is ct + dk + 2 ≤ r.
                if (ct + dk < r - 1)
                {
                    FillCell(context, Pos(ct + 1, dk), Pos(ct, dk + 1), Pos(ct + 1, dk + 1),
                        TernaryMath.Ramp((Norm(ct + 1, dk) + Norm(ct, dk + 1) + Norm(ct + 1, dk + 1)) / 3.0));
                }
            }
        }

        int levels = Math.Max(2, Levels);
        var isoPen = new Pen(new SolidColorBrush(Color.FromArgb(153, 32, 32, 32)), 0.9);
        int labelNth = Math.Max(0, LabelEveryNth);
        // One label candidate per level index, replaced whenever a later chord midpoint lies
        // closer to the centroid.
        var anchors = new Dictionary<int, (Point Position, double Distance, double Value)>();

        // Each grid vertex yields an up-pointing cell and, away from the edge, a down-pointing one.
        for (int level = 1; level < levels; level++)
        {
            // Thresholds split the range into equal intervals and skip both ends; min 0, max 24
            // and 12 levels put lines at 2, 4, …, 22.
            double value = min + range * level / levels;
            bool wantLabel = labelNth > 0 && level % labelNth == 0;
            for (int ct = 0; ct < r; ct++)
            {
                for (int dk = 0; dk < r - ct; dk++)
                {
                    // Iso tests use raw surface values against thresholds in the same units, while
                    // the fills use normalised values.
                    DrawIso(context, isoPen, value, level, wantLabel, anchor, anchors,
                        Pos(ct, dk), surface.Value(ct, dk), Pos(ct + 1, dk), surface.Value(ct + 1, dk), Pos(ct, dk + 1), surface.Value(ct, dk + 1));
                    if (ct + dk < r - 1)
                    {
                        DrawIso(context, isoPen, value, level, wantLabel, anchor, anchors,
                            Pos(ct + 1, dk), surface.Value(ct + 1, dk), Pos(ct, dk + 1), surface.Value(ct, dk + 1), Pos(ct + 1, dk + 1), surface.Value(ct + 1, dk + 1));
                    }
                }
            }
        }

        // The mask pass runs after the iso-lines so infeasible areas hide both the fill and any
        // contour crossing them.
        if (surface.HasInfeasible)
        {
            for (int ct = 0; ct < r; ct++)
            {
                for (int dk = 0; dk < r - ct; dk++)
                {
                    GrayCut(context, mask, Pos(ct, dk), Mar(ct, dk), Pos(ct + 1, dk), Mar(ct + 1, dk), Pos(ct, dk + 1), Mar(ct, dk + 1));
                    if (ct + dk < r - 1)
                    {
                        GrayCut(context, mask, Pos(ct + 1, dk), Mar(ct + 1, dk), Pos(ct, dk + 1), Mar(ct, dk + 1), Pos(ct + 1, dk + 1), Mar(ct + 1, dk + 1));
                    }
                }
            }
        }

        // The outline is drawn after the mask so the triangle's edges stay visible over gray
        // regions.
        var outline = new Pen(new SolidColorBrush(Color.FromRgb(80, 80, 80)), 1.0);
        context.DrawLine(outline, apex, bottomLeft);
        context.DrawLine(outline, bottomLeft, bottomRight);
        context.DrawLine(outline, bottomRight, apex);

        var names = ComponentNames;
        // The pseudo suffix is added to the A label only.
        string suffix = surface.Pseudo ? " (Pseudo)" : string.Empty;
        string labelA = (names is not null && names.Count > 0 ? names[0] : "A") + suffix;
        string labelB = names is not null && names.Count > 1 ? names[1] : "B";
        string labelC = names is not null && names.Count > 2 ? names[2] : "C";
        TernaryMath.Label(context, labelA, new Point(apex.X - 6.0, apex.Y - 18.0), bold: true);
        TernaryMath.Label(context, labelB, new Point(bottomLeft.X - 12.0, bottomLeft.Y + 4.0), bold: true);
        TernaryMath.Label(context, labelC, new Point(bottomRight.X - 6.0, bottomRight.Y + 4.0), bold: true);

        // Level labels are painted after every line and fill so nothing covers them; values show
        // at most one decimal in invariant culture.
        foreach (var anchored in anchors.Values)
        {
            TernaryMath.LabelBoxed(context, anchored.Value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), anchored.Position);
        }

        // Colour scale bar of the same surface in the gutter, centred on the triangle's height.
        double barHeight = Math.Min(triSide * TernaryMath.Height * 0.6, 200.0);
        var bar = new Rect(bounds.Width - gutter + 8.0, top + (triSide * TernaryMath.Height - barHeight) / 2.0, 14.0, barHeight);
        // Ticks use surface.Max rather than min + range, so a flat surface still shows its true
        // value.
        TernaryMath.DrawScale(context, bar, min, surface.Max);
    }

    /// <summary>Flat triangular cell fill.</summary>
    private static void FillCell(DrawingContext context, Point p1, Point p2, Point p3, Color color)
    {
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(p1, isFilled: true);
            g.LineTo(p2);
            g.LineTo(p3);
            g.EndFigure(isClosed: true);
        }
        context.DrawGeometry(new SolidColorBrush(color), null, geometry);
    }

    private static void FillPolygon(DrawingContext context, Color color, params Point[] pts)
    {
        // Callers pass three or four points; pts[0] needs at least one.
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(pts[0], isFilled: true);
            for (int i = 1; i < pts.Length; i++)
            {
                g.LineTo(pts[i]);
            }

            g.EndFigure(isClosed: true);
        }
        context.DrawGeometry(new SolidColorBrush(color), null, geometry);
    }

    /// <summary>Infeasible (negative-margin) parts of a cell, cut on linear edge interpolation.</summary>
    private static void GrayCut(DrawingContext context, Color gray, Point p1, double m1, Point p2, double m2, Point p3, double m3)
    {
        // A margin of exactly zero counts as feasible, not below.
        int below = (m1 < 0.0 ? 1 : 0) + (m2 < 0.0 ? 1 : 0) + (m3 < 0.0 ? 1 : 0);
        if (below == 0)
        {
            return;
        }

        // All three vertices negative: the whole cell is masked, with no interpolation needed.
        if (below == 3)
        {
            FillPolygon(context, gray, p1, p2, p3);
            return;
        }

        bool isolate = below == 1;
        Point iso, o1, o2;
        double isoM, m1o, m2o;
        // Picks the vertex on the minority side: with one negative vertex, that vertex; with two,
        // the single non-negative one. When neither earlier test matches, p3 is taken.
        if ((m1 < 0.0) == isolate && (m2 < 0.0) != isolate && (m3 < 0.0) != isolate) { iso = p1; isoM = m1; o1 = p2; m1o = m2; o2 = p3; m2o = m3; }
        else if ((m2 < 0.0) == isolate && (m1 < 0.0) != isolate && (m3 < 0.0) != isolate) { iso = p2; isoM = m2; o1 = p1; m1o = m1; o2 = p3; m2o = m3; }
        else { iso = p3; isoM = m3; o1 = p1; m1o = m1; o2 = p2; m2o = m2; }

        Point x1 = Cross(iso, isoM, o1, m1o);
        Point x2 = Cross(iso, isoM, o2, m2o);
        if (isolate)
        {
            // One negative corner: only the small triangle between it and the two zero crossings
            // is gray.
            FillPolygon(context, gray, iso, x1, x2);
        }
        else
        {
            // Two negative corners: the quad runs crossing, both negative vertices, crossing,
            // following the cell's edge so the outline never crosses itself.
            FillPolygon(context, gray, x1, o1, o2, x2);
        }
    }

    private static Point Cross(Point a, double ma, Point b, double mb)
    {
        // Linear zero of the margin along a→b; ma = −1 and mb = 3 give t = 0.25. Callers only pair
        // vertices of opposite sign, so the denominator is nonzero.
        double t = ma / (ma - mb);
        return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }

    /// <summary>One cell's iso-crossings at <paramref name="level"/>; cells without exactly two crossings are skipped.</summary>
    private static void DrawIso(DrawingContext context, Pen pen, double level, int levelIndex, bool wantLabel, Point centroid,
        Dictionary<int, (Point Position, double Distance, double Value)> anchors, Point p1, double v1, Point p2, double v2, Point p3, double v3)
    {
        // Three slots, but AddCross stops at two, so the third is never written.
        Span<Point> buffer = stackalloc Point[3];
        int found = 0;
        AddCross(ref found, buffer, level, p1, v1, p2, v2);
        AddCross(ref found, buffer, level, p2, v2, p3, v3);
        AddCross(ref found, buffer, level, p3, v3, p1, v1);
        // A vertex exactly equal to the level yields no crossing on either of its edges, so such a
        // cell can find fewer than two and draw no segment.
        if (found != 2)
        {
            return;
        }

        var a = buffer[0];
        var b = buffer[1];
        context.DrawLine(pen, a, b);
        if (wantLabel)
        {
            var mid = new Point((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
            // Squared distance ranks candidates the same as true distance without a square root.
            double dist = (mid.X - centroid.X) * (mid.X - centroid.X) + (mid.Y - centroid.Y) * (mid.Y - centroid.Y);
            if (!anchors.TryGetValue(levelIndex, out var kept) || dist < kept.Distance)
            {
                anchors[levelIndex] = (mid, dist, level);
            }
        }
    }

    private static void AddCross(ref int n, Span<Point> buffer, double level, Point pa, double va, Point pb, double vb)
    {
        // Skip when both ends lie on the same side of the level or one touches it (product ≥ 0),
        // when the edge is flat, or when two crossings are already stored.
        if ((va - level) * (vb - level) >= 0.0 || Math.Abs(vb - va) < 1e-12 || n >= 2)
        {
            return;
        }

        // Linear interpolation along the edge; va = 1, vb = 5 and level 2 give t = 0.25, a quarter
        // of the way from pa.
        double t = (level - va) / (vb - va);
        buffer[n++] = new Point(pa.X + (pb.X - pa.X) * t, pa.Y + (pb.Y - pa.Y) * t);
    }
}

/// <summary>
/// Native colour and drawing helpers of the ternary contour surface: the blue/teal/gold/red sequential ramp, the
/// scale bar with its bordered strip and tick values, and the plain and boxed text labels.
/// </summary>
internal static class TernaryMath
{
    /// <summary>
    /// √3 / 2, the height of an equilateral triangle with side 1, used to scale the triangle's
    /// vertical extent.
    /// </summary>
    public const double Height = 0.8660254037844386;

    public static Color Ramp(double t)
    {
        var low = (r: 0.03, g: 0.20, b: 0.55);
        var mid = (r: 0.10, g: 0.65, b: 0.55);
        var high = (r: 0.85, g: 0.82, b: 0.20);
        var max = (r: 0.75, g: 0.12, b: 0.12);
        // Clamping pins out-of-range inputs to the end colours; each third of [0, 1] then blends
        // two adjacent stops.
        t = Math.Clamp(t, 0.0, 1.0);
        // Example t = 0.5 takes the mid→high segment with local 0.5, giving RGB (121, 187, 96); t
        // = 1 falls to the last arm and returns the max stop exactly.
        var (from, to, local) = t switch
        {
            < 1.0 / 3.0 => (low, mid, t / (1.0 / 3.0)),
            < 2.0 / 3.0 => (mid, high, (t - 1.0 / 3.0) / (1.0 / 3.0)),
            _ => (high, max, (t - 2.0 / 3.0) / (1.0 / 3.0)),
        };

        // Each channel blends the two stops by local, scales to 0–255 and rounds to the nearest
        // byte.
        byte Ch(double a, double b) => (byte)Math.Round(255.0 * (a + (b - a) * local));
        return Color.FromRgb(Ch(from.r, to.r), Ch(from.g, to.g), Ch(from.b, to.b));
    }

    /// <summary>Scale bar: 48 ramp slices from max at the top to min at the foot, a #606060 0.8px border, and five
    /// ticks with their values.</summary>
    public static void DrawScale(DrawingContext context, Rect bar, double min, double max)
    {
        for (int i = 0; i < 48; i++)
        {
            // Each slice samples the ramp at its own centre, so the top slice (t ≈ 0.990) shows
            // the max end.
            double t = 1.0 - (i + 0.5) / 48.0;
            // A little overdraw so the stacked slices show no seams; the border below repaints the true edges on top.
            double y = bar.Y + bar.Height * i / 48.0;
            context.FillRectangle(new SolidColorBrush(Ramp(t)), new Rect(bar.X, y, bar.Width, bar.Height / 48.0 + 0.6));
        }

        var border = new Pen(new SolidColorBrush(Color.FromRgb(96, 96, 96)), 0.8);
        context.DrawRectangle(null, border, bar);

        // Five ticks from top to bottom; min 0 and max 20 label them 20, 15, 10, 5 and 0.
        for (int i = 0; i <= 4; i++)
        {
            double f = i / 4.0;
            double y = bar.Y + bar.Height * f;
            context.DrawLine(border, new Point(bar.Right, y), new Point(bar.Right + 3, y));
            Label(context, (max - (max - min) * f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture), new Point(bar.Right + 5, y - 6), bold: false);
        }
    }

    public static void Label(DrawingContext context, string text, Point origin, bool bold)
    {
        context.DrawText(Format(text, bold), origin);
    }

    public static void LabelBoxed(DrawingContext context, string text, Point centre)
    {
        var formatted = Format(text, bold: false);
        // The box adds 2px of padding on each side and 1px above and below, centred on the given
        // point; the text is then drawn at the inset corner.
        var box = new Rect(centre.X - formatted.Width / 2.0 - 2, centre.Y - formatted.Height / 2.0 - 1, formatted.Width + 4, formatted.Height + 2);
        // White at alpha 204 with a 2px corner radius, so the contour beneath shows faintly
        // through the box.
        context.FillRectangle(new SolidColorBrush(Color.FromArgb(204, 255, 255, 255)), box, 2f);
        context.DrawText(formatted, new Point(box.X + 2, box.Y + 1));
    }

    private static FormattedText Format(string text, bool bold)
    {
        // Bold labels are SemiBold at size 12 and plain ones Normal at 10, both in the same dark
        // gray and invariant culture.
        return new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: bold ? FontWeight.SemiBold : FontWeight.Normal),
            bold ? 12 : 10, new SolidColorBrush(Color.FromRgb(48, 48, 48)));
    }
}
