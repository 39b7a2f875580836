/*
 * Builds two card controls for simulation results, each a stack panel with a heading and a
 * bordered, exportable MultiLinePlotControl, with their content coming from bindings against an
 * inherited DataContext. The histogram card binds series and spec limits but takes its axis titles
 * from localization keys through SetLocalized, using the service provider passed in by the caller.
 * The factor card takes its axis titles from bound data instead.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One immutable brush is shared by every card's plot border; as an ARGB value it is black
        /// with a low alpha of 0x22, so the border shows as a faint line.
        /// </summary>
        private static readonly IBrush PlotBorderBrush = new ImmutableSolidColorBrush(0x22000000u);

        // Card with the response histogram and its specification limits
        internal static Control BuildHistogramCard(IServiceProvider serviceProvider)
        {
            // The same panel and border layout as the factor card, so the two cards line up when
            // shown together.
            var panel = new StackPanel { Spacing = 2, Margin = new Thickness(4) };

            var response = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, Opacity = 0.85 };
            // A path-only binding resolves against the DataContext this card inherits from
            // wherever it is placed.
            response.Bind(TextBlock.TextProperty, new Binding("Response"));
            panel.Children.Add(response);

            var caption = new TextBlock { FontSize = 11, Opacity = 0.6 };
            caption.Bind(TextBlock.TextProperty, new Binding("StatsCaption"));
            panel.Children.Add(caption);

            var plot = new MultiLinePlotControl();
            plot.Bind(MultiLinePlotControl.SeriesProperty, new Binding("HistogramSeries"));
            // This card binds LowerSpec and UpperSpec, while the factor card binds the LowerSpecY
            // and UpperSpecY variants.
            plot.Bind(MultiLinePlotControl.LowerSpecProperty, new Binding("LowerSpec"));
            plot.Bind(MultiLinePlotControl.UpperSpecProperty, new Binding("UpperSpec"));
            // Axis titles here are fixed localized texts rather than data, resolved once when the
            // card is built.
            SetLocalized(plot, MultiLinePlotControl.XNameProperty, "Sim.HistX", serviceProvider);
            SetLocalized(plot, MultiLinePlotControl.YNameProperty, "Sim.HistY", serviceProvider);
            PlotExport.SetEnabled(plot, true);

            // The border has a fixed 200 height, which gives the plot its size inside the vertical
            // stack panel.
            panel.Children.Add(new Border
            {
                BorderBrush = PlotBorderBrush,
                BorderThickness = new Thickness(1),
                Height = 200,
                Child = plot
            });

            return panel;
        }

        // Card with a response plotted against a factor
        internal static Control BuildFactorPlotCard(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Spacing = 2, Margin = new Thickness(4) };

            var title = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, Opacity = 0.85 };
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(title);

            var plot = new MultiLinePlotControl();
            plot.Bind(MultiLinePlotControl.SeriesProperty, new Binding("Series"));
            plot.Bind(MultiLinePlotControl.LowerSpecYProperty, new Binding("LowerSpecY"));
            plot.Bind(MultiLinePlotControl.UpperSpecYProperty, new Binding("UpperSpecY"));
            // Here the axis titles vary with each item, so they come from the data rather than
            // from localization.
            plot.Bind(MultiLinePlotControl.XNameProperty, new Binding("FactorName"));
            plot.Bind(MultiLinePlotControl.YNameProperty, new Binding("ResponseName"));
            PlotExport.SetEnabled(plot, true);

            panel.Children.Add(new Border
            {
                BorderBrush = PlotBorderBrush,
                BorderThickness = new Thickness(1),
                Height = 200,
                Child = plot
            });

            return panel;
        }

        private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
        {
            // The markup extension is invoked from code, so the caller must supply a service
            // provider it can work with.
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            // The result may be either a binding or a plain value, and each needs a different
            // call: Bind for the binding, SetValue for anything else.
            if (value is IBinding binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
