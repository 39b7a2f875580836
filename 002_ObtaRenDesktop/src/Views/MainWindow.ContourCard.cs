using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

/// <summary>
/// The top-level window.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the card for one response surface: a caption and a framed panel holding the
    /// native contour, the Plotly contour and the ternary contour. Their visibility bindings
    /// decide which one is shown.
    /// </summary>
    private static Control BuildSurfacePlotCard()
    {
        var card = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(4),
        };

        var caption = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Opacity = 0.85,
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Name"));
        card.Children.Add(caption);

        var frame = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x22000000),
            BorderThickness = new Thickness(1),
        };
        frame.Classes.Add("gfx");
        card.Children.Add(frame);

        // A plain Panel stacks all three plots in one cell, so only their visibility bindings
        // decide which one shows.
        var plots = new Panel();
        frame.Child = plots;

        var contour = new ContourControl { Levels = 14 };
        contour.Bind(ContourControl.SurfaceProperty, new Binding("EvalSurface"));
        // The label spacing lives on the window's DataContext, not on the card item, so it is read
        // through the ancestor window.
        contour.Bind(ContourControl.LabelEveryNthProperty, AncestorWindowBinding("DataContext.TernaryLabelEveryNth"));
        contour.Bind(ContourControl.XNameProperty, new Binding("CartesianXName"));
        contour.Bind(ContourControl.YNameProperty, new Binding("CartesianYName"));
        contour.Bind(ContourControl.ResponseNameProperty, new Binding("ProfilerResponseName"));
        contour.Bind(ContourControl.ColorMinProperty, new Binding("PredMin"));
        contour.Bind(ContourControl.ColorMaxProperty, new Binding("PredMax"));
        contour.Bind(ContourControl.ObservedPointsProperty, new Binding("ObservedPoints"));
        contour.Bind(ContourControl.ExtentProperty, new Binding("SurfaceSpan"));
        // Export is enabled on the native and ternary plots only, not on the Plotly view.
        PlotExport.SetEnabled(contour, true);
        contour.Bind(Visual.IsVisibleProperty, CartesianVisibility(usePlotly: false));
        plots.Children.Add(contour);

        var plotlyContour = new PlotlySpecView();
        plotlyContour.Bind(PlotlySpecView.SpecJsonProperty, new Binding("ContourSpecJson"));
        plotlyContour.Bind(Visual.IsVisibleProperty, CartesianVisibility(usePlotly: true));
        plots.Children.Add(plotlyContour);

        var ternary = new TernaryContourControl();
        ternary.Bind(TernaryContourControl.SurfaceProperty, new Binding("Ternary"));
        ternary.Bind(TernaryContourControl.ComponentNamesProperty, new Binding("TernaryComponentNames"));
        ternary.Bind(TernaryContourControl.LabelEveryNthProperty, AncestorWindowBinding("DataContext.TernaryLabelEveryNth"));
        // The ternary plot has its own flag and ignores the renderer setting; it shares the panel
        // cell with the Cartesian plots.
        ternary.Bind(Visual.IsVisibleProperty, new Binding("HasTernary"));
        PlotExport.SetEnabled(ternary, true);
        plots.Children.Add(ternary);

        return card;
    }

    /// <summary>
    /// Binds to a path on the nearest ancestor window.
    /// </summary>
    private static Binding AncestorWindowBinding(string path)
    {
        // FindAncestor resolves only once the card sits in a window's visual tree; until then the
        // bound value stays unset.
        return new Binding(path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(Window),
            },
        };
    }

    /// <summary>
    /// Visible when the surface is Cartesian and the window's Plotly setting matches <paramref name="usePlotly"/>.
    /// </summary>
    private static MultiBinding CartesianVisibility(bool usePlotly)
    {
        // Resolved against the window, not this card's DataContext, so every card follows the one
        // window-level renderer setting.
        var plotlySetting = AncestorWindowBinding("DataContext.UsePlotlyContour");
        // For the native contour the setting is negated, so the native and Plotly contours are
        // never both visible for a Cartesian surface.
        if (!usePlotly)
        {
            plotlySetting.Converter = BoolConverters.Not;
        }

        // Both inputs must be true: the surface has to be Cartesian and the renderer setting has
        // to match this control.
        return new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("HasCartesian"),
                plotlySetting,
            },
        };
    }
}
