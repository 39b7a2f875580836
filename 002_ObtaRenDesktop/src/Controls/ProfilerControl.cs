/*
 * Draws a profiler row with one panel per factor from an IProfilerSource, and lets the user drag
 * inside a panel to set that factor. Render gets the panel rectangles from Layout and fetches a
 * 41-point trace per factor. It scales all panels to one shared Y range, then draws each panel's
 * band, curve or points and its current-value crosshair. The pointer handlers use the same Layout
 * and PanelAt hit test, map the pointer's X onto the trace's X range, call SetFactor on the
 * source, redraw and report the new value through FactorChangedCommand. _dragPanel ties a drag to
 * one panel from press to release, and the pointer stays captured for that span.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using ObtaRen.Core.Analysis;

namespace ObtaRen.Desktop.Controls;

/// <summary>Visuelle Prognose-Profiler-Zeile (JMP-Stil): pro Faktor ein Paneel mit der Antwort und
/// einer verschiebbaren Interval-Linie; ziehen passt den Faktor an, die Prognose zieht nach.</summary>
/// <remarks>Ziehen auf einem Paneel setzt dessen Faktor auf die X-Position des Zeigers und führt
/// <see cref="FactorChangedCommand"/> mit der Änderung aus.</remarks>
public sealed class ProfilerControl : Control {
    /// <summary>Die explorierende Profiler-Sicht.</summary>
    public static readonly StyledProperty<IProfilerSource?> ProfilerProperty =
        AvaloniaProperty.Register<ProfilerControl, IProfilerSource?>(nameof(Profiler));

    /// <summary>Faktorbezeichnungen je Paneel (Achsenbeschriftung; fehlt ein Name → F1, F2, …).</summary>
    public static readonly StyledProperty<IReadOnlyList<string>?> FactorNamesProperty =
        AvaloniaProperty.Register<ProfilerControl, IReadOnlyList<string>?>(nameof(FactorNames));

    /// <summary>Bezeichnung der überwachten Antwort.</summary>
    public static readonly StyledProperty<string?> ResponseNameProperty =
        AvaloniaProperty.Register<ProfilerControl, string?>(nameof(ResponseName), "Antwort");

    /// <summary>Parametertyp: <see cref="ProfilerFactorChange"/>.</summary>
    public static readonly StyledProperty<System.Windows.Input.ICommand?> FactorChangedCommandProperty =
        AvaloniaProperty.Register<ProfilerControl, System.Windows.Input.ICommand?>(nameof(FactorChangedCommand));

    /// <summary>Welches Band die Profiler-Kurve zeichnet (VorhersageIntervalle
    /// <see cref="ProfilerInterval.Prediction"/>; KonfidenzIntervalle <see cref="ProfilerInterval.Confidence"/>).</summary>
    public static readonly StyledProperty<ProfilerInterval> IntervalProperty =
        AvaloniaProperty.Register<ProfilerControl, ProfilerInterval>(nameof(Interval), ProfilerInterval.Confidence);

    /// <summary>Inkrementiert der Host bei neu ermitteltem Modell — zeichnet neu.</summary>
    public static readonly StyledProperty<int> RevisionProperty =
        AvaloniaProperty.Register<ProfilerControl, int>(nameof(Revision), 0);

    /// <summary>
    /// Layout metrics in device-independent pixels. Layout uses them to place the panels, and
    /// Render draws the headline, tick labels, readouts and drag handle inside the margins they
    /// leave.
    /// </summary>
    private const double HeaderHeight = 24d;
    private const double PanelGap = 8d;
    private const double AxisLeft = 46d;
    private const double AxisBottom = 30d;
    private const double Pad = 8d;
    private const double YTitleWidth = 16d;
    private const double GrabWidth = 11d;
    private const double HandleHeight = 12d;

    /// <summary>Gewähltes Intervallband der Kurven.</summary>
    public ProfilerInterval Interval {
        get => GetValue(IntervalProperty);
        set => SetValue(IntervalProperty, value);
    }

    /// <summary>
    /// The cursor kind currently set, so UpdateCursor replaces Cursor only when the kind changes.
    /// </summary>
    private StandardCursorType _cursorKind = StandardCursorType.Arrow;
    /// <summary>
    /// Index of the panel being dragged, or -1 when no drag is active. HandlePointer sets it and
    /// OnPointerReleased resets it.
    /// </summary>
    private int _dragPanel = -1;

    static ProfilerControl() {
        // Any change to these properties triggers a new Render. FactorChangedCommand is left out
        // because swapping the command changes nothing on screen.
        AffectsRender<ProfilerControl>(ProfilerProperty, FactorNamesProperty, ResponseNameProperty, RevisionProperty,
            IntervalProperty);
    }

    public ProfilerControl() {
        // Clipping keeps axis labels and the rotated Y title from drawing outside the control.
        ClipToBounds = true;
    }

    public IProfilerSource? Profiler {
        get => GetValue(ProfilerProperty);
        set => SetValue(ProfilerProperty, value);
    }

    public IReadOnlyList<string>? FactorNames {
        get => GetValue(FactorNamesProperty);
        set => SetValue(FactorNamesProperty, value);
    }

    public string? ResponseName {
        get => GetValue(ResponseNameProperty);
        set => SetValue(ResponseNameProperty, value);
    }

    public System.Windows.Input.ICommand? FactorChangedCommand {
        get => GetValue(FactorChangedCommandProperty);
        set => SetValue(FactorChangedCommandProperty, value);
    }

    public int Revision {
        get => GetValue(RevisionProperty);
        set => SetValue(RevisionProperty, value);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        if (!HandlePointer(e)) {
            return;
        }

        // Capture keeps move events arriving while the pointer leaves the control, so a drag can
        // continue past the panel edges.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e) {
        base.OnPointerMoved(e);
        // Without the left button this is a hover, and only the cursor shape is updated. With the
        // button held, each move re-applies the factor.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) {
            UpdateCursor(e.GetPosition(this));
            return;
        }

        if (HandlePointer(e)) {
            e.Handled = true;
        }
    }

    private void UpdateCursor(Point pos) {
        // Cache nach Kind — ein Cursor-Objekt je Wechsel, nicht je Mausbewegung.
        var source = Profiler;
        // The cursor is SizeWestEast over any panel, including the 4-pixel bands above and below
        // it, and Arrow elsewhere.
        var kind = source is not null && PanelAt(Layout(source.FactorCount), pos) >= 0
            ? StandardCursorType.SizeWestEast
            : StandardCursorType.Arrow;
        if (_cursorKind != kind) {
            _cursorKind = kind;
            Cursor = new Cursor(kind);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e) {
        base.OnPointerReleased(e);
        if (e.Pointer.Captured == this) {
            e.Pointer.Capture(null);
        }

        // Resetting here lets the next press hit-test all panels again instead of continuing the
        // old drag.
        _dragPanel = -1;
    }

    private bool HandlePointer(PointerEventArgs e) {
        var source = Profiler;
        if (source is null) {
            return false;
        }

        var pos = e.GetPosition(this);
        var panels = Layout(source.FactorCount);
        // Mitten im Ziehen bleibt die Interval-Linie unter dem Zeiger, wenn der Faktor die Kurve
        // verschiebt; aktives Panel behält daher den Zug, andere greift die Maus normal.
        var idx = _dragPanel >= 0 && _dragPanel < panels.Count ? _dragPanel : PanelAt(panels, pos);
        // A pointer outside every panel, with no drag active, is not consumed, so the press is not
        // captured.
        if (idx < 0) {
            return false;
        }

        var rect = panels[idx];
        // This trace is fetched only for its XMin and XMax. The 41 points match Render, so the
        // factor range used here is the one on screen.
        var peek = source.Trace(idx, 41);
        // The pointer's position as a fraction of the panel width, clamped so a drag past either
        // edge pins the factor to XMin or XMax. For example, a panel at X 70 with width 194 and
        // the pointer at 167 gives 0.5. With a range of 0 to 10 the factor becomes 5.
        var frac = Math.Clamp((pos.X - rect.X) / rect.Width, 0, 1);
        var value = peek.XMin + frac * (peek.XMax - peek.XMin);
        source.SetFactor(idx, value);
        _dragPanel = idx;
        InvalidateVisual();

        if (FactorChangedCommand is { } cmd) {
            // The value reported is read back from source.Current after SetFactor, not taken from
            // the computed value.
            var change = new ProfilerFactorChange(idx, source.Current[idx]);
            if (cmd.CanExecute(change)) {
                cmd.Execute(change);
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the first panel whose rectangle, widened by 4 pixels above and below, contains the
    /// point. Returns -1 if none does. Layout produces panels that do not overlap, so at most one
    /// can match.
    /// </summary>
    private static int PanelAt(IReadOnlyList<Rect> panels, Point pos) {
        for (var i = 0; i < panels.Count; ++i) {
            var r = panels[i];
            // Etwas seitliche Toleranz — die Linie ist beim Ziehen ein schmales Ziel.
            if (pos.X >= r.X && pos.X <= r.Right && pos.Y >= r.Y - 4d && pos.Y <= r.Bottom + 4d) {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Landschafts-Panels: K nebeneinander, links Platz für die Y-Achsenbeschriftung.</summary>
    private IReadOnlyList<Rect> Layout(int k) {
        var rects = new List<Rect>(k);
        var bounds = Bounds;
        // An empty list means nothing to draw or hit, for example before the first layout pass or
        // when there are no factors.
        if (k < 1 || bounds.Width <= 0 || bounds.Height <= 0) {
            return rects;
        }

        // The width, minus the Y-title strip and the k-1 gaps, is split evenly into k slots. With
        // width 800 and k 3: (800 - 16 - 16) / 3 = 256.
        var panelW = (bounds.Width - YTitleWidth - Pad * (k - 1)) / k;
        var top = HeaderHeight + 8;
        // Leaves the header and its 8-pixel gap above, and the X axis zone plus padding below. A
        // height of 300 gives 300 - 32 - 30 - 8 = 230, and the minimum is 1.
        var height = Math.Max(1, bounds.Height - top - AxisBottom - Pad);
        for (var i = 0; i < k; ++i) {
            // Each slot gives up AxisLeft for its tick labels, and the first slot also gives up
            // the Y-title strip. With the numbers above, panel 0 starts at 70 with width 194, and
            // panel 1 starts at 318 with width 210.
            var left = Pad + i * (panelW + Pad) + AxisLeft + (i == 0 ? YTitleWidth : 0);
            var width = Math.Max(1, panelW - AxisLeft - (i == 0 ? YTitleWidth : 0));
            rects.Add(new Rect(left, top, width, height));
        }

        return rects;
    }

    public override void Render(DrawingContext context) {
        base.Render(context);
        var source = Profiler;
        if (source is null) {
            return;
        }

        var k = source.FactorCount;
        var panels = Layout(k);
        if (panels.Count == 0) {
            return;
        }

        // Intervall-Wahl (VorhersageIntervalle vs. KonfidenzIntervalle) vor der Kurvenauswertung
        // setzen.
        if (source is PredictionProfiler pp) {
            pp.Interval = Interval;
        }

        // Globale Y-Spanne über alle Paneels halten: sonst skaliert jedes Diagramm für sich und die
        // Steigungsrichtung des Effekts ist unsichtbar.
        var traces = new ProfilerTrace[k];
        // Starting at +∞ and -∞ means the first trace always sets both bounds.
        double yMin = double.PositiveInfinity, yMax = double.NegativeInfinity;
        for (var i = 0; i < k; ++i) {
            traces[i] = source.Trace(i, 41);
            if (traces[i].YMin < yMin) {
                yMin = traces[i].YMin;
            }

            if (traces[i].YMax > yMax) {
                yMax = traces[i].YMax;
            }
        }

        // A flat response would make the Y span zero and MapYd would divide by it. Widening to one
        // unit places the flat line at the bottom of the panels.
        if (yMax - yMin < 1e-9) {
            yMax = yMin + 1;
        }

        var axisPen = new Pen(new SolidColorBrush(Color.FromRgb(96, 96, 96), 1), 1);
        var linePen = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x66, 0xC0), 1), 1.6);
        var currentPen = new Pen(new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28), 1), 1) { DashStyle = DashStyle.Dash };
        var grabBrush = new SolidColorBrush(Color.FromArgb(32, 0xC6, 0x28, 0x28), 1);
        var handleBrush = new SolidColorBrush(Color.FromArgb(0xB0, 0xC6, 0x28, 0x28), 1);
        var fgBrush = new SolidColorBrush(Color.FromRgb(0x40, 0x40, 0x40), 1);
        var headline = ResponseName + ": " + source.CurrentHeadline;
        // Das Band gilt für alle Paneels (geteilte Kurven-Berechnung) — die Überschrift kennt daher
        // keinen Faktor: KI zeigt das Vertrauensband um die prognostizierte Referenzkurve, VI das
        // Vorhersageband um die prognostizierte Beobachtung.
        var withInterval = traces[0];
        // The bracketed range is added only when the first trace carries an interval and both
        // current bounds are finite numbers.
        if (withInterval.HasInterval && double.IsFinite(withInterval.CurrentLower)
                && double.IsFinite(withInterval.CurrentUpper)) {
            var label = withInterval.Interval == ProfilerInterval.Prediction ? "VI" : "KI";
            headline += $"  [{label} {withInterval.CurrentLower:0.###} … {withInterval.CurrentUpper:0.###}]";
        }

        DrawText(context, headline, new Point(Pad, 4), 13, fgBrush, bold: true);

        // Y-Achse (links am ersten Paneel).
        var first = panels[0];
        // Five ticks at 0, 1/4, 1/2, 3/4 and 1 of the shared Y range, drawn only beside the first
        // panel because all panels share that scale.
        for (var t = 0; t <= 4; ++t) {
            var frac = t / 4d;
            var v = yMin + frac * (yMax - yMin);
            var y = first.Bottom - frac * first.Height;
            context.DrawLine(axisPen, new Point(first.X - 4, y), new Point(first.X, y));
            var tick = new FormattedText(v.ToString("0.##", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface(FontFamily.Default), 10, fgBrush);
            context.DrawText(tick, new Point(first.X - 6 - tick.Width, y - tick.Height / 2));
        }

        // Y-Achsenbezeichnung (Antwort) links, gedreht.
        var yTitle = new FormattedText(ResponseName, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: FontWeight.SemiBold), 12, fgBrush);
        // Rotating by -90° makes the text run upward from its origin. Translating by half the text
        // width below the panel's vertical centre therefore centres the title on the panel, 12
        // pixels from the left edge.
        var titleMatrix = Matrix.CreateRotation(-Math.PI / 2)
                          * Matrix.CreateTranslation(12, first.Y + first.Height / 2 + yTitle.Width / 2);
        using (context.PushTransform(titleMatrix)) {
            context.DrawText(yTitle, new Point(0, 0));
        }

        var names = FactorNames;
        var pointBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x66, 0xC0), 1);
        var bandFill = new SolidColorBrush(Color.FromRgb(0x1E, 0x66, 0xC0), 0.16);
        var bandEdge = new Pen(new SolidColorBrush(Color.FromRgb(0x1E, 0x66, 0xC0), 0.45), 0.8);
        for (var p = 0; p < k; ++p) {
            var rect = panels[p];
            var tr = traces[p];
            context.DrawLine(axisPen, new Point(rect.X, rect.Y), new Point(rect.X, rect.Bottom));
            context.DrawLine(axisPen, new Point(rect.X, rect.Bottom), new Point(rect.Right, rect.Bottom));

            var xSpan = tr.XMax - tr.XMin;
            // A factor with no X range would divide by zero in MapXd. A span of 1 puts every point
            // at the panel's left edge.
            if (Math.Abs(xSpan) < 1e-12) {
                xSpan = 1;
            }

            // Maps data to panel pixels. X uses this trace's own range, while Y uses the shared
            // range, so higher values sit nearer the top.
            double MapXd(double x) => rect.X + (x - tr.XMin) / xSpan * rect.Width;
            double MapYd(double y) => rect.Bottom - (y - yMin) / (yMax - yMin) * rect.Height;

            // Konfidenzband zuerst, Kurve und Indikator darüber.
            if (tr.HasInterval) {
                DrawBand(context, tr, bandFill, bandEdge, MapXd, MapYd);
            }

            // A discrete factor is drawn as separate points with labelled level ticks. A
            // continuous factor is drawn as one open polyline.
            if (tr.IsDiscrete) {
                for (var i = 0; i < tr.X.Length; ++i) {
                    var pt = new Point(MapXd(tr.X[i]), MapYd(tr.Y[i]));
                    context.DrawEllipse(pointBrush, null, pt, 3, 3);
                }

                // X-Achsenbeschriftung (A/B/C… oder Faktorstufen) je Paneel.
                foreach (var (pos, label) in tr.XTicks) {
                    var x = MapXd(pos);
                    context.DrawLine(axisPen, new Point(x, rect.Bottom), new Point(x, rect.Bottom + 3));
                    var tick = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                        new Typeface(FontFamily.Default), 9, fgBrush);
                    context.DrawText(tick, new Point(x - tick.Width / 2, rect.Bottom + 3));
                }
            } else {
                var geom = new StreamGeometry();
                using (var gc = geom.Open()) {
                    // tr.X[0] is read directly, so a continuous trace must hold at least one
                    // point. The false argument leaves the figure unfilled.
                    gc.BeginFigure(new Point(MapXd(tr.X[0]), MapYd(tr.Y[0])), false);
                    for (var i = 1; i < tr.X.Length; ++i) {
                        gc.LineTo(new Point(MapXd(tr.X[i]), MapYd(tr.Y[i])));
                    }
                }

                context.DrawGeometry(null, linePen, geom);
            }

            // The crosshair marks the current setting: the dashed vertical line at the factor
            // value and the horizontal line at its predicted response. The translucent strip
            // around it is the visual grab area.
            var cx = MapXd(tr.CurrentX);
            var cy = MapYd(tr.CurrentY);
            // Greifbereich um die aktuelle Linie über die ganze Kurvenhöhe.
            context.DrawRectangle(grabBrush, null, new Rect(cx - GrabWidth / 2, rect.Y, GrabWidth, rect.Height));
            // Interval-Line quer zur Kurvenspanne (dünner Strich) + sichtbares Griffstück oben am Linienkopf.
            context.DrawLine(currentPen, new Point(cx, rect.Y), new Point(cx, rect.Bottom));
            context.DrawLine(currentPen, new Point(rect.X, cy), new Point(rect.Right, cy));
            context.DrawRectangle(handleBrush, null, new Rect(cx - GrabWidth / 2, rect.Y, GrabWidth, HandleHeight), 2, 2);

            // Missing or short FactorNames fall back to one-based names, so panel index 2 is
            // labelled F3.
            var factorName = names is not null && p < names.Count ? names[p] : "F" + (p + 1);
            var labelText = factorName + " = " + tr.CurrentLabel;
            // Readout mit Abstand unter der X-Achsenzone — Stufenlabels liegen in einer eigenen
            // Zeile, sonst kollidiert der Readout mit ihnen.
            var readoutY = tr.IsDiscrete ? rect.Bottom + AxisBottom / 2 : rect.Bottom + 4;
            // The readout is drawn at size 11, the GrabWidth value.
            DrawText(context, labelText, new Point(rect.X, readoutY), GrabWidth, fgBrush);
        }
    }

    /// <summary>
    /// Draws the interval around a trace. A discrete trace gets one vertical line per level from
    /// YLower to YUpper. A continuous trace gets a filled closed polygon.
    /// </summary>
    private static void DrawBand(DrawingContext context, ProfilerTrace trace, IBrush fill, IPen edge,
            Func<double, double> mapX, Func<double, double> mapY) {
        if (trace.IsDiscrete) {
            for (var i = 0; i < trace.X.Length; ++i) {
                var x = mapX(trace.X[i]);
                context.DrawLine(edge, new Point(x, mapY(trace.YLower[i])), new Point(x, mapY(trace.YUpper[i])));
            }

            return;
        }

        var band = new StreamGeometry();
        using (var gc = band.Open()) {
            // The outline runs forward along the lower bound, then back along the upper bound.
            // With three points the order is L0, L1, L2, U2, U1, U0, and closing returns to L0.
            // This needs at least one point, because X[0] is read.
            gc.BeginFigure(new Point(mapX(trace.X[0]), mapY(trace.YLower[0])), true);
            for (var i = 1; i < trace.X.Length; ++i) {
                gc.LineTo(new Point(mapX(trace.X[i]), mapY(trace.YLower[i])));
            }

            for (var i = trace.X.Length - 1; i >= 0; --i) {
                gc.LineTo(new Point(mapX(trace.X[i]), mapY(trace.YUpper[i])));
            }

            // Closing the figure lets the fill cover the whole area between the two bounds.
            gc.EndFigure(true);
        }

        context.DrawGeometry(fill, edge, band);
    }

    /// <summary>
    /// Writes a single line of text at its top-left origin using invariant culture and the default
    /// font. The bold flag selects SemiBold rather than Bold.
    /// </summary>
    private static void DrawText(DrawingContext context, string text, Point origin, double size, IBrush brush,
            bool bold = false) {
        var ft = new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: bold ? FontWeight.SemiBold : FontWeight.Normal), size, brush);
        context.DrawText(ft, origin);
    }
}
