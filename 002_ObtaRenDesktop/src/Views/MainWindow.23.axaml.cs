/*
 * Builds the control trees for several repeated views in the main window and binds each control to
 * the data context it is placed under. The trees are a variant row (visibility check box, colour
 * swatch, label with metrics line, and apply and remove buttons), a two-column uniform grid, a
 * plot for one factor, two horizontal wrap panels, and a swatch-and-label legend entry. Every
 * Build method creates new controls on each call, so one call yields one independent tree.
 * Localized strings come from TrExtension keys and go through SetDynamic. Commands go through
 * RootBinding, so they come from the element named "Root" rather than from the row's own item.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_6
    {
        public static object Build_64(IServiceProvider serviceProvider)
        {
            // The two Auto columns hold the check box and swatch at their natural size. The Star
            // column gives the text all remaining width, which pushes the two Auto button columns
            // to the right edge.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                },
                ColumnSpacing = 8.0,
                Margin = new Thickness(0.0, 2.0, 0.0, 2.0)
            };

            var visibleCheckBox = new CheckBox();
            grid.Children.Add(visibleCheckBox);
            Grid.SetColumn(visibleCheckBox, 0);
            // The check state follows the row item's IsVisible property.
            visibleCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsVisible"));
            visibleCheckBox.VerticalAlignment = VerticalAlignment.Center;

            var swatch = new Border();
            grid.Children.Add(swatch);
            Grid.SetColumn(swatch, 1);
            swatch.Width = 14.0;
            swatch.Height = 14.0;
            swatch.CornerRadius = new CornerRadius(2.0, 2.0, 2.0, 2.0);
            // The swatch has no fill of its own; its colour comes entirely from the item's
            // SwatchBrush.
            swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
            swatch.VerticalAlignment = VerticalAlignment.Center;

            var textPanel = new StackPanel();
            grid.Children.Add(textPanel);
            Grid.SetColumn(textPanel, 2);
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            var labelText = new TextBlock();
            textPanel.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelText.FontSize = 12.0;

            var metricsText = new TextBlock();
            textPanel.Children.Add(metricsText);
            metricsText.Bind(TextBlock.TextProperty, new Binding("MetricsSummary"));
            metricsText.FontSize = 11.0;
            // Opacity 0.6 and the smaller font set the metrics line apart from the label above it.
            metricsText.Opacity = 0.6;

            var applyButton = new Button();
            grid.Children.Add(applyButton);
            Grid.SetColumn(applyButton, 3);
            // The button caption is looked up by key, so it can be a binding or a plain value;
            // SetDynamic handles either case.
            SetDynamic(applyButton, ContentControl.ContentProperty, new TrExtension("Eval.Variant.Apply").ProvideValue(serviceProvider));
            applyButton.VerticalAlignment = VerticalAlignment.Center;
            applyButton.FontSize = 11.0;
            // When CanApply is false the button is hidden rather than disabled, so the column
            // collapses to zero width.
            applyButton.Bind(Visual.IsVisibleProperty, new Binding("CanApply"));
            SetDynamic(applyButton, ToolTip.TipProperty, new TrExtension("Eval.Variant.ApplyTip").ProvideValue(serviceProvider));
            // The row's own DataContext is a single variant, so the command is read from the
            // DataContext of the control named Root. The empty Binding on the next line passes
            // that variant item as the command parameter.
            applyButton.Bind(Button.CommandProperty, RootBinding("DataContext.ApplyVariantCommand", serviceProvider));
            applyButton.Bind(Button.CommandParameterProperty, new Binding());

            var removeButton = new Button();
            grid.Children.Add(removeButton);
            Grid.SetColumn(removeButton, 4);
            // The glyph is not localized; the accessible name and tooltip set below give it a
            // readable label under one shared key.
            removeButton.Content = "✕";
            removeButton.VerticalAlignment = VerticalAlignment.Center;
            SetDynamic(removeButton, AutomationProperties.NameProperty, new TrExtension("A11y.RemoveRow").ProvideValue(serviceProvider));
            SetDynamic(removeButton, ToolTip.TipProperty, new TrExtension("A11y.RemoveRow").ProvideValue(serviceProvider));
            removeButton.Bind(Button.CommandProperty, RootBinding("DataContext.RemoveVariantCommand", serviceProvider));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());

            return grid;
        }

        public static object Build_65(IServiceProvider serviceProvider)
        {
            var uniformGrid = new UniformGrid();
            // The value is set at Template priority, so a local value set later on the panel takes
            // precedence over these two columns.
            uniformGrid.SetValue(UniformGrid.ColumnsProperty, 2, BindingPriority.Template);
            return uniformGrid;
        }

        public static object Build_66(IServiceProvider serviceProvider)
        {
            var plot = new MultiLinePlotControl();
            plot.Bind(MultiLinePlotControl.SeriesProperty, new Binding("Series"));
            // Title and XName both show the Factor value, while the Y axis label stays fixed.
            plot.Bind(MultiLinePlotControl.TitleProperty, new Binding("Factor"));
            plot.Height = 200.0;
            plot.Margin = new Thickness(4.0, 4.0, 4.0, 4.0);
            plot.Bind(MultiLinePlotControl.XNameProperty, new Binding("Factor"));
            plot.YName = "SPV";
            // Turns on PlotExport for this plot through its attached property.
            PlotExport.SetEnabled(plot, true);
            return plot;
        }

        public static object Build_67(IServiceProvider serviceProvider)
        {
            var wrapPanel = new WrapPanel();
            wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return wrapPanel;
        }

        public static object Build_68(IServiceProvider serviceProvider)
        {
            var stackPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6.0,
                Margin = new Thickness(0.0, 2.0, 14.0, 2.0)
            };

            // The swatch is 12 units here against 14 in the variant row, so the legend entry is
            // more compact.
            var swatch = new Border();
            stackPanel.Children.Add(swatch);
            swatch.Width = 12.0;
            swatch.Height = 12.0;
            swatch.CornerRadius = new CornerRadius(2.0, 2.0, 2.0, 2.0);
            swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
            swatch.VerticalAlignment = VerticalAlignment.Center;

            var labelText = new TextBlock();
            stackPanel.Children.Add(labelText);
            labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelText.FontSize = 11.0;
            labelText.VerticalAlignment = VerticalAlignment.Center;

            return stackPanel;
        }

        public static object Build_69(IServiceProvider serviceProvider)
        {
            var wrapPanel = new WrapPanel();
            wrapPanel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return wrapPanel;
        }

        /// <summary>
        /// ElementName makes the path start at the control named Root instead of the current data
        /// context. The service provider is passed to ProvideValue so the extension has the context
        /// it needs to resolve that name.
        /// </summary>
        private static Binding RootBinding(string path, IServiceProvider serviceProvider)
        {
            var extension = new ReflectionBindingExtension(path)
            {
                ElementName = "Root"
            };
            return extension.ProvideValue(serviceProvider);
        }

        private static void SetDynamic(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // A TrExtension result may be a binding or a ready value. A binding is attached so the
            // target can update later, and any other result, including null, is stored once as a
            // plain value.
            if (value is IBinding binding)
            {
                target.Bind(property, binding);
            }
            else
            {
                target.SetValue(property, value);
            }
        }
    }
}
