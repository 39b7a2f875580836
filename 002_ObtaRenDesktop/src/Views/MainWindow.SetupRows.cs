/*
 * Builds the main window's list rows in code: factor rows, response model rows, constraint rows,
 * and response rows with a simulation equation. Each builder returns a Grid or StackPanel whose
 * children bind by path to properties of the row's DataContext, so one builder can serve any item
 * placed in that row. Watermarks, tooltips and automation names are localized through
 * SetTranslated. SetTranslated asks TrExtension for a value through the small ValueTarget
 * provider, then either binds or sets the result. The model selector gets its item template from a
 * resource looked up on the window.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

/// <summary>Main application window.</summary>
public partial class MainWindow : Window
{
    /// <summary>Factor row: name and a centred noise check box; hidden for excluded factors.</summary>
    private Control BuildFactorRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 2),
        };
        // The leading "!" negates the item's IsExcluded, so an excluded factor's row is hidden.
        grid.Bind(Visual.IsVisibleProperty, new Binding("!IsExcluded"));

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(name, 0);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var noise = new CheckBox { HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(noise, 1);
        noise.Bind(ToggleButton.IsCheckedProperty, new Binding("IsNoise"));
        grid.Children.Add(noise);

        return grid;
    }

    /// <summary>Response row: label and a model selector.</summary>
    private Control BuildResponseModelRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("170,*"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        var label = new TextBlock();
        Grid.SetColumn(label, 0);
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Classes.Add("fieldLabel");
        grid.Children.Add(label);

        var model = new ComboBox();
        Grid.SetColumn(model, 1);
        model.Classes.Add("field");
        model.Bind(ItemsControl.ItemsSourceProperty, new Binding("Models"));
        // SelectedItem is bound to the item's Model property, so the choice made in the combo box
        // is written back to the item.
        model.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Model"));
        // The as-cast yields null if the resource is missing or is not a data template.
        model.ItemTemplate = this.FindResource("EnumItem") as IDataTemplate;
        grid.Children.Add(model);

        return grid;
    }

    /// <summary>Constraint row: expression box and a remove button.</summary>
    private Control BuildConstraintRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 6),
        };

        var expression = new TextBox();
        Grid.SetColumn(expression, 0);
        expression.Bind(TextBox.TextProperty, new Binding("Expression"));
        SetTranslated(expression, TextBox.WatermarkProperty, "Constraints.Watermark");
        grid.Children.Add(expression);

        var remove = new Button
        {
            Content = "✕",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(remove, 1);
        remove.Classes.Add("rowRemove");
        SetTranslated(remove, ToolTip.TipProperty, "Constraints.Remove");
        SetTranslated(remove, AutomationProperties.NameProperty, "Constraints.Remove");
        // The row's DataContext is the constraint item, so the command is taken from the row's
        // window, whose DataContext carries RemoveConstraintCommand.
        remove.Bind(Button.CommandProperty, new Binding("DataContext.RemoveConstraintCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
        // A path-less Binding passes the row's own DataContext, the constraint item, as the
        // parameter, which tells the command which constraint to remove.
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        return grid;
    }

    /// <summary>Response row with its simulation equation and the equation's meaning or error.</summary>
    private Control BuildResponseEquationRow()
    {
        var panel = new StackPanel { Margin = new Thickness(0, 3, 0, 3) };

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,*"),
            ColumnSpacing = 8,
        };
        panel.Children.Add(grid);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        // With no Grid.SetColumn call, the name stays in column 0 by default.
        grid.Children.Add(name);

        var equation = new TextBox();
        Grid.SetColumn(equation, 1);
        equation.Bind(TextBox.TextProperty, new Binding("SimulationEquation"));
        SetTranslated(equation, TextBox.WatermarkProperty, "Sim.EquationWatermark");
        grid.Children.Add(equation);

        var meaning = new TextBlock
        {
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(148, 2, 0, 0),
        };
        meaning.Bind(TextBlock.TextProperty, new Binding("EquationMeaning"));
        meaning.Bind(Visual.IsVisibleProperty, new Binding("HasEquationMeaning"));
        // This class and the "hint" class below are bound to opposite values of EquationHasError,
        // so exactly one of them applies at any time.
        meaning.BindClass("constraintError", new Binding("EquationHasError"), null!);
        meaning.BindClass("hint", new Binding("!EquationHasError"), null!);
        panel.Children.Add(meaning);

        return panel;
    }

    /// <summary>Applies a localized text to a property, following language changes when the text is a binding.</summary>
    private static void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ValueTarget hands TrExtension the target object and property, as XAML markup would.
        var value = new TrExtension(key).ProvideValue(new ValueTarget(target, property));
        // A binding result is attached with Bind so the property keeps tracking its source; any
        // other result is stored once with SetValue.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// This is a minimal IServiceProvider that returns itself for any service type it implements,
    /// and returns null for every other type.
    /// </summary>
    private sealed class ValueTarget : IServiceProvider, IProvideValueTarget
    {
        public ValueTarget(object targetObject, object targetProperty)
        {
            TargetObject = targetObject;
            TargetProperty = targetProperty;
        }

        public object TargetObject { get; }

        public object TargetProperty { get; }

        /// <summary>
        /// For example, a request for typeof(IProvideValueTarget) returns this instance, while a
        /// request for an unrelated interface returns null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }
}
