/*
 * Builds the plot card shown for each response: a title, a contour plot and a 3D surface plot,
 * each framed with a web-based plot view in the same spot. Item bindings such as Name, Surface and
 * OptimumPoint resolve against the card's data context. A window-level UsePlotlyDesirability flag
 * picks which view shows in each frame: the native control when the flag is false, the web view
 * when it is true.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a 420-wide column whose bindings use relative paths, so it needs an item data
    /// context exposing Name, Surface, OptimumPoint, ContourSpecJson and Surface3DSpecJson.
    /// </summary>
    private static Control BuildResponsePlots()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(4, 4, 4, 4),
            Width = 420,
        };

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        title.FontWeight = FontWeight.SemiBold;
        title.FontSize = 12;
        title.Opacity = 0.85;
        panel.Children.Add(title);

        var contour = new ContourControl();
        contour.Bind(ContourControl.SurfaceProperty, new Binding("Surface"));
        contour.Levels = 12;
        // Axis names come from the window's view model, reached through the item's window,
        // because the item itself does not carry them.
        contour.Bind(ContourControl.XNameProperty, new Binding("DataContext.CartesianXName") { RelativeSource = WindowAncestor });
        contour.Bind(ContourControl.YNameProperty, new Binding("DataContext.CartesianYName") { RelativeSource = WindowAncestor });
        contour.Bind(ContourControl.ResponseNameProperty, new Binding("Name"));
        // The color range is fixed at 0 to 1 for every card, so a given shade means the same value
        // across all responses.
        contour.ColorMin = 0;
        contour.ColorMax = 1;
        contour.Bind(ContourControl.ObservedPointsProperty, new Binding("OptimumPoint"));
        // The Not converter hides this plot when the flag is true, and the web view in
        // CreatePlotFrame binds the same flag without it, so only one view shows per frame.
        contour.Bind(Visual.IsVisibleProperty, new Binding("DataContext.UsePlotlyDesirability")
        {
            RelativeSource = WindowAncestor,
            Converter = BoolConverters.Not,
        });
        PlotExport.SetEnabled(contour, true);
        panel.Children.Add(CreatePlotFrame(contour, "ContourSpecJson"));

        var surface = new Surface3DControl();
        surface.Bind(Surface3DControl.SurfaceProperty, new Binding("Surface"));
        surface.Bind(Surface3DControl.XNameProperty, new Binding("DataContext.CartesianXName") { RelativeSource = WindowAncestor });
        surface.Bind(Surface3DControl.YNameProperty, new Binding("DataContext.CartesianYName") { RelativeSource = WindowAncestor });
        surface.Bind(Surface3DControl.ResponseNameProperty, new Binding("Name"));
        surface.ColorMin = 0;
        surface.ColorMax = 1;
        surface.Bind(Surface3DControl.ObservedPointsProperty, new Binding("OptimumPoint"));
        surface.Bind(Visual.IsVisibleProperty, new Binding("DataContext.UsePlotlyDesirability")
        {
            RelativeSource = WindowAncestor,
            Converter = BoolConverters.Not,
        });
        PlotExport.SetEnabled(surface, true);
        panel.Children.Add(CreatePlotFrame(surface, "Surface3DSpecJson"));

        return panel;
    }

    /// <summary>
    /// Overlays the native plot and a web view in one Panel so both fill the same 280-high area;
    /// specJsonPath names the item property that holds the web plot's spec.
    /// </summary>
    private static Border CreatePlotFrame(Control nativePlot, string specJsonPath)
    {
        var border = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x22000000u),
            BorderThickness = new Thickness(1, 1, 1, 1),
            Height = 280,
        };

        var host = new Panel();
        border.Child = host;
        host.Children.Add(nativePlot);

        var webPlot = new PlotlySpecView();
        webPlot.Bind(PlotlySpecView.SpecJsonProperty, new Binding(specJsonPath));
        webPlot.Bind(Visual.IsVisibleProperty, new Binding("DataContext.UsePlotlyDesirability") { RelativeSource = WindowAncestor });
        // Added after the native plot, so it draws on top of it.
        host.Children.Add(webPlot);

        return border;
    }
}
