/*
 * Code-behind for the main window that starts the view model once the window opens and builds a
 * profiler panel in code. The panel stacks two profiler views in one host, a native control and a
 * Plotly view, fed by identical bindings so either can show the same profiler, factor names,
 * response name, interval, revision and factor-change command. One flag on the window's view model
 * decides which view is visible. Relative bindings resolve against whatever DataContext the panel
 * inherits, while window-wide settings are reached through the element named Root.
 */
namespace ObtaRen.Desktop.Views
{
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using ObtaRen.Desktop.Controls;
    using AvaloniaGrid = Avalonia.Controls.Grid;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Platform;
    using Avalonia.VisualTree;
    using ObtaRen.Core.Analysis;
    using ObtaRen.Licensing.Services;
    using Dortetro.Core.Utilities.Output;
    using Dortetro.DataTable.Core;
    using System;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Media.Immutable;
    using FluentAvalonia.UI.Controls;
    using ObtaRen.Desktop.Controls;
    using ObtaRen.Desktop.Services;
    using ObtaRen.Desktop.Services.Plotly;
    using ObtaRen.Desktop.ViewModels;
    using ObtaRen.Licensing.Services;

    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            if (DataContext is MainWindowViewModel viewModel)
            {
                // Activation starts only when the DataContext is a MainWindowViewModel, and any
                // other context skips it; OnOpened does not wait for the returned task.
                viewModel.ActivateAsync();
            }
        }

        private static Binding BindToRoot(string path)
        {
            // Using the element named Root as the source lets paths like DataContext.X read that
            // element's data context even when the bound control sits under a different one.
            return new Binding(path) { ElementName = "Root" };
        }

        private static Control CreateProfilerPanel()
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(4),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // The whole panel collapses while Profiler is null, so neither profiler view shows
            // without data.
            panel.Bind(Visual.IsVisibleProperty, new Binding("Profiler") { Converter = ObjectConverters.IsNotNull });

            var frame = new Border
            {
                Height = 190,
                BorderBrush = new ImmutableSolidColorBrush(0x33888888u),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            // The frame's height is fixed at 190, while its minimum width follows
            // EffectRowMinWidth from the inherited data context.
            frame.Bind(Layoutable.MinWidthProperty, new Binding("EffectRowMinWidth"));
            panel.Children.Add(frame);

            // A plain Panel overlays its children in the same space, so both profiler views share
            // one area and visibility picks which one is seen.
            var host = new Panel();
            frame.Child = host;

            var nativeProfiler = new ProfilerControl();
            nativeProfiler.Bind(ProfilerControl.ProfilerProperty, new Binding("Profiler"));
            nativeProfiler.Bind(ProfilerControl.FactorNamesProperty, new Binding("ProfilerFactorNames"));
            nativeProfiler.Bind(ProfilerControl.ResponseNameProperty, new Binding("ProfilerResponseName"));
            nativeProfiler.Bind(ProfilerControl.IntervalProperty, BindToRoot("DataContext.ProfilerIntervalKind"));
            nativeProfiler.Bind(ProfilerControl.RevisionProperty, BindToRoot("DataContext.ProfilerRevision"));
            nativeProfiler.Bind(ProfilerControl.FactorChangedCommandProperty, BindToRoot("DataContext.ProfilerFactorChangedCommand"));
            var hideWhenPlotly = BindToRoot("DataContext.UsePlotlyProfiler");
            // Negating UsePlotlyProfiler shows the native control exactly when the Plotly view is
            // hidden: true shows only Plotly, and false shows only the native control.
            hideWhenPlotly.Converter = BoolConverters.Not;
            nativeProfiler.Bind(Visual.IsVisibleProperty, hideWhenPlotly);
            host.Children.Add(nativeProfiler);

            var plotlyProfiler = new PlotlyProfilerView();
            plotlyProfiler.Bind(PlotlyProfilerView.ProfilerProperty, new Binding("Profiler"));
            plotlyProfiler.Bind(PlotlyProfilerView.FactorNamesProperty, new Binding("ProfilerFactorNames"));
            plotlyProfiler.Bind(PlotlyProfilerView.ResponseNameProperty, new Binding("ProfilerResponseName"));
            plotlyProfiler.Bind(PlotlyProfilerView.IntervalProperty, BindToRoot("DataContext.ProfilerIntervalKind"));
            plotlyProfiler.Bind(PlotlyProfilerView.RevisionProperty, BindToRoot("DataContext.ProfilerRevision"));
            plotlyProfiler.Bind(PlotlyProfilerView.FactorChangedCommandProperty, BindToRoot("DataContext.ProfilerFactorChangedCommand"));
            plotlyProfiler.Bind(Visual.IsVisibleProperty, BindToRoot("DataContext.UsePlotlyProfiler"));
            host.Children.Add(plotlyProfiler);

            return panel;
        }

        private static Panel CreateWrapItemsPanel()
        {
            // Items flow left to right and start a new row when the width runs out.
            return new WrapPanel { Orientation = Orientation.Horizontal };
        }
    }
}
