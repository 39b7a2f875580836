/*
 * Builds the data templates and items panel used by the main window's legends and value editors,
 * as code instead of markup. Each legend item is a small colored square with a label beside it.
 * The power legend puts that pair inside a button, which sends the item's Label to a command on
 * the window's root data context. The wrap panel factory lays items out in horizontal rows that
 * wrap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ObtaRen.Desktop.Localization;
using System;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both template parameters are ignored, so the bindings resolve against the item the generated
    /// panel receives as its data context, reading SwatchBrush and Label.
    /// </summary>
    private static FuncDataTemplate<object> CreateSwatchLegendItemTemplate() =>
        new((_, _) =>
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 2, 14, 2)
            };

            var swatch = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center
            };
            swatch.Bind(Border.BackgroundProperty, new Binding("SwatchBrush"));
            panel.Children.Add(swatch);

            var label = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            panel.Children.Add(label);

            return panel;
        });

    private static FuncTemplate<Panel?> CreateHorizontalWrapItemsPanel() =>
        new(() =>
        {
            var wrap = new WrapPanel();
            // Setting orientation at Template priority lets a local value set later take
            // precedence.
            wrap.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return wrap;
        });

    /// <summary>
    /// Instance method because the command binding needs this window's name scope to find the
    /// element named Root.
    /// </summary>
    private FuncDataTemplate<object> CreatePowerLegendItemTemplate() =>
        new((_, _) =>
        {
            var button = new Button
            {
                Margin = new Thickness(0, 0, 10, 2),
                Padding = new Thickness(2)
            };
            button.Classes.Add("columnHeader");

            // The translated hint can come back as a binding or a plain value, so it is bound or
            // set directly to match.
            var tip = new TrExtension("Power.LegendHint").ProvideValue(null!);
            if (tip is IBinding tipBinding)
                button.Bind(ToolTip.TipProperty, tipBinding);
            else
                ToolTip.SetTip(button, tip);

            // The item's own data context has no command, so the path goes through Root's
            // DataContext and passes the item Label as the parameter.
            button.Bind(Button.CommandProperty, new Binding("DataContext.HighlightPowerTermCommand")
            {
                ElementName = "Root",
                NameScope = new WeakReference<INameScope?>(NameScope.GetNameScope(this))
            });
            button.Bind(Button.CommandParameterProperty, new Binding("Label"));

            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };

            var swatch = new Border
            {
                Width = 12,
                Height = 12,
                CornerRadius = new CornerRadius(2),
                VerticalAlignment = VerticalAlignment.Center
            };
            // This swatch reads ColorHex, while the plain swatch template reads SwatchBrush.
            swatch.Bind(Border.BackgroundProperty, new Binding("ColorHex"));
            content.Children.Add(swatch);

            var label = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            content.Children.Add(label);

            button.Content = content;
            return button;
        });

    /// <summary>
    /// Each editor is a fixed 130-wide column, so items line up when wrapped.
    /// </summary>
    private static FuncDataTemplate<object> CreateNamedValueEditorTemplate() =>
        new((_, _) =>
        {
            var panel = new StackPanel
            {
                Spacing = 2,
                Width = 130,
                Margin = new Thickness(0, 0, 10, 6)
            };

            var header = new TextBlock();
            header.Bind(TextBlock.TextProperty, new Binding("Name"));
            header.Classes.Add("colHeader");
            panel.Children.Add(header);

            var valueBox = new TextBox();
            // TextBox.Text binds two-way by default, so edits are written back to ValueText.
            valueBox.Bind(TextBox.TextProperty, new Binding("ValueText"));
            panel.Children.Add(valueBox);

            return panel;
        });
}
