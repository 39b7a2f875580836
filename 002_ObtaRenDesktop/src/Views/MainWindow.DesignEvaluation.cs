using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using ObtaRen.Core.Augmentation;
using ObtaRen.Core.Evaluation;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

/// <summary>
/// The design-evaluation tab: the design's evaluation, the strategy comparison with its variant
/// rows (each shown or hidden in the fraction-of-design-space plot and the prediction-variance
/// profiles, applied or removed), the power curves with their legend, and the choices of the
/// augmentation and strategy cards.
/// </summary>
public partial class MainWindow
{
    private DesignBuilderViewModel? _designEvalVm;

    private void WireDesignEvaluationArea()
    {
        foreach (var (name, values) in new (string, Array)[]
                 {
                     ("StrategyScreeningBox", Enum.GetValues<ScreeningStrategyDesign>()),
                     ("StrategyRsmBox", Enum.GetValues<RsmStrategyDesign>()),
                     ("AugmentKindBox", Enum.GetValues<AugmentationKind>()),
                     ("AugmentFoldModeBox", Enum.GetValues<FoldOverMode>()),
                     ("AugmentAxialPlacementBox", Enum.GetValues<AxialPlacement>()),
                     ("AugmentOptimalCriterionBox", Enum.GetValues<OptimalityCriterion>()),
                     ("AugmentOptimalModelBox", Enum.GetValues<RsmModelKind>()),
                 })
        {
            if (this.FindControl<ComboBox>(name) is { } box) box.ItemsSource = values;
        }
        foreach (var prefix in new[] { "Screening", "Rsm" })
        {
            SetRowTemplate(prefix + "VariantRows", _ => BuildVariantRow());
            if (this.FindControl<ItemsControl>(prefix + "VariantLegend") is { } legend)
            {
                legend.ItemTemplate = CreateSwatchLegendItemTemplate();
                legend.ItemsPanel = CreateHorizontalWrapItemsPanel();
            }
            if (this.FindControl<ItemsControl>(prefix + "PvPanels") is { } profiles)
            {
                profiles.ItemTemplate = new FuncDataTemplate<PvPanel>((_, _) => BuildPvProfilePlot());
                profiles.ItemsPanel = new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });
            }
        }
        if (this.FindControl<ItemsControl>("PowerLegend") is { } powerLegend)
        {
            powerLegend.ItemTemplate = CreatePowerLegendItemTemplate();
            powerLegend.ItemsPanel = CreateHorizontalWrapItemsPanel();
        }
        DataContextChanged += (_, _) =>
        {
            if (_designEvalVm is not null) _designEvalVm.PropertyChanged -= OnDesignEvaluationVmPropertyChanged;
            _designEvalVm = DataContext as DesignBuilderViewModel;
            if (_designEvalVm is not null) _designEvalVm.PropertyChanged += OnDesignEvaluationVmPropertyChanged;
        };
    }

    /// <summary>New results bring the tab to the front; new variants are watched for their check box.</summary>
    private void OnDesignEvaluationVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_designEvalVm is not { } vm) return;
        switch (e.PropertyName)
        {
            case nameof(DesignBuilderViewModel.StrategyScreeningVariants):
            case nameof(DesignBuilderViewModel.StrategyRsmVariants):
                foreach (var variant in (vm.StrategyScreeningVariants ?? []).Concat(vm.StrategyRsmVariants ?? []))
                {
                    variant.PropertyChanged -= OnVariantChanged;
                    variant.PropertyChanged += OnVariantChanged;
                }
                ShowVariantCurves();
                break;
            case nameof(DesignBuilderViewModel.PowerSeries):
                if (this.FindControl<MultiLinePlotControl>("PowerPlot") is { } plot)
                    plot.XName = Loc.T(vm.PowerByEffectSize ? "Power.AxisEffect" : "Power.AxisRuns");
                ShowDesignEvaluationTab();
                break;
            case nameof(DesignBuilderViewModel.EvaluationDocument):
            case nameof(DesignBuilderViewModel.StrategyComparisonDocument):
                ShowDesignEvaluationTab();
                break;
        }
    }

    private void ShowDesignEvaluationTab()
    {
        if (this.FindControl<TabItem>("DesignEvaluationTab") is { } tab) tab.IsSelected = true;
    }

    private void OnVariantChanged(object? sender, PropertyChangedEventArgs e) => ShowVariantCurves();

    /// <summary>The shown variants of each family: their FDS curves, legend and prediction-variance profiles per factor.</summary>
    private void ShowVariantCurves()
    {
        foreach (var (prefix, variants) in new[] { ("Screening", _designEvalVm?.StrategyScreeningVariants), ("Rsm", _designEvalVm?.StrategyRsmVariants) })
        {
            var shown = variants?.Where(v => v.IsVisible).ToList() ?? [];
            if (this.FindControl<MultiLinePlotControl>(prefix + "FdsPlot") is { } fds)
                fds.Series = shown.Select(v => v.FdsSeries()).ToList();
            if (this.FindControl<ItemsControl>(prefix + "VariantLegend") is { } legend)
                legend.ItemsSource = shown;
            if (this.FindControl<ItemsControl>(prefix + "PvPanels") is { } profiles)
                profiles.ItemsSource = shown
                    .SelectMany(v => v.PvProfiles.Select(p => (Variant: v, Profile: p)))
                    .GroupBy(x => x.Profile.Factor)
                    .Select(g => new PvPanel(g.Key, g.Select(x => new LineSeries(x.Variant.Label, x.Profile.X, x.Profile.Y, x.Variant.ColorHex)).ToList()))
                    .ToList();
        }
    }

    /// <summary>
    /// One variant row: check box (shown in the plots), colour swatch, name with metrics, apply and
    /// remove. Only column 2 is star-sized, so the text takes the remaining width and the buttons
    /// stay at the right edge.
    /// </summary>
    private static Control BuildVariantRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 2, 0, 2),
        };

        // Two-way by default for IsChecked, so toggling writes IsVisible back to the variant.
        var visible = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
        visible.Bind(ToggleButton.IsCheckedProperty, new Binding(nameof(DesignEvaluationVariant.IsVisible)));
        grid.Children.Add(visible);

        var swatch = new Border
        {
            Width = 14,
            Height = 14,
            CornerRadius = new CornerRadius(2),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(swatch, 1);
        swatch.Bind(Border.BackgroundProperty, new Binding(nameof(DesignEvaluationVariant.SwatchBrush)));
        grid.Children.Add(swatch);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(text, 2);
        var label = new TextBlock { FontSize = 12 };
        label.Bind(TextBlock.TextProperty, new Binding(nameof(DesignEvaluationVariant.Label)));
        text.Children.Add(label);
        var metrics = new TextBlock { FontSize = 11, Opacity = 0.6 };
        metrics.Bind(TextBlock.TextProperty, new Binding(nameof(DesignEvaluationVariant.MetricsSummary)));
        text.Children.Add(metrics);
        grid.Children.Add(text);

        // Hidden, not disabled, when the variant carries no design, so its Auto column collapses.
        var apply = new Button { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(apply, 3);
        apply.Bind(ContentControl.ContentProperty, Tr("Eval.Variant.Apply"));
        apply.Bind(ToolTip.TipProperty, Tr("Eval.Variant.ApplyTip"));
        apply.Bind(Visual.IsVisibleProperty, new Binding(nameof(DesignEvaluationVariant.CanApply)));
        apply.Bind(Button.CommandProperty, WindowCommand("ApplyVariantCommand"));
        apply.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(apply);

        // The glyph alone carries no meaning for screen readers; the automation name supplies it.
        var remove = new Button { Content = "✕", VerticalAlignment = VerticalAlignment.Center };
        remove.Classes.Add("rowRemove");
        Grid.SetColumn(remove, 4);
        remove.Bind(AutomationProperties.NameProperty, Tr("A11y.RemoveRow"));
        remove.Bind(ToolTip.TipProperty, Tr("A11y.RemoveRow"));
        remove.Bind(Button.CommandProperty, WindowCommand("RemoveVariantCommand"));
        remove.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(remove);

        return grid;
    }

    private static IBinding Tr(string key) => (IBinding)new TrExtension(key).ProvideValue(null!);

    /// <summary>The row's DataContext is the variant, so the command is looked up on the window's view model.</summary>
    private static Binding WindowCommand(string command)
        => new("DataContext." + command) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } };

    /// <summary>One prediction-variance profile: the variants' curves along one factor, titled and labelled by it.</summary>
    private static Control BuildPvProfilePlot()
    {
        var plot = new MultiLinePlotControl
        {
            Height = 200,
            Margin = new Thickness(4),
            YName = "SPV",
        };
        plot.Bind(MultiLinePlotControl.SeriesProperty, new Binding(nameof(PvPanel.Series)));
        plot.Bind(MultiLinePlotControl.TitleProperty, new Binding(nameof(PvPanel.Factor)));
        plot.Bind(MultiLinePlotControl.XNameProperty, new Binding(nameof(PvPanel.Factor)));
        PlotExport.SetEnabled(plot, true);
        return plot;
    }
}
