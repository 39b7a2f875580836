using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

/// <summary>
/// The simulation parts: the response-equation rows, the simulator's factor and response rows
/// (the templates MainWindow.g.cs documents), and the histogram and effect cards of the
/// simulation tab.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Hooks the simulation tab's lists to their row builders. The histogram and effect lists are
    /// looked up by name and get a template only when they are found.
    /// </summary>
    private void WireSimulationArea()
    {
        // The equation row builder needs no service provider, so the argument is discarded.
        SetRowTemplate("ResponseEquationList", _ => BuildResponseEquationRow());
        SetRowTemplate("SimulatorFactorList", BuildSimulatorFactorRow);
        SetRowTemplate("SimulatorResponseList", BuildSimulatorResponseRow);
        if (this.FindControl<ItemsControl>("SimulatorPanelList") is { } histograms)
            histograms.ItemTemplate = new FuncDataTemplate<SimulatorPanel>((_, _) => BuildHistogramCard(RowTemplateServices.Instance));
        if (this.FindControl<ItemsControl>("SimulatorEffectList") is { } effects)
            effects.ItemTemplate = new FuncDataTemplate<SimulatorEffectPanel>((_, _) => BuildFactorPlotCard(RowTemplateServices.Instance));
    }

    /// <summary>Simulator factor row: name, nominal and spread (coded), distribution and the number of grid levels.</summary>
    private static Control BuildSimulatorFactorRow(IServiceProvider services)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            ColumnDefinitions = new ColumnDefinitions("*,120,120,150,160"),
        };

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        // NumericUpDown keeps the value within -2 to 2, and anything outside is pulled back to the
        // nearest limit.
        var nominal = new NumericUpDown { Minimum = -2, Maximum = 2, Increment = 0.1m, Width = 110 };
        Grid.SetColumn(nominal, 1);
        nominal.Bind(NumericUpDown.ValueProperty, new Binding("Nominal"));
        grid.Children.Add(nominal);

        // Spread cannot go negative, but zero is allowed.
        var spread = new NumericUpDown { Minimum = 0, Maximum = 2, Increment = 0.05m, Width = 110 };
        Grid.SetColumn(spread, 2);
        spread.Bind(NumericUpDown.ValueProperty, new Binding("Spread"));
        grid.Children.Add(spread);

        var distribution = new ComboBox { Width = 140 };
        Grid.SetColumn(distribution, 3);
        distribution.Bind(ItemsControl.ItemsSourceProperty, new Binding("Distributions"));
        distribution.Bind(ComboBox.SelectedItemProperty, new Binding("Distribution"));
        // The builder is static and has no window to search, so resources and translations are
        // resolved through the services passed in.
        Apply(distribution, ItemsControl.ItemTemplateProperty, new StaticResourceExtension("EnumItem").ProvideValue(services));
        grid.Children.Add(distribution);

        var levels = new TextBox { Width = 150 };
        Grid.SetColumn(levels, 4);
        levels.Bind(TextBox.TextProperty, new Binding("GridLevelsText"));
        Apply(levels, TextBox.WatermarkProperty, new TrExtension("Sim.GridLevelsWatermark").ProvideValue(services));
        Apply(levels, ToolTip.TipProperty, new TrExtension("Sim.GridLevelsHint").ProvideValue(services));
        grid.Children.Add(levels);

        return grid;
    }

    /// <summary>Simulator response row: name and the residual standard deviation added to each draw.</summary>
    private static Control BuildSimulatorResponseRow(IServiceProvider services)
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 2, 0, 2),
            ColumnDefinitions = new ColumnDefinitions("*,160"),
        };

        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        // Only a lower bound of zero is set, so the upper limit is the control's default.
        var residualSd = new NumericUpDown { Minimum = 0, Increment = 0.1m, Width = 150 };
        Grid.SetColumn(residualSd, 1);
        residualSd.Bind(NumericUpDown.ValueProperty, new Binding("ResidualSd"));
        Apply(residualSd, ToolTip.TipProperty, new TrExtension("Sim.ResidualSdHint").ProvideValue(services));
        grid.Children.Add(residualSd);

        return grid;
    }
}
