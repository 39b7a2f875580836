/*
 * Draws a square correlation matrix as a grid of coloured cells, with row labels on the left and
 * column labels rotated above the grid. Render takes the grid size from the smallest of the label
 * count and the two matrix dimensions. It sizes the label margins from the widest label and then
 * picks one square cell size that fits both width and height. ColorFor turns each value into a
 * cell colour through Lerp, and Fmt builds every piece of text. A change to Matrix or Labels
 * schedules a redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Heatmap of a correlation matrix: cells coloured blue (negative) -> white (0) -> red (positive),
/// NaN cells grey.
/// </summary>
public sealed class CorrelationHeatmapControl : Control
{
    public static readonly StyledProperty<double[,]?> MatrixProperty =
        AvaloniaProperty.Register<CorrelationHeatmapControl, double[,]?>(nameof(Matrix));

    public static readonly StyledProperty<IReadOnlyList<string>?> LabelsProperty =
        AvaloniaProperty.Register<CorrelationHeatmapControl, IReadOnlyList<string>?>(nameof(Labels));

    private static readonly Pen CellBorder = new(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255), 1.0), 0.5);
    private static readonly Pen GridFrame = new(new SolidColorBrush(Color.FromRgb(96, 96, 96), 1.0), 1.0);

    static CorrelationHeatmapControl()
    {
        // Registers both properties so that setting either one invalidates the rendered visual.
        AffectsRender<CorrelationHeatmapControl>(MatrixProperty, LabelsProperty);
    }

    public CorrelationHeatmapControl()
    {
        // Clipping keeps rotated column labels and a grid forced to the minimum cell size from
        // painting outside the control.
        ClipToBounds = true;
    }

    public double[,]? Matrix
    {
        get => GetValue(MatrixProperty);
        set => SetValue(MatrixProperty, value);
    }

    public IReadOnlyList<string>? Labels
    {
        get => GetValue(LabelsProperty);
        set => SetValue(LabelsProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        var bounds = Bounds;
        var m = Matrix;
        var labels = Labels;
        if (m is null || labels is null || labels.Count == 0)
        {
            return;
        }

        // Extra labels, rows or columns are ignored: for example, 5 labels and a 4x6 matrix give a
        // 4x4 grid.
        var n = Math.Min(labels.Count, Math.Min(m.GetLength(0), m.GetLength(1)));
        if (n == 0 || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // Measure label widths.
        var maxLabelWidth = 0.0;
        for (var i = 0; i < n; i++)
        {
            var ft = Fmt(labels[i], false, 10, Colors.Black);
            if (ft.Width > maxLabelWidth)
            {
                maxLabelWidth = ft.Width;
            }
        }

        // Each margin is the widest label plus 8 px, capped at 90. The same width serves for the
        // top margin because the column labels reuse the same strings.
        var labelLeft = Math.Min(90, maxLabelWidth + 8);
        var labelTop = Math.Min(90, maxLabelWidth + 8);
        // Cells are square, sized by the tighter axis after the margin and 4 px of padding. For
        // example, 400x300 bounds, a 50 px margin and n=5 give min(69.2, 49.2) = 49.2.
        var cellW = Math.Min((bounds.Width - labelLeft - 4) / n, (bounds.Height - labelTop - 4) / n);
        // Below 6 px the cell is forced to 6, so the grid can run past the bounds and be clipped.
        if (cellW < 6)
        {
            cellW = Math.Max(6, Math.Min((bounds.Width - labelLeft - 4) / n, (bounds.Height - labelTop - 4) / n));
        }

        var cellH = cellW;

        // Draw cells.
        var totalW = cellW * n;
        for (var r = 0; r < n; r++)
        {
            // Row label
            var rowLabel = Fmt(labels[r], false, 10, Colors.Black);
            // Right-aligns the label 4 px left of the grid and centres it vertically in its row.
            context.DrawText(rowLabel, new Point(labelLeft - 4 - rowLabel.Width, labelTop + r * cellH + (cellH - rowLabel.Height) / 2));

            for (var c = 0; c < n; c++)
            {
                var value = m[r, c];
                var rect = new Rect(labelLeft + c * cellW, labelTop + r * cellH, cellW, cellH);
                var brush = new SolidColorBrush(ColorFor(value), 1);
                context.DrawRectangle(brush, CellBorder, rect);

                // Value text (only when space allows, readable contrast)
                if (cellW >= 22)
                {
                    // Text is drawn only in cells at least 22 px wide. Values beyond ±0.6 get
                    // white text because those cells are dark. NaN prints as text over the grey
                    // cell.
                    var ft = Fmt(value.ToString("0.00", CultureInfo.InvariantCulture), false, 9, Math.Abs(value) > 0.6 ? Colors.White : Color.FromRgb(32, 32, 32));
                    context.DrawText(ft, new Point(rect.X + (cellW - ft.Width) / 2, rect.Y + (cellH - ft.Height) / 2));
                }
            }
        }

        // Column labels (rotated 45 degrees)
        for (var c = 0; c < n; c++)
        {
            var colText = Fmt(labels[c], false, 10, Colors.Black);
            var cx = labelLeft + c * cellW + cellW / 2;
            var cy = labelTop - 4;
            // Rotates by -45° and then moves the origin to the column centre just above the grid,
            // so each label rises up and to the right from that point.
            var matrix = Avalonia.Matrix.CreateRotation(-Math.PI / 4) * Avalonia.Matrix.CreateTranslation(cx, cy);
            using (context.PushTransform(matrix))
            {
                context.DrawText(colText, new Point(2, -colText.Height / 2));
            }
        }

        // The frame is drawn last so that it lies over the cell borders.
        context.DrawRectangle(null, GridFrame, new Rect(labelLeft, labelTop, totalW, cellH * n));
    }

    private static Color ColorFor(double r)
    {
        if (double.IsNaN(r))
        {
            return Color.FromRgb(224, 224, 224);
        }

        // Out-of-range values saturate, and 0 maps to pure white.
        r = Math.Clamp(r, -1, 1);

        // Example: r=0.5 gives (226,148,148), because 226.5 and 147.5 round to even.
        if (r >= 0)
        {
            return Lerp(Color.FromRgb(255, 255, 255), Color.FromRgb(198, 40, 40), r);
        }

        return Lerp(Color.FromRgb(255, 255, 255), Color.FromRgb(30, 102, 192), -r);
    }

    private static Color Lerp(Color a, Color b, double t)
    {
        byte L(byte x, byte y) => (byte)Math.Round(x + (y - x) * t);
        t = Math.Clamp(t, 0, 1);
        return Color.FromRgb(L(a.R, b.R), L(a.G, b.G), L(a.B, b.B));
    }

    private static FormattedText Fmt(string text, bool bold, double size, Color color)
    {
        // Bold selects SemiBold, but every call in this control passes false.
        return new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.SemiBold : FontWeight.Normal),
            size,
            new SolidColorBrush(color, 1));
    }
}
