/*
 * Builds the card control for one response entirely in code, without markup. Each editor is bound
 * by property path to the card's data context, one response item. Column pairs each editor with a
 * localized header and places it in a column of a shared grid. EnumCombo builds the dropdowns.
 * Apply takes each localized value or resource and either binds it or sets it, depending on what
 * it turned out to be.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    // Card for one response: name, goal, target, spec limits, distribution, trials and a remove button.
    private static Control BuildResponseRow(IServiceProvider services)
    {
        // Star widths split the space left after the Auto button column and spacing. They total
        // 7.9, so the name column gets 1.8/7.9, about 23%. The indexes passed to Column must stay
        // within 0–6, with 7 for the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.8*,1.3*,0.9*,0.9*,0.9*,1.3*,0.8*,Auto"),
            ColumnSpacing = 8
        };

        var name = new TextBox();
        name.Bind(TextBox.TextProperty, new Binding("Name"));
        // The localized value may be a binding or a plain value, so it goes through Apply rather
        // than a direct assignment.
        Apply(name, TextBox.WatermarkProperty, new TrExtension("Response.Watermark").ProvideValue(services));
        grid.Children.Add(Column(services, 0, "Field.Name", null, name));

        var goal = EnumCombo(services, "Goals", "Goal");
        grid.Children.Add(Column(services, 1, "Field.Goal", "doe.term.goal", goal));

        var target = new TextBox();
        target.Bind(TextBox.TextProperty, new Binding("TargetText"));
        // The target value can only be edited while the item's IsTarget is true.
        target.Bind(InputElement.IsEnabledProperty, new Binding("IsTarget"));
        grid.Children.Add(Column(services, 2, "Field.TargetValue", "doe.term.targetvalue", target));

        var lower = new TextBox();
        lower.Bind(TextBox.TextProperty, new Binding("LowerText"));
        // The lower and upper limit headers share one term tooltip key.
        grid.Children.Add(Column(services, 3, "Field.Lower", "doe.term.speclimits", lower));

        var upper = new TextBox();
        upper.Bind(TextBox.TextProperty, new Binding("UpperText"));
        grid.Children.Add(Column(services, 4, "Field.Upper", "doe.term.speclimits", upper));

        var distribution = EnumCombo(services, "Distributions", "Distribution");
        grid.Children.Add(Column(services, 5, "Field.Distribution", "doe.term.distribution", distribution));

        var trials = new TextBox();
        trials.Bind(TextBox.TextProperty, new Binding("TrialsText"));
        // Trials can only be edited while IsBinomial is true. The watermark shows only while the
        // box is empty.
        trials.Bind(InputElement.IsEnabledProperty, new Binding("IsBinomial"));
        trials.Watermark = "1";
        grid.Children.Add(Column(services, 6, "Field.Trials", "doe.term.trials", trials));

        var remove = new Button
        {
            Content = "✕",
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Grid.SetColumn(remove, 7);
        remove.Classes.Add("rowRemove");
        Apply(remove, AutomationProperties.NameProperty, new TrExtension("A11y.RemoveRow").ProvideValue(services));
        Apply(remove, ToolTip.TipProperty, new TrExtension("A11y.RemoveRow").ProvideValue(services));
        // The command lives on the window's data context, reached through the row's window (a
        // binding made in code has no name scope for the element named "Root"), because this
        // row's own data context is the response item itself.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveResponseCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
        // A binding with no path passes the row's data context, the response item itself, so the
        // command knows which row to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        // The warning sits below the grid rather than in a column, so it wraps across the full
        // card width.
        var warning = new TextBlock { TextWrapping = TextWrapping.Wrap };
        warning.Classes.Add("hint");
        warning.Bind(Visual.IsVisibleProperty, new Binding("ShowTrialsWarning"));
        Apply(warning, TextBlock.TextProperty, new TrExtension("Response.Trials.Warning").ProvideValue(services));

        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(grid);
        stack.Children.Add(warning);

        var card = new Border
        {
            Padding = new Thickness(10, 6, 10, 6),
            Child = stack
        };
        card.Classes.Add("card");
        return card;
    }

    /// <summary>
    /// Stacks a header above the editor and places the pair in the given grid column. A null
    /// termKey, as for the name field, leaves the header without a tooltip.
    /// </summary>
    private static StackPanel Column(IServiceProvider services, int column, string headerKey, string? termKey, Control editor)
    {
        var header = new TextBlock();
        Apply(header, TextBlock.TextProperty, new TrExtension(headerKey).ProvideValue(services));
        if (termKey is not null)
            Apply(header, ToolTip.TipProperty, new TermExtension(termKey).ProvideValue(services));
        header.Classes.Add("colHeader");

        var panel = new StackPanel { Spacing = 2 };
        Grid.SetColumn(panel, column);
        panel.Children.Add(header);
        panel.Children.Add(editor);
        return panel;
    }

    /// <summary>
    /// Both the item list and the selection bind to paths on the row's item. Items are drawn by the
    /// "EnumItem" resource, which is resolved through services.
    /// </summary>
    private static ComboBox EnumCombo(IServiceProvider services, string itemsPath, string selectedPath)
    {
        var combo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        combo.Bind(ComboBox.ItemsSourceProperty, new Binding(itemsPath));
        combo.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath));
        Apply(combo, ComboBox.ItemTemplateProperty, new StaticResourceExtension("EnumItem").ProvideValue(services));
        return combo;
    }

    /// <summary>
    /// An IBinding value is bound, so the property follows it. Any other value, including null, is
    /// set once.
    /// </summary>
    private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        if (value is IBinding binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }
}
