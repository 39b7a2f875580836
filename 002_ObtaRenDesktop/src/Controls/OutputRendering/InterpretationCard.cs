/*
 * Renders one interpretation message as a tinted card whose accent colour and glyph come from
 * StyleFor, chosen by severity. Both constructors end in the same layout: a translucent accent
 * background and border around a three-column grid holding a solid accent bar, the glyph and the
 * wrapping text. Severities without a mapping fall back to a grey bullet.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Dortetro.Output.Help;

namespace ObtaRen.Desktop.Controls.OutputRendering;

/// <summary>
/// A coloured interpretation line beneath a table or chart: a left accent bar, a coloured
/// glyph and the text. <see cref="StyleFor"/> picks the accent colour and glyph for the severity.
/// </summary>
public sealed class InterpretationCard : Border
{
    /// <summary>
    /// Passes the interpretation's severity and text to the main constructor, so both entry points
    /// render identically.
    /// </summary>
    public InterpretationCard(Interpretation interpretation)
        : this(interpretation.Severity, interpretation.Text)
    {
    }

    public InterpretationCard(InterpretationSeverity severity, string text)
    {
        var (accent, glyph) = StyleFor(severity);
        CornerRadius = new CornerRadius(3);
        Margin = new Thickness(0, 4, 0, 0);
        Padding = new Thickness(0);
        // An alpha of 30 out of 255 gives only a faint wash of the accent, while 85 on the border
        // keeps the card's edge visible against that wash.
        Background = new SolidColorBrush(Color.FromArgb(30, accent.R, accent.G, accent.B));
        BorderBrush = new SolidColorBrush(Color.FromArgb(85, accent.R, accent.G, accent.B));
        BorderThickness = new Thickness(1);
        var brush = new SolidColorBrush(accent);
        // Column 0 is a fixed 4-pixel strip for the bar, column 1 sizes to the glyph, and the star
        // column takes the remaining width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("4,Auto,*") };
        var bar = new Border { Background = brush };
        Grid.SetColumn(bar, 0);
        grid.Children.Add(bar);
        var g = new TextBlock
        {
            Text = glyph,
            Foreground = brush,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 4, 6, 4),
        };
        Grid.SetColumn(g, 1);
        grid.Children.Add(g);
        // Wrapping depends on the star column; in an Auto column the text would widen the card
        // instead of breaking lines.
        var t = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 4, 8, 4),
        };
        Grid.SetColumn(t, 2);
        grid.Children.Add(t);
        Child = grid;
    }

    /// <summary>
    /// Accent colour + glyph for an interpretation severity. The engine classifies; this just
    /// colours.
    /// </summary>
    public static (Color Accent, string Glyph) StyleFor(InterpretationSeverity severity) => severity switch
    {
        InterpretationSeverity.Ok       => (Color.FromRgb(0x2E, 0x7D, 0x32), "✓"),
        InterpretationSeverity.Info     => (Color.FromRgb(0x15, 0x65, 0xC0), "ℹ"),
        InterpretationSeverity.Warning  => (Color.FromRgb(0xB8, 0x86, 0x00), "⚠"),
        InterpretationSeverity.Error    => (Color.FromRgb(0xC0, 0x39, 0x2B), "✕"),
        _                               => (Color.FromRgb(0x88, 0x88, 0x88), "•"),
    };
}
