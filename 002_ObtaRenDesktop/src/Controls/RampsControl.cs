using System;
using System.Globalization;
using System.Windows.Input;
using ObtaRen.Core.Desirability;
using ObtaRen.Desktop.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// The profiler's grid of per-factor response curves — a ramp per factor/response,
/// on a wrapping grid like <see cref="ConditionalControl"/>.
/// Native Avalonia drawing (bound <see cref="Solution"/>, <c>AffectsRender</c>
/// so it repaints when the optimiser or <see cref="Revision"/> moves): reference
/// lines, the response curve, the desirability dot, the current value with d, and a
/// desirability bar with its overall value. Dragging a factor track fires
/// <see cref="FactorChangedCommand"/> (factors only — responses can't be set).
/// </summary>
public sealed class RampsControl : Control
{
    public static readonly StyledProperty<RampsSolution?> SolutionProperty =
        AvaloniaProperty.Register<RampsControl, RampsSolution?>(nameof(Solution));

    /// Invoked while a factor track is dragged — <see cref="ProfilerFactorChange"/>.
    public static readonly StyledProperty<ICommand?> FactorChangedCommandProperty =
        AvaloniaProperty.Register<RampsControl, ICommand?>(nameof(FactorChangedCommand));

    /// Bumped externally (new solve) so the ramps update their readouts.
    public static readonly StyledProperty<int> RevisionProperty =
        AvaloniaProperty.Register<RampsControl, int>(nameof(Revision));

    const double CellHeight = 132, CellWidthTarget = 250, MaxColumns = 4, InnerPad = 10, Pad = 8, FooterHeight = 30;

    static RampsControl()
    {
        AffectsRender<RampsControl>(SolutionProperty, RevisionProperty);
        // More or fewer rows change the height the grid wants.
        AffectsMeasure<RampsControl>(SolutionProperty);
    }

    public RampsControl()
    {
        // Multi-column cells can outgrow the control while the profiler is working;
        // clip the spill rather than bleeding over the rest of the window.
        ClipToBounds = true;
    }

    public RampsSolution? Solution
    {
        get => GetValue(SolutionProperty);
        set => SetValue(SolutionProperty, value);
    }

    public ICommand? FactorChangedCommand
    {
        get => GetValue(FactorChangedCommandProperty);
        set => SetValue(FactorChangedCommandProperty, value);
    }

    public int Revision
    {
        get => GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    int _columns = 3;

    /// <summary>
    /// Whole cells of about 250 px after padding, limited to 1..4; e.g. a width of 820 gives
    /// floor(804 / 250) = 3 columns. A zero or negative width still gives one column.
    /// </summary>
    static int ColumnsFor(double width)
        => (int)Math.Clamp(Math.Floor((Math.Max(0, width - 2 * Pad)) / CellWidthTarget),
            1, MaxColumns);

    /// <summary>
    /// Rounds up so a partial last row counts; 5 rows across 3 columns take 2 cell rows.
    /// </summary>
    int CellRows => (int)Math.Ceiling((double)(Solution?.Rows.Count ?? 0) / Math.Max(1, _columns));

    /// The height the grid wants — the parent sizes the panel to this so the
    /// factor cells never squeeze while the profiler is working.
    public double DesiredRowsHeight => CellRows * CellHeight + FooterHeight + 2 * Pad;

    protected override Size MeasureOverride(Size availableSize)
    {
        // An infinite or zero width falls back to the last arranged width, so the column count and
        // desired height stay finite.
        double w = double.IsFinite(availableSize.Width) && availableSize.Width > 0
            ? availableSize.Width : Bounds.Width;
        // The column count must be updated here, before the desired height is computed from it.
        _columns = ColumnsFor(w);
        return new Size(w, DesiredRowsHeight);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!Handle(e.GetPosition(this), pressed: true)) return;
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // Moves without the left button held are hover, not drag, and are ignored.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (Handle(e.GetPosition(this), pressed: false)) e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Release only drops capture that this control owns, leaving any other capture alone.
        if (Equals(e.Pointer.Captured, this)) e.Pointer.Capture(null);
        _dragRow = -1;
    }

    int _dragRow = -1;

    /// Maps a press/drag to a factor-track value and fires the command.
    bool Handle(Point pos, bool pressed)
    {
        var solution = Solution;
        var cmd = FactorChangedCommand;
        if (solution == null || cmd == null || solution.Rows.Count == 0) return false;

        // A drag stays on the factor it began on, whichever cell the pointer is over.
        int hit = pressed ? RowAt(solution, pos) : _dragRow;
        // Drag moves reuse the stored row, so this also rejects a move that arrives with no press
        // having hit a factor (_dragRow is -1).
        if (hit < 0 || hit >= solution.Rows.Count || solution.Rows[hit].Kind != RampKind.Factor)
            return false;

        var track = TrackRect(hit);
        if (track.Width <= 0) return false;
        // The pointer's fraction across the track, clamped so a drag past either end pins to the
        // track's edge; e.g. 75 px into a 200 px track gives t = 0.375.
        double t = Math.Clamp((pos.X - track.X) / track.Width, 0, 1);
        // Maps t onto [-1, 1]: t = 0 gives -1, t = 0.5 gives 0, t = 1 gives +1; with the example t
        // = 0.375 this is -0.25.
        double coded = -1 + 2 * t;      // the UI's coded [-1, 1] slider representation
        // Set only after a valid hit, so later moves keep targeting this factor until release
        // resets it to -1.
        _dragRow = hit;
        var param = new ProfilerFactorChange(hit, coded);
        // CanExecute is checked on every sample, so a command that refuses leaves the value
        // unchanged while the drag continues.
        if (cmd.CanExecute(param)) cmd.Execute(param);
        return true;
    }

    int RowAt(RampsSolution solution, Point pos)
    {
        double cellW = CellWidth;
        if (cellW <= 0) return -1;
        // Floor rather than truncation, so points left of or above the padding give negative
        // indices and are rejected.
        int col = (int)Math.Floor((pos.X - Pad) / cellW);
        int row = (int)Math.Floor((pos.Y - Pad) / CellHeight);
        if (col < 0 || col >= _columns || row < 0) return -1;
        int index = row * _columns + col;
        // Cells in the last row past the final entry are empty and map to no row.
        return index >= 0 && index < solution.Rows.Count ? index : -1;
    }

    /// <summary>
    /// Divides by at least 1, so a zero column count cannot produce an infinite width.
    /// </summary>
    double CellWidth => Math.Max(0, Bounds.Width - 2 * Pad) / Math.Max(1, _columns);

    Rect CellRect(int index)
    {
        double cellW = CellWidth;
        int col = index % Math.Max(1, _columns);
        int row = index / Math.Max(1, _columns);
        return new Rect(Pad + col * cellW, Pad + row * CellHeight, cellW, CellHeight);
    }

    /// The mini plot of a cell — sits under the per-row name header.
    Rect TrackRect(int index)
    {
        var cell = CellRect(index);
        double w = Math.Max(0, cell.Width - 2 * InnerPad);
        // The track starts 22 px into the cell to leave room for the name header and is 84 px
        // tall; the axis labels sit below its bottom edge.
        return new Rect(cell.X + InnerPad, cell.Y + 22, w, 84);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // A transparent fill makes the whole area hit-testable, so a press anywhere on a track
        // starts a drag, not only one on the drawn line or dot.
        context.FillRectangle(Brushes.Transparent, new Rect(Bounds.Size));
        var solution = Solution;
        if (solution == null || solution.Rows.Count == 0 || Bounds.Width <= 0) return;

        var ink = new SolidColorBrush(Color.FromRgb(48, 48, 48));
        var muted = new SolidColorBrush(Color.FromRgb(128, 128, 128));
        var reference = new Pen(new SolidColorBrush(Color.FromRgb(192, 192, 192)), 1);
        var response = new Pen(new SolidColorBrush(Color.FromRgb(30, 102, 192)), 1.6);
        var dotFactor = new SolidColorBrush(Color.FromRgb(198, 40, 40));
        var dotResponse = new SolidColorBrush(Color.FromRgb(30, 102, 192));
        var dotEdge = new Pen(Brushes.White, 1.5);

        // Columns are recomputed from the arranged width, which can differ from the measure width,
        // so hit-testing afterwards matches what is drawn.
        _columns = ColumnsFor(Bounds.Width);

        for (int i = 0; i < solution.Rows.Count; i++)
        {
            var row = solution.Rows[i];
            var cell = CellRect(i);
            var track = TrackRect(i);

            // Per-row name header.
            DrawText(context, row.Name, new Point(cell.X + InnerPad, cell.Y + 2), 11, ink);
            double axisY = track.Bottom;

            // The response shape — every piece of the fit, so the peaks are visible
            // (a flat-only plot read as 'the profiler shows one point').
            if (row.Shape.Count > 1 && track.Width > 0)
            {
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    var first = ShapePoint(row, track, 0);
                    // The figure is left open so the curve is stroked but never closed back to its
                    // first point.
                    ctx.BeginFigure(first, false);
                    for (int i2 = 1; i2 < row.Shape.Count; i2++)
                        ctx.LineTo(ShapePoint(row, track, i2));
                }
                context.DrawGeometry(null, response, geo);
            }

            // The track axis with the x-axis lower / upper limits.
            context.DrawLine(reference, new Point(track.X, axisY), new Point(track.Right, axisY));
            DrawText(context, Fmt(row.Lower), new Point(track.X, axisY + 1), 9, muted);
            string upper = Fmt(row.Upper);
            DrawText(context, upper, new Point(track.Right - Measure(upper, 9), axisY + 1), 9, muted);

            // The dot at the current value; without a preference it sits at the top.
            double cx = track.X + row.Normalize(row.Value) * track.Width;
            // With a preference, the dot's height is d clamped to [0, 1], measured up from the
            // axis; e.g. d = 0.5 on the 84 px track sits 42 px above the axis.
            double cy = row.HasPreference
                ? axisY - Math.Clamp(row.Desirability, 0, 1) * track.Height
                : track.Y;
            var fill = row.Kind == RampKind.Factor ? dotFactor : dotResponse;
            context.DrawEllipse(fill, dotEdge, new Point(cx, cy), 5, 5);

            // "value  d=": the formatted value, then the desirability.
            string readout = string.IsNullOrEmpty(row.ValueLabel) ? Fmt(row.Value) : row.ValueLabel;
            if (row.HasPreference) readout += "  d=" + row.Desirability.ToString("0.00", CultureInfo.InvariantCulture);
            DrawText(context, readout, new Point(cell.Right - InnerPad - Measure(readout, InnerPad),
                cell.Y + 3), InnerPad, ink);
        }

        // The desirability bar: D — #eee track with a thin border, #2E7D32 fill.
        double barY = Pad + CellRows * CellHeight + 4, barX = 32;
        // Leaves 80 px on the right for the overall value; a narrow control clamps the width to 0
        // rather than going negative.
        double barW = Math.Max(0, Bounds.Width - barX - 80 - Pad);
        var barRect = new Rect(barX, barY + 4, barW, 12);
        DrawText(context, "D", new Point(Pad, barY), 12, ink, bold: true);
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(238, 238, 238)), null, barRect);
        // The fill is clamped to the bar, while the printed number below shows the unclamped
        // value.
        double d = Math.Clamp(solution.OverallDesirability, 0, 1);
        context.DrawRectangle(new SolidColorBrush(Color.FromRgb(46, 125, 50)), null,
            new Rect(barRect.X, barRect.Y, barRect.Width * d, barRect.Height));
        context.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(160, 160, 160)), 0.8), barRect);
        string overall = solution.OverallDesirability.ToString("0.000", CultureInfo.InvariantCulture);
        DrawText(context, overall, new Point(Bounds.Width - Pad - Measure(overall, 12), barY), 12, ink, bold: true);
    }

    /// A knot in plot coordinates — the measured value normalised on the x axis,
    /// the curve height on the d axis.
    static Point ShapePoint(RampRow row, Rect track, int index)
    {
        var (x, y) = row.Shape[index];
        return new Point(track.X + row.Normalize(x) * track.Width,
            track.Bottom - Math.Clamp(y, 0, 1) * track.Height);
    }

    static string Fmt(double v)
        => double.IsFinite(v) ? v.ToString("0.###", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Width only, so the brush has no effect; this is used to right-align text.
    /// </summary>
    static double Measure(string s, double size)
        => Format(s, size, Brushes.Black, false).Width;

    static void DrawText(DrawingContext context, string s, Point origin, double size,
        IBrush? brush, bool bold = false)
        => context.DrawText(Format(s, size, brush, bold), origin);

    static FormattedText Format(string s, double size, IBrush? brush, bool bold)
        => new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default,
                weight: bold ? FontWeight.SemiBold : FontWeight.Normal),
            size, brush);
}
