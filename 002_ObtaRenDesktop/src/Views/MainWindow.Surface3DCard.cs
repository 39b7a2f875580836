/*
 * Builds the visual card for one response item, made fresh on each call and returned with no data
 * attached. Every plain Binding resolves against the DataContext the card later receives, so the
 * card shows data only once it is given one. The title and the three plot views read their values
 * and their visibility flags from that item. The plot views share one host and are switched on or
 * off by those flags rather than added or removed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Desktop.Controls;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Card for one response: a title and a framed plot area holding the
    /// built-in 3D surface, the Plotly surface (chosen by the window's
    /// UsePlotly3D setting) and the ternary mixture surface.
    /// </summary>
    private static Control BuildSurfaceItem()
    {
        // The card stacks its children vertically in insertion order, so the title always sits
        // above the framed plot area.
        var card = new StackPanel { Spacing = 4d, Margin = new Thickness(4d) };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12d,
            Opacity = 0.85,
        };
        // The path is relative, so the title stays empty until the card's DataContext supplies a
        // Name.
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        card.Children.Add(title);

        var frame = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x22000000u),
            BorderThickness = new Thickness(1d),
        };
        // The style class lets style selectors target this frame apart from other borders.
        frame.Classes.Add("gfx");
        card.Children.Add(frame);

        // A Panel lays all its children over the same area, so the three plot views share one
        // space and visibility alone decides what is seen.
        var plotHost = new Panel();
        frame.Child = plotHost;

        var surface = new Surface3DControl();
        surface.Bind(Surface3DControl.SurfaceProperty, new Binding("EvalSurface"));
        surface.Bind(Surface3DControl.XNameProperty, new Binding("CartesianXName"));
        surface.Bind(Surface3DControl.YNameProperty, new Binding("CartesianYName"));
        surface.Bind(Surface3DControl.ResponseNameProperty, new Binding("ProfilerResponseName"));
        surface.Bind(Surface3DControl.ColorMinProperty, new Binding("PredMin"));
        surface.Bind(Surface3DControl.ColorMaxProperty, new Binding("PredMax"));
        surface.Bind(Surface3DControl.ObservedPointsProperty, new Binding("ObservedPoints"));
        surface.Bind(Surface3DControl.ExtentProperty, new Binding("SurfaceSpan"));
        PlotExport.SetEnabled(surface, true);
        // Shown only when the item has a Cartesian surface and the window's UsePlotly3D is false.
        // The second binding reads the window's DataContext through the window, because this
        // item's own DataContext is the response.
        surface.Bind(
            Visual.IsVisibleProperty,
            new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("HasCartesian"),
                    new Binding("DataContext.UsePlotly3D")
                    {
                        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                        Converter = BoolConverters.Not,
                    },
                },
            }
        );
        plotHost.Children.Add(surface);

        var plotly = new PlotlySpecView();
        plotly.Bind(PlotlySpecView.SpecJsonProperty, new Binding("Surface3DSpecJson"));
        // This mirrors the Cartesian control's condition but without the negation. With
        // HasCartesian true and UsePlotly3D false only the built-in surface shows, with
        // UsePlotly3D true only this view shows, and with HasCartesian false neither shows.
        plotly.Bind(
            Visual.IsVisibleProperty,
            new MultiBinding
            {
                Converter = BoolConverters.And,
                Bindings =
                {
                    new Binding("HasCartesian"),
                    AncestorWindowBinding("DataContext.UsePlotly3D"),
                },
            }
        );
        plotHost.Children.Add(plotly);

        var ternary = new Ternary3DControl();
        ternary.Bind(Ternary3DControl.SurfaceProperty, new Binding("Ternary"));
        ternary.Bind(Ternary3DControl.ComponentNamesProperty, new Binding("TernaryComponentNames"));
        // Visibility here depends only on HasTernary, not on the Cartesian flags or UsePlotly3D.
        ternary.Bind(Visual.IsVisibleProperty, new Binding("HasTernary"));
        PlotExport.SetEnabled(ternary, true);
        plotHost.Children.Add(ternary);

        return card;
    }
}
