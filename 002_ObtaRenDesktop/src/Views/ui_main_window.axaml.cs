/*
 * Builds, in code, the controls for two item templates of the main window, with a helper that
 * fills their localized labels. Each control is created empty and bound by property path, so its
 * values come from the item it is applied to; only the contour's visibility reads the window's
 * DataContext. The spec card uses one flag to show either a no-variation hint or the value at the
 * current point, and it hides its plot frame while the spec text is null. The file button passes
 * its own item to that item's command when clicked.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// PoE karta: název, nápověda při chybějící variabilitě vstupů, hodnota
        /// v aktuálním bodě a Plotly graf ze specifikace (viditelný jen se specifikací).
        /// </summary>
        private static Control BuildPoeSpecCardTemplate(IServiceProvider serviceProvider)
        {
            var card = new StackPanel { Spacing = 6, Margin = new Thickness(4, 0, 4, 18) };

            var name = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12, Opacity = 0.85 };
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            card.Children.Add(name);

            var noVariation = new TextBlock { TextWrapping = TextWrapping.Wrap };
            SetLocalizedText(noVariation, "Poe.NoVariation", serviceProvider);
            noVariation.Classes.Add("hint");
            // The leading "!" negates HasInputVariation, so this hint and the row bound below are
            // never visible together: false shows the hint and true shows the value row.
            noVariation.Bind(Visual.IsVisibleProperty, new Binding("!HasInputVariation"));
            card.Children.Add(noVariation);

            var atCurrentRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            atCurrentRow.Bind(Visual.IsVisibleProperty, new Binding("HasInputVariation"));

            var atCurrentLabel = new TextBlock { FontSize = 12, Opacity = 0.75 };
            SetLocalizedText(atCurrentLabel, "Poe.AtCurrent", serviceProvider);
            atCurrentRow.Children.Add(atCurrentLabel);

            var atCurrentValue = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
            atCurrentValue.Bind(TextBlock.TextProperty, new Binding("PoeAtCurrent"));
            atCurrentRow.Children.Add(atCurrentValue);
            card.Children.Add(atCurrentRow);

            // The native contour of the spread shares the frame with the web chart, which shows
            // only while the desirability plots are drawn by the web view.
            var contour = new ContourControl { Levels = 12 };
            contour.Bind(ContourControl.SurfaceProperty, new Binding("PoeSurface"));
            contour.Bind(ContourControl.XNameProperty, new Binding("CartesianXName"));
            contour.Bind(ContourControl.YNameProperty, new Binding("CartesianYName"));
            contour.Bind(ContourControl.ExtentProperty, new Binding("SurfaceSpan"));
            // RelativeSource climbs to the window and reads its DataContext rather than the card
            // item. Not inverts the flag, so the contour shows only while UsePlotlyDesirability is
            // false.
            contour.Bind(Visual.IsVisibleProperty, new Binding("DataContext.UsePlotlyDesirability") { RelativeSource = WindowAncestor, Converter = BoolConverters.Not });
            var chartBorder = CreatePlotFrame(contour, "PoeSpecJson");
            chartBorder.Classes.Add("gfx");
            // When PoeSpecJson is null the whole frame is hidden, contour included, whatever the
            // desirability setting is.
            chartBorder.Bind(Visual.IsVisibleProperty, new Binding("PoeSpecJson") { Converter = ObjectConverters.IsNotNull });
            card.Children.Add(chartBorder);

            return card;
        }

        /// <summary>
        /// Tlačítko datového souboru: název souboru a pod ním zkrácená složka;
        /// klik spustí příkaz Open s položkou jako parametrem.
        /// </summary>
        private static Control BuildDataFileButtonTemplate(IServiceProvider serviceProvider)
        {
            var button = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
            };
            button.Classes.Add("neutral");
            button.Margin = new Thickness(0, 0, 0, 4);
            button.Bind(ToolTip.TipProperty, new Binding("Path"));
            button.Bind(AutomationProperties.NameProperty, new Binding("Path"));
            // Open is resolved on the item itself, not on the window's view model, so each item
            // supplies its own command.
            button.Bind(Button.CommandProperty, new Binding("Open"));
            // An empty path binds to the DataContext itself, so the clicked item becomes the
            // command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var content = new StackPanel { Spacing = 1 };

            var fileName = new TextBlock();
            fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
            content.Children.Add(fileName);

            // Ellipsis trimming keeps a long folder on one line, while the full Path stays
            // available through the tooltip.
            var directory = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis };
            directory.Bind(TextBlock.TextProperty, new Binding("Directory"));
            // Following the resource as an observable, instead of reading it once, lets the brush
            // update when the resource changes, such as on a theme switch.
            directory.Bind(TextBlock.ForegroundProperty, directory.GetResourceObservable("AppForegroundFaintBrush"));
            content.Children.Add(directory);

            button.Content = content;
            return button;
        }

        private static void SetLocalizedText(TextBlock target, string key, IServiceProvider serviceProvider)
        {
            // ProvideValue may return a binding or a plain value. A binding is attached so the
            // text can change later, a plain value is set once, and a null value leaves the text
            // null.
            var value = new TrExtension(key).ProvideValue(serviceProvider);
            if (value is IBinding binding)
                target.Bind(TextBlock.TextProperty, binding);
            else
                target.Text = value?.ToString();
        }
    }
}
