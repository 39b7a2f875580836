using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

/// <summary>
/// The evaluation tab: a check box per evaluated response, and for each selected one its
/// evaluation document, transform choice, model-selection document (definitive screening), contour and 3D surface, residual plots and screening plots, built by the template builders;
/// beside them every response's prediction at the profiler's settings and the influence of the shown fit's runs.
/// </summary>
public partial class MainWindow
{
    private DesignBuilderViewModel? _analysisVm;

    private void WireAnalysisArea()
    {
        // The builders resolve the window's names (Root) through this provider.
        var services = new WindowServices(NameScope.GetNameScope(this));
        if (this.FindControl<ItemsControl>("AnalysisResponseSelector") is { } selector)
            selector.ItemTemplate = new FuncDataTemplate<AnalysisResponseVm>((_, _) => BuildSelectableItemTemplate());
        if (this.FindControl<ItemsControl>("AnalysisResponsePanels") is { } panels)
            panels.ItemTemplate = new FuncDataTemplate<AnalysisResponseVm>((_, _) => BuildAnalysisResponsePanel(services));
        if (this.FindControl<ItemsControl>("ProfilerPredictionRows") is { } predictions)
            predictions.ItemTemplate = new FuncDataTemplate<PredictionRowVm>((_, _) => BuildPredictionRow());
        if (this.FindControl<ItemsControl>("DiagnosticTiles") is { } tiles)
            tiles.ItemTemplate = new FuncDataTemplate<DiagnosticPanel>((_, _) => BuildScatterTile());
        foreach (var (name, build) in new (string, Func<Control>)[]
                 {
                     ("ManualTermNames", () => BuildColumnHeaderText(services)),
                     ("ManualTermHeaders", () => BuildManualTermsHeader(services)),
                     ("ManualTermRows", () => BuildManualTermsRow(services)),
                 })
        {
            if (this.FindControl<ItemsControl>(name) is not { } list) continue;
            list.ItemTemplate = new FuncDataTemplate<object>((_, _) => build());
            if (name != "ManualTermRows") list.ItemsPanel = new FuncTemplate<Panel?>(() => BuildHeaderItemsPanel(services));
        }
        DataContextChanged += (_, _) =>
        {
            if (_analysisVm is not null) _analysisVm.PropertyChanged -= OnAnalysisVmPropertyChanged;
            _analysisVm = DataContext as DesignBuilderViewModel;
            if (_analysisVm is not null) _analysisVm.PropertyChanged += OnAnalysisVmPropertyChanged;
        };
    }

    /// <summary>The result flags that bring their tab to the front when they turn true.</summary>
    private static readonly (string Flag, Func<DesignBuilderViewModel, bool> IsSet, string Tab)[] TabOfResult =
    [
        (nameof(DesignBuilderViewModel.HasEvalResult), vm => vm.HasEvalResult, "EvaluationTab"),
        (nameof(DesignBuilderViewModel.HasOptimizeResult), vm => vm.HasOptimizeResult, "OptimizationTab"),
        (nameof(DesignBuilderViewModel.HasSimulatorResult), vm => vm.HasSimulatorResult, "SimulationTab"),
        (nameof(DesignBuilderViewModel.HasGridResult), vm => vm.HasGridResult, "SimulationTab"),
    ];

    /// <summary>A new evaluation, optimum or simulation brings its tab to the front.</summary>
    private void OnAnalysisVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        foreach (var (flag, isSet, tabName) in TabOfResult)
            if (e.PropertyName == flag && _analysisVm is { } vm && isSet(vm) && this.FindControl<TabItem>(tabName) is { } tab)
                tab.IsSelected = true;
    }

    private static Control BuildAnalysisResponsePanel(IServiceProvider services)
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Bind(Visual.IsVisibleProperty, new Binding(nameof(AnalysisResponseVm.IsSelected)));
        panel.Children.Add(BuildEvaluationTemplate());
        panel.Children.Add(BuildTransformChoice());
        panel.Children.Add(BuildModelSelectionDocumentPanel(services));
        var surfaces = new UniformGrid { Columns = 2 };
        surfaces.Children.Add(BuildSurfacePlotCard());
        surfaces.Children.Add(BuildSurfaceItem());
        panel.Children.Add(surfaces);
        panel.Children.Add(ResidualTemplates.BuildResidualHeader(services));
        var plots = new UniformGrid { Columns = 2 };
        plots.Children.Add(BuildResidualPlotTemplate());
        plots.Children.Add(ResidualTemplates.BuildQqPlot());
        plots.Children.Add(ResidualTemplates.BuildResidualOrderPlot());
        plots.Children.Add(ResidualTemplates.BuildResidualHistogram());
        panel.Children.Add(plots);
        panel.Children.Add(BuildScreeningSection(services));
        return panel;
    }

    /// <summary>The response's transform (a least-squares or REML fit only); a new choice evaluates again.</summary>
    private static Control BuildTransformChoice()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Bind(Visual.IsVisibleProperty, new Binding(nameof(AnalysisResponseVm.Fit)) { Converter = ObjectConverters.IsNotNull });
        var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        if (new TrExtension("Eval.Transform").ProvideValue(null!) is IBinding text) label.Bind(TextBlock.TextProperty, text);
        row.Children.Add(label);
        var choice = new ComboBox
        {
            ItemsSource = Enum.GetValues<TransformChoice>(),
            ItemTemplate = new FuncDataTemplate<TransformChoice>((_, _) => BuildEnumLabel()),
        };
        choice.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(nameof(AnalysisResponseVm.TransformChoice)) { Mode = BindingMode.TwoWay });
        row.Children.Add(choice);
        return row;
    }

    /// <summary>The services a markup extension asks for outside XAML: the window's name scope.</summary>
    private sealed class WindowServices(INameScope? nameScope) : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(INameScope) ? nameScope : null;
    }
}
