/*
 * Builds the residual-inspection views in code rather than XAML, as controls whose bindings
 * resolve against the data context of whichever item they are shown for. The header row shows the
 * item's Headline and FitLine next to two localized exclude buttons. Those buttons take their
 * commands from the window's own data context, found through the element named "Root", and pass
 * the item itself as the parameter. The Q-Q and residual-order plots forward point clicks to the
 * item's ToggleResidualPointCommand, while the histogram only displays its spec. Each plot is
 * wrapped in the same titled, bordered panel.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private static class ResidualTemplates
    {
        public static Control BuildResidualHeader(IServiceProvider serviceProvider)
        {
            // The star column gives the fit line whatever width the headline and the two
            // auto-sized buttons leave, so a long fit description is cut off with an ellipsis
            // instead of pushing the buttons out of the row.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 8,
                Height = 26
            };

            var headline = new TextBlock
            {
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(headline, 0);
            headline.Bind(TextBlock.TextProperty, new Binding("Headline"));
            grid.Children.Add(headline);

            var fitLine = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.7,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(fitLine, 1);
            fitLine.Bind(TextBlock.TextProperty, new Binding("FitLine"));
            grid.Children.Add(fitLine);

            // The command paths start with "DataContext." because they are evaluated on the Root
            // element, not on the item, so both commands live once on the window's view model.
            var excludeValue = BuildExcludeButton(
                serviceProvider,
                "Exclude.Value.Button",
                "Exclude.Value.Button.Tip",
                "DataContext.ExcludeValueFromResidualsCommand");
            Grid.SetColumn(excludeValue, 2);
            grid.Children.Add(excludeValue);

            var excludeRun = BuildExcludeButton(
                serviceProvider,
                "Exclude.Run.Button",
                "Exclude.Run.Button.Tip",
                "DataContext.ExcludeRunFromResidualsCommand");
            Grid.SetColumn(excludeRun, 3);
            grid.Children.Add(excludeRun);

            return grid;
        }

        public static Control BuildQqPlot()
        {
            var plot = new ClickablePlotView();
            plot.Bind(ClickablePlotView.SpecJsonProperty, new Binding("QqSpecJson"));
            plot.Bind(ClickablePlotView.PointClickedCommandProperty, new Binding("ToggleResidualPointCommand"));
            return BuildPlotPanel(plot);
        }

        public static Control BuildResidualOrderPlot()
        {
            var plot = new ClickablePlotView();
            plot.Bind(ClickablePlotView.SpecJsonProperty, new Binding("ResidOrderSpecJson"));
            plot.Bind(ClickablePlotView.PointClickedCommandProperty, new Binding("ToggleResidualPointCommand"));
            return BuildPlotPanel(plot);
        }

        /// <summary>
        /// Unlike the two scatter plots, the histogram uses a plain spec view with no click
        /// command, so its bars cannot toggle points.
        /// </summary>
        public static Control BuildResidualHistogram()
        {
            var plot = new PlotlySpecView();
            plot.Bind(PlotlySpecView.SpecJsonProperty, new Binding("ResidHistSpecJson"));
            return BuildPlotPanel(plot);
        }

        private static Button BuildExcludeButton(IServiceProvider serviceProvider, string contentKey, string tipKey, string commandPath)
        {
            var button = new Button
            {
                FontSize = 11,
                Padding = new Thickness(8, 2, 8, 2)
            };
            SetLocalized(button, ContentControl.ContentProperty, contentKey, serviceProvider);
            SetLocalized(button, ToolTip.TipProperty, tipKey, serviceProvider);

            // The markup extension is created by hand and given the caller's service provider so
            // it can resolve "Root" and return a binding, which is then applied like any other.
            var command = new ReflectionBindingExtension(commandPath) { ElementName = "Root" };
            button.Bind(Button.CommandProperty, command.ProvideValue(serviceProvider));
            // An empty Binding takes the whole current data context, so the command receives the
            // residual item whose header was clicked.
            button.Bind(Button.CommandParameterProperty, new Binding());
            return button;
        }

        /// <summary>
        /// The title binds to the item's Name, so all three plots of one item share the same
        /// heading; the "gfx" class on the border lets styles target every plot frame.
        /// </summary>
        private static StackPanel BuildPlotPanel(Control plot)
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(4)
            };

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Opacity = 0.85
            };
            title.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(title);

            var border = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0x22000000u),
                BorderThickness = new Thickness(1),
                Child = plot
            };
            border.Classes.Add("gfx");
            panel.Children.Add(border);

            return panel;
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            // Depending on the localization service, the extension may return a binding, which
            // keeps the text updated when the language changes, or a fixed value, which is set
            // once.
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
