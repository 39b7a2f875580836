/*
 * Builds parts of the main window in code: a captioned scatter-plot tile, a label showing a
 * translated enum value, a horizontal wrap panel, and an editor row for one profiler factor. Each
 * builder makes a new control tree on every call and binds by property path without setting a
 * DataContext, so the data context the tree later receives supplies the values. The static
 * builders share no state. The profiler editor is an instance method because its lost-focus
 * handler, ProfilerSettingCommitted, belongs to the window.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;
using System;
using Avalonia.Input;
using System.Web;
using Avalonia.Platform.Storage;
using ObtaRen.Licensing;
using MathNet.Numerics.LinearAlgebra;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ObtaRen.Desktop.Views
{
    public partial class MainWindow : Window
    {
        // Captioned tile with a bordered, exportable scatter plot and a horizontal reference line.
        private static Control BuildScatterTile()
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(4)
            };

            var caption = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                Opacity = 0.85
            };
            // The caption shows the data context's Title, so it stays empty until a context with
            // that property is set.
            caption.Bind(TextBlock.TextProperty, new Binding("Title"));
            panel.Children.Add(caption);

            var frame = new Border
            {
                BorderBrush = new ImmutableSolidColorBrush(0x22000000u),
                BorderThickness = new Thickness(1)
            };
            // The "gfx" class lets style selectors match this frame by class name.
            frame.Classes.Add("gfx");
            panel.Children.Add(frame);

            var plot = new ScatterPlotControl();
            frame.Child = plot;
            plot.Bind(ScatterPlotControl.XProperty, new Binding("X"));
            plot.Bind(ScatterPlotControl.YProperty, new Binding("Y"));
            plot.Bind(ScatterPlotControl.XNameProperty, new Binding("XName"));
            plot.Bind(ScatterPlotControl.YNameProperty, new Binding("YName"));
            // Threshold is bound to the reference line's Y value, so the line moves whenever
            // Threshold changes through the binding.
            plot.Bind(ScatterPlotControl.ReferenceYProperty, new Binding("Threshold"));
            // Export is enabled on the plot control itself, not on the frame or the panel.
            PlotExport.SetEnabled(plot, true);

            return panel;
        }

        // Shows the bound enum value through its translation.
        private static Control BuildEnumLabel()
        {
            var label = new TextBlock();
            // A Binding with no path binds to the whole data context, so the converter receives
            // the enum value itself.
            label.Bind(TextBlock.TextProperty, new Binding { Converter = EnumTrConverter.Instance });
            return label;
        }

        private static Control BuildHorizontalWrapPanel()
        {
            var panel = new WrapPanel();
            // Template priority makes the horizontal orientation a default that a local value set
            // later on the panel still overrides.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            return panel;
        }

        // One profiler factor: "Name = [natural value] (coded value)"; edits commit on Enter or focus loss.
        private Control BuildProfilerSettingEditor()
        {
            var host = new Border
            {
                Margin = new Thickness(0, 0, 14, 4)
            };

            var row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            host.Child = row;

            var name = new TextBlock
            {
                FontSize = 12,
                Opacity = 0.75,
                VerticalAlignment = VerticalAlignment.Center
            };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            row.Children.Add(name);

            row.Children.Add(new TextBlock
            {
                Text = "=",
                FontSize = 12,
                Opacity = 0.5,
                VerticalAlignment = VerticalAlignment.Center
            });

            var natural = new TextBox
            {
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
                MinWidth = 78,
                Padding = new Thickness(4, 1, 4, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(natural);
            natural.Bind(TextBox.TextProperty, new Binding("Natural"));
            // When CanEdit is false the box is disabled, so it takes no typing and its Enter key
            // binding does not fire.
            natural.Bind(InputElement.IsEnabledProperty, new Binding("CanEdit"));
            // The box gets the factor's Name as its accessible name because the visible name text
            // is not linked to it.
            natural.Bind(AutomationProperties.NameProperty, new Binding("Name"));

            // The markup extension is used from code with no service provider. Its result is bound
            // if it is a binding and set directly otherwise.
            var tip = new TrExtension("Eval.Readout.EditTip").ProvideValue(null!);
            if (tip is IBinding tipBinding)
                natural.Bind(ToolTip.TipProperty, tipBinding);
            else
                ToolTip.SetTip(natural, tip);

            // Direct plus Bubble routing runs the handler for the box's own lost-focus event and
            // also for lost-focus events that bubble up from inside it.
            natural.AddHandler(InputElement.LostFocusEvent, ProfilerSettingCommitted,
                RoutingStrategies.Direct | RoutingStrategies.Bubble);

            // Enter runs the data context's CommitCommand, while losing focus goes through the
            // window's handler, so an edit commits by either path.
            var commitOnEnter = new KeyBinding
            {
                Gesture = new KeyGesture(Key.Enter)
            };
            commitOnEnter.Bind(KeyBinding.CommandProperty, new Binding("CommitCommand"));
            natural.KeyBindings.Add(commitOnEnter);

            var coded = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.55,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(coded);
            // StringFormat wraps the coded value in parentheses, so a Coded value of -1 shows as
            // "(-1)".
            coded.Bind(TextBlock.TextProperty, new Binding("Coded") { StringFormat = "({0})" });

            // The host Border is returned instead of the row so that its right and bottom margins
            // separate consecutive editors.
            return host;
        }
    }
}
