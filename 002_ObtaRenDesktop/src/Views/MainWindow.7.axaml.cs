// MainWindow.axaml.cs - NZ-45 DoE Stat 2.5 UI
// Main window code-behind with Regression tab for Statistical Regression Analysis.

using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.Threading;
using ObtaRen.Desktop.Localization;
using Avalonia.Markup.Xaml;
using Dortetro.DataTable.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ObtaRen.Desktop.Views;

#region Helper Classes

/// <summary>
/// Wrapper class to make dictionary entries editable in DataGrid
/// </summary>
public partial class NamedPoly : ObservableObject
{
    /// <summary>
    /// Name is fixed at construction; only Degree raises change notifications, so only the degree
    /// can be edited through bindings.
    /// </summary>
    public string Name { get; }

    [ObservableProperty]
    private int _degree;

    public NamedPoly(string name, int degree)
    {
        Name = name;
        // Assigning the backing field directly sets the starting degree without raising
        // PropertyChanged while the object is being built.
        _degree = degree;
    }
}

#endregion

/// <summary>
/// Main desktop window - NZ-45: Full Regression + RegressionForward
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The update check is awaited after the palettes are attached; any exception from it is caught
    /// and ignored, so it never escapes this async void override.
    /// </summary>
    protected override async void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        
        // HestiaPad: Operand Button Palette einbinden (einmalig)
        Input.HestiaIntegration.TryAttach<EquationBox>(GetType().Name, EqnBox);
        
        // Minimalinvasiv: Kontextsensitive Button-Paletten fuer ATTRIBUTE/CHART
        Input.ContextPaletteManager.TryAttach(this);

        // Nach UI-Start: prüfen, ob eine neue Version verfügbar ist
        try { await Services.UpdateManager.ShowDialogIfAvailableAsync(this); } catch { }
    }

    /// <summary>
    /// Builds one constraint row: expression box with remove button, and the meaning line below.
    /// </summary>
    private static Control BuildConstraintRow(IServiceProvider serviceProvider)
    {
        // The row stacks the editor grid above the meaning line.
        var row = new StackPanel { Margin = new Thickness(0, 2, 0, 2) };

        // The star column gives the text box all remaining width, and the auto column sizes itself
        // to the remove button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            ColumnSpacing = 8
        };
        row.Children.Add(grid);

        var expressionBox = new TextBox();
        grid.Children.Add(expressionBox);
        // Bindings without a source resolve against the row's DataContext, which is the constraint
        // item it shows.
        expressionBox.Bind(TextBox.TextProperty, new Binding("Expression"));
        // The localisation extension may return either a binding or a plain value, so SetOrBind
        // decides whether to bind or to set.
        SetOrBind(expressionBox, TextBox.WatermarkProperty,
            new TrExtension("Constraint.Watermark").ProvideValue(serviceProvider));

        var removeButton = new Button();
        grid.Children.Add(removeButton);
        Grid.SetColumn(removeButton, 1);
        removeButton.Content = "✕";
        removeButton.Classes.Add("rowRemove");
        SetOrBind(removeButton, AutomationProperties.NameProperty,
            new TrExtension("A11y.RemoveRow").ProvideValue(serviceProvider));
        // ElementName "Root" takes the command from that named element's DataContext instead of
        // the row item.
        removeButton.Bind(Button.CommandProperty,
            new Binding("DataContext.RemoveConstraintCommand") { ElementName = "Root" });
        // An empty binding passes the row's own DataContext, so the command receives the item to
        // remove.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());

        var meaningText = new TextBlock();
        row.Children.Add(meaningText);
        meaningText.Bind(TextBlock.TextProperty, new Binding("Meaning"));
        meaningText.FontSize = 11;
        meaningText.TextWrapping = TextWrapping.Wrap;
        meaningText.Margin = new Thickness(2, 2, 0, 0);
        meaningText.Bind(Visual.IsVisibleProperty, new Binding("HasMeaning"));
        // The two classes use opposite conditions, so at any time exactly one of them styles the
        // text.
        meaningText.BindClass("constraintError", new Binding("HasError"), null);
        meaningText.BindClass("hint", new Binding("!HasError"), null);

        return row;
    }

    private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A binding is attached to the property; any other value, null included, is set directly.
        if (value is IBinding binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
