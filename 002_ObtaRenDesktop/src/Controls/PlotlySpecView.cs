// Stand-in for the embedded browser that draws Plotly specs: no web-view package is served for
// Avalonia 11, so Host stays null, the view shows a note and callers use their native plots.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Shows a Plotly spec (json) in an embedded browser. <see cref="Host"/> is null when no browser
/// control is available to the process (no web view package for this Avalonia version is
/// shipped): the view then says so, and callers use their native plot instead.
/// </summary>
public sealed class PlotlySpecView : ContentControl
{
    public static readonly StyledProperty<string?> SpecJsonProperty =
        AvaloniaProperty.Register<PlotlySpecView, string?>(nameof(SpecJson));

    public PlotlySpecView()
    {
        Content = new TextBlock
        {
            Text = Loc.T("Plot.WebViewMissing"),
            Opacity = 0.6,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
    }

    public string? SpecJson
    {
        get => GetValue(SpecJsonProperty);
        set => SetValue(SpecJsonProperty, value);
    }

    /// <summary>The browser host of the plot, or null when no browser control is available.</summary>
    public IPlotlyHost? Host { get; }
}
