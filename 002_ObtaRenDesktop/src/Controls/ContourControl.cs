using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ObtaRen.Core.Plots;

namespace ObtaRen.Desktop.Controls
{
    // Contour plot of a 2D surface over two factors, rendered directly with DrawingContext
    //
    // Each grid cell is filled with the shared colour ramp, then marching-squares isolines
    // are drawn on top and levels with a LabelEveryNth stride are labelled at the segment
    // midpoint nearest the plot centre; off-slice points are drawn as faint rings
    // Surface[row, col] is ordered in increasing y (row) and increasing x (col)

    public sealed class ContourControl : Control
    {
        public static readonly StyledProperty<double[,]> SurfaceProperty =
            AvaloniaProperty.Register<ContourControl, double[,]>(nameof(Surface));

        public static readonly StyledProperty<int> LevelsProperty =
            AvaloniaProperty.Register<ContourControl, int>(nameof(Levels), defaultValue: 12);

        public static readonly StyledProperty<int> LabelEveryNthProperty =
            AvaloniaProperty.Register<ContourControl, int>(nameof(LabelEveryNth), defaultValue: 0);

        public static readonly StyledProperty<string?> XNameProperty =
            AvaloniaProperty.Register<ContourControl, string?>(nameof(XName));

        public static readonly StyledProperty<string?> YNameProperty =
            AvaloniaProperty.Register<ContourControl, string?>(nameof(YName));

        public static readonly StyledProperty<string?> ResponseNameProperty =
            AvaloniaProperty.Register<ContourControl, string?>(nameof(ResponseName));

        public static readonly StyledProperty<double> ColorMinProperty =
            AvaloniaProperty.Register<ContourControl, double>(nameof(ColorMin), defaultValue: double.NaN);

        public static readonly StyledProperty<double> ColorMaxProperty =
            AvaloniaProperty.Register<ContourControl, double>(nameof(ColorMax), defaultValue: double.NaN);

        public static readonly StyledProperty<IReadOnlyList<SurfaceRunPoint>?> ObservedPointsProperty =
            AvaloniaProperty.Register<ContourControl, IReadOnlyList<SurfaceRunPoint>?>(nameof(ObservedPoints));

        static ContourControl()
        {
            AffectsRender<ContourControl>(
                SurfaceProperty, LevelsProperty, LabelEveryNthProperty, XNameProperty, YNameProperty,
                ResponseNameProperty, ColorMinProperty, ColorMaxProperty, ObservedPointsProperty, ExtentProperty);
        }

        // The factor span the grid covers; falls back to the coded span when absent or invalid
        public static readonly StyledProperty<SurfaceExtent?> ExtentProperty =
            AvaloniaProperty.Register<ContourControl, SurfaceExtent?>(nameof(Extent));

        public SurfaceExtent? Extent
        {
            get => GetValue(ExtentProperty);
            set => SetValue(ExtentProperty, value);
        }

        private SurfaceExtent Span
        {
            get
            {
                SurfaceExtent? extent = Extent;

                // An extent that is null or reports itself invalid is replaced by the coded span
                // so tick and point placement always has a usable range.
                return extent != null && extent.IsValid ? extent : SurfaceExtent.Coded;
            }
        }

        public IReadOnlyList<SurfaceRunPoint>? ObservedPoints
        {
            get => GetValue(ObservedPointsProperty);
            set => SetValue(ObservedPointsProperty, value);
        }

        public double[,]? Surface
        {
            get => GetValue(SurfaceProperty);
            set => SetValue(SurfaceProperty, value);
        }

        public int Levels
        {
            get => GetValue(LevelsProperty);
            set => SetValue(LevelsProperty, value);
        }

        public int LabelEveryNth
        {
            get => GetValue(LabelEveryNthProperty);
            set => SetValue(LabelEveryNthProperty, value);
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

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            double[,]? surface = Surface;
            Rect bounds = Bounds;
            if (surface == null || surface.Length == 0 || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            int rows = surface.GetLength(0);
            int cols = surface.GetLength(1);
            // Marching and cell fills need at least one cell, which takes two rows and two
            // columns.
            if (rows < 2 || cols < 2)
            {
                return;
            }

            // data range from finite cells only; NaN can appear at aliased corners
            double zmin = double.PositiveInfinity;
            double zmax = double.NegativeInfinity;
            foreach (double value in surface)
            {
                if (double.IsNaN(value))
                {
                    continue;
                }
                if (value < zmin)
                {
                    zmin = value;
                }
                if (value > zmax)
                {
                    zmax = value;
                }
            }
            // Infinity left in either bound means every cell was NaN, so there is nothing to scale
            // or draw.
            if (double.IsInfinity(zmin) || double.IsInfinity(zmax))
            {
                return;
            }
            double zrange = zmax - zmin;
            // A flat surface would give a zero range; using 1.0 keeps level spacing finite when
            // every value is equal.
            if (zrange <= 1e-12)
            {
                zrange = 1.0;
            }

            // shared cross-plot colour range; collapse to the data range when absent or degenerate
            double cmin = ColorMin;
            double cmax = ColorMax;
            // Falls back to the data range when either bound is unset (NaN) or the span is empty
            // or inverted, so crange is never zero here and Norm never divides by zero.
            if (double.IsNaN(cmin) || double.IsNaN(cmax) || (cmax - cmin) < 1e-12)
            {
                cmin = zmin;
                cmax = zmax;
            }
            double crange = cmax - cmin;
            if (crange <= 1e-12)
            {
                crange = zrange;
                cmax = cmin + crange;
            }

            // margins: left for y axis labels, right for the colour scale, bottom for x axis labels
            const double LeftMargin = 50.0;
            const double TopMargin = 14.0;
            const double RightMargin = 60.0;
            const double BottomMargin = 36.0;

            double plotLeft = LeftMargin;
            double plotTop = TopMargin;
            // The extra 8 px beyond the right margin leaves room between the plot edge and the
            // colour scale and its title.
            double plotRight = bounds.Width - RightMargin - 8.0;
            double plotBottom = bounds.Height - BottomMargin;
            // Below 20 px in either direction the plot would be unreadable, so nothing is drawn.
            if (plotRight - plotLeft < 20.0 || plotBottom - plotTop < 20.0)
            {
                return;
            }

            Rect plot = new Rect(plotLeft, plotTop, plotRight - plotLeft, plotBottom - plotTop);

            Point Pos(int row, int col)
            {
                double x = plot.X + col / (double)(cols - 1) * plot.Width;
                // Row 0 sits at the plot bottom because rows run in increasing y while screen y
                // grows downward.
                double y = plot.Bottom - row / (double)(rows - 1) * plot.Height;

                return new Point(x, y);
            }

            double Norm(int row, int col)
            {
                return (surface[row, col] - cmin) / crange;
            }

            // 1) cell fills using the shared ramp on each cell's mean normalized value
            // the plot is a single grid, so one fill per cell tiles the plot
            for (int row = 0; row < rows - 1; row++)
            {
                for (int col = 0; col < cols - 1; col++)
                {
                    double v00 = surface[row, col];
                    double v10 = surface[row + 1, col];
                    double v01 = surface[row, col + 1];
                    double v11 = surface[row + 1, col + 1];
                    // Cells with any NaN corner are left unfilled so the background shows through
                    // there.
                    if (double.IsNaN(v00) || double.IsNaN(v10) || double.IsNaN(v01) || double.IsNaN(v11))
                    {
                        continue;
                    }

                    // The colour is the mean of the four corner values normalized against the
                    // colour range; values outside that range give t below 0 or above 1, which the
                    // ramp receives unclamped.
                    double meanT = (Norm(row, col) + Norm(row + 1, col) + Norm(row, col + 1) + Norm(row + 1, col + 1)) / 4.0;
                    Point p00 = Pos(row, col);
                    Point p11 = Pos(row + 1, col + 1);
                    // The extra 0.75 px on width and height overlaps neighbouring cells so
                    // antialiased edges leave no hairline gaps between fills.
                    Rect cell = new Rect(p00.X, p11.Y, p11.X - p00.X + 0.75, p00.Y - p11.Y + 0.75);
                    context.FillRectangle(new SolidColorBrush(TernaryMath.Ramp(meanT)), cell);
                }
            }

            // 2) isolines via marching squares over the data grid
            int steps = Math.Max(2, Levels);
            IPen isoPen = new Pen(new SolidColorBrush(Color.FromArgb(0x99, 0x20, 0x20, 0x20)), 0.9);
            int labelStride = Math.Max(0, LabelEveryNth);

            Point centre = new Point(plot.X + plot.Width / 2.0, plot.Y + plot.Height / 2.0);
            Dictionary<int, (Point anchor, double distSq, double level)> labelAnchors = new();
            for (int step = 1; step < steps; step++)
            {
                // Levels are spaced over the data range rather than the colour range and skip both
                // ends; with zmin 0, zrange 10 and 5 steps the levels are 2, 4, 6 and 8.
                double level = zmin + zrange * step / steps;
                // A stride of 0 disables labels; a stride of 3 labels steps 3, 6, 9 and so on.
                bool wantLabel = labelStride > 0 && (step % labelStride) == 0;
                for (int row = 0; row < rows - 1; row++)
                {
                    for (int col = 0; col < cols - 1; col++)
                    {
                        Point pTL = Pos(row, col);
                        Point pTR = Pos(row, col + 1);
                        Point pBL = Pos(row + 1, col);
                        Point pBR = Pos(row + 1, col + 1);

                        double vTL = surface[row, col];
                        double vTR = surface[row, col + 1];
                        double vBL = surface[row + 1, col];
                        double vBR = surface[row + 1, col + 1];

                        // a corner with no cell cannot anchor an iso-line
                        if (double.IsNaN(vTL) || double.IsNaN(vTR) || double.IsNaN(vBL) || double.IsNaN(vBR))
                        {
                            continue;
                        }

                        // work on the two triangles of this quad; each triangle has at most
                        // one level crossing, so this reproduces marching squares without the
                        // ambiguous four case
                        DrawIso(context, isoPen, level, step, wantLabel, centre, labelAnchors, pTL, vTL, pTR, vTR, pBL, vBL);
                        // The quad is split along the TR to BL diagonal; both triangles share that
                        // edge, so a crossing on it is found by each and the two segments meet
                        // there.
                        DrawIso(context, isoPen, level, step, wantLabel, centre, labelAnchors, pTR, vTR, pBR, vBR, pBL, vBL);
                    }
                }
            }

            // 2.5) observed points: filled with the ramp, off-slice points as faint rings
            DrawObservedPoints(context, plot, cmin, crange);

            // 3) plot frame
            IPen frame = new Pen(new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x50)), 1.0);
            context.DrawRectangle(null, frame, plot);

            IPen tickPen = new Pen(new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x70)), 0.8);

            // ticks are placed over the slice's span
            SurfaceExtent span = Span;

            // 3.5) x ticks across the plot width using nice values over the slice's span
            IReadOnlyList<double> xTicks = AxisTicks.Nice(span.XMin, span.XMax, target: 5);

            foreach (double t in xTicks)
            {
                double frac = span.NormalizeX(t);
                double sx = plot.X + frac * plot.Width;
                context.DrawLine(tickPen, new Point(sx, plot.Bottom), new Point(sx, plot.Bottom + 4.0));
                FormattedText label = Fmt(t.ToString("0.##", CultureInfo.InvariantCulture), false, 10.0);
                context.DrawText(label, new Point(sx - label.Width / 2.0, plot.Bottom + 5.0));
            }

            // 3.6) y ticks down the plot height using nice values over the slice's span
            IReadOnlyList<double> yTicks = AxisTicks.Nice(span.YMin, span.YMax, target: 5);

            foreach (double t in yTicks)
            {
                double frac = span.NormalizeY(t);
                double sy = plot.Bottom - frac * plot.Height;
                context.DrawLine(tickPen, new Point(plot.X - 4.0, sy), new Point(plot.X, sy));
                FormattedText label = Fmt(t.ToString("0.##", CultureInfo.InvariantCulture), false, 10.0);
                context.DrawText(label, new Point(plot.X - 7.0 - label.Width, sy - label.Height / 2.0));
            }

            // 4) axis titles: x title below, y title rotated to the left of the y ticks
            FormattedText xTitle = Fmt(string.IsNullOrEmpty(XName) ? "X" : XName!, true, 12.0);
            context.DrawText(xTitle, new Point(plot.X + (plot.Width - xTitle.Width) / 2.0,
                bounds.Height - xTitle.Height - 1.0));

            FormattedText yTitle = Fmt(string.IsNullOrEmpty(YName) ? "Y" : YName!, true, 12.0);
            // Rotating by minus 90 degrees makes the text read bottom to top; the translation then
            // puts its start half the text width below the plot's vertical centre so the title is
            // centred on it.
            Matrix yTitleRotation = Matrix.CreateRotation(-Math.PI / 2.0)
                * Matrix.CreateTranslation(12.0, plot.Y + plot.Height / 2.0 + yTitle.Width / 2.0);

            using (context.PushTransform(yTitleRotation))
            {
                context.DrawText(yTitle, new Point(0.0, 0.0));
            }

            // 5) iso-line value labels drawn as boxed text at the anchor nearest the plot centre
            foreach ((Point anchor, _, double labelLevel) in labelAnchors.Values)
            {
                TernaryMath.LabelBoxed(context, labelLevel.ToString("0.#", CultureInfo.InvariantCulture), anchor);
            }

            // 5.5) response name over the colour scale so it's clear what it's a scale for
            if (!string.IsNullOrEmpty(ResponseName))
            {
                FormattedText responseLabel = Fmt(ResponseName!, true, 10.0);
                context.DrawText(responseLabel, new Point(bounds.Width - RightMargin + 6.0, plot.Y - 1.0));
            }

            // 6) colour scale, centred on the plot
            const double Width = 14.0;
            // The scale takes 80 percent of the plot height, capped at 220 px.
            double height = Math.Min(plot.Height * 0.8, 220.0);
            double scaleTop = plot.Y + (plot.Height - height) / 2.0;
            Rect scale = new Rect(bounds.Width - RightMargin + 8.0, scaleTop, Width, height);
            TernaryMath.DrawScale(context, scale, cmin, cmax);
        }

        private static FormattedText Fmt(string text, bool bold, double size)
        {
            Typeface typeface = new Typeface(FontFamily.Default,
                FontStyle.Normal,
                bold ? FontWeight.SemiBold : FontWeight.Normal,
                FontStretch.Normal);

            return new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, size, new SolidColorBrush(Color.FromRgb(0x30, 0x30, 0x30)));
        }

        private static void DrawIso(DrawingContext context,
            IPen pen,
            double level,
            int levelIndex,
            bool wantLabel,
            Point centre,
            Dictionary<int, (Point anchor, double distSq, double level)> anchors,
            Point p1,
            double v1,
            Point p2,
            double v2,
            Point p3,
            double v3)
        {
            Span<Point> buffer = stackalloc Point[3];
            int n = 0;

            // walk the three edges, collecting level-crossing endpoints
            // each triangle has at most one segment, so the ambiguous four-point case is impossible
            AddCross(ref n, buffer, level, p1, v1, p2, v2);
            AddCross(ref n, buffer, level, p2, v2, p3, v3);
            AddCross(ref n, buffer, level, p3, v3, p1, v1);

            // Only an exact pair of crossings forms a segment; zero or one crossing means the
            // level misses the triangle or only touches a vertex.
            if (n != 2)
            {
                return;
            }

            context.DrawLine(pen, buffer[0], buffer[1]);

            // pick the segment midpoint closest to the plot centre as the label anchor
            if (wantLabel)
            {
                Point mid = new Point((buffer[0].X + buffer[1].X) / 2.0, (buffer[0].Y + buffer[1].Y) / 2.0);
                double dist = (mid.X - centre.X) * (mid.X - centre.X) + (mid.Y - centre.Y) * (mid.Y - centre.Y);

                // Keyed by level index, so each labelled level keeps exactly one anchor, the
                // midpoint with the smallest squared distance to the plot centre seen so far
                // across all cells.
                if (!anchors.TryGetValue(levelIndex, out var existing) || dist < existing.distSq)
                {
                    anchors[levelIndex] = (mid, dist, level);
                }
            }
        }

        // the observed points at their positions within the slice's span
        private void DrawObservedPoints(DrawingContext context, Rect plot, double cmin, double crange)
        {
            IReadOnlyList<SurfaceRunPoint>? points = ObservedPoints;
            // A non-positive colour range would make the normalized fill undefined, so points are
            // skipped in that case.
            if (points == null || points.Count == 0 || crange <= 0.0)
            {
                return;
            }

            SurfaceExtent span = Span;
            IPen ring = new Pen(new SolidColorBrush(Color.FromRgb(0x20, 0x20, 0x20)), 1.1);
            IPen off = new Pen(new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)), 2.2);

            foreach (SurfaceRunPoint point in points)
            {
                // Points missing any coordinate or the observed value cannot be placed or coloured
                // and are skipped.
                if (double.IsNaN(point.X) || double.IsNaN(point.Y) || double.IsNaN(point.Observed))
                {
                    continue;
                }

                double sx = plot.X + span.NormalizeX(point.X) * plot.Width;
                double sy = plot.Bottom - span.NormalizeY(point.Y) * plot.Height;
                Point centre = new Point(sx, sy);
                double radius = point.IsSelected ? 7.0 : 5.0;

                // Off-slice points get only a faint grey ring one pixel smaller than the marker
                // and no fill, since their observed value does not belong to this slice's
                // colouring.
                if (point.OffSlice)
                {
                    IPen grey = new Pen(new SolidColorBrush(Color.FromRgb(0x60, 0x60, 0x60)) { Opacity = 0.5 }, 1.0);
                    context.DrawEllipse(null, grey, centre, radius - 1.0, radius - 1.0);
                    continue;
                }

                // Clamped so observed values outside the shared colour range take the end colours
                // of the ramp.
                double t = Math.Clamp((point.Observed - cmin) / crange, 0.0, 1.0);
                SolidColorBrush fill = new SolidColorBrush(TernaryMath.Ramp(t));
                // Selected points get the larger radius and the thicker red outline; others use
                // the thin dark ring.
                context.DrawEllipse(fill, point.IsSelected ? off : ring, centre, radius, radius);
            }
        }

        // clip a segment between (pa, va) and (pb, vb) where it crosses `level`, append the crossing
        // this keeps at most the first two crossings
        private static void AddCross(ref int n, Span<Point> buffer, double level, Point pa, double va, Point pb, double vb)
        {
            // A crossing needs the two end values strictly on opposite sides of the level; an end
            // exactly on the level counts as no crossing, so a triangle can then yield a single
            // point and draw nothing.
            bool crosses = (va - level) * (vb - level) < 0;
            // The n >= 2 guard keeps the three-slot buffer from taking a third point; the
            // near-zero difference check avoids dividing by a vanishing span when computing t.
            if (!crosses || Math.Abs(vb - va) < 1e-12 || n >= 2)
            {
                return;
            }

            // Linear interpolation along the edge; for va = 2, vb = 6 and level = 3, t is 0.25, a
            // quarter of the way from pa to pb.
            double t = (level - va) / (vb - va);
            buffer[n++] = new Point(pa.X + (pb.X - pa.X) * t, pa.Y + (pb.Y - pa.Y) * t);
        }
    }
}
