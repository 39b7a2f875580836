/*
 * Builds the visuals for items in two lists, in code rather than markup: a labelled slider for an
 * adjustable factor and a three-line summary of a run. Each call creates new controls and binds
 * them by property name to the item's data context, so values come from those properties and
 * change as they change.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Licensing;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private static Control BuildFactorSliderItem()
    {
        var panel = new StackPanel
        {
            Spacing = 1,
            Margin = new Thickness(0, 4, 0, 4)
        };

        var nameText = new TextBlock { FontSize = 11 };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(nameText);

        var slider = new Slider();
        // Minimum and Maximum are bound before Value so that the value is coerced into the item's
        // own range rather than the slider's default range.
        slider.Bind(RangeBase.MinimumProperty, new Binding("Minimum"));
        slider.Bind(RangeBase.MaximumProperty, new Binding("Maximum"));
        slider.Bind(RangeBase.ValueProperty, new Binding("Value"));
        slider.Bind(Slider.TickFrequencyProperty, new Binding("TickFrequency"));
        // When IsDiscrete is true, dragging snaps to multiples of TickFrequency, for example 0,
        // 0.5, 1 with a frequency of 0.5.
        slider.Bind(Slider.IsSnapToTickEnabledProperty, new Binding("IsDiscrete"));
        // Screen readers announce the slider with the same Name shown in the text above it.
        slider.Bind(AutomationProperties.NameProperty, new Binding("Name"));
        panel.Children.Add(slider);

        var labelText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        labelText.Bind(TextBlock.TextProperty, new Binding("CurrentLabel"));
        panel.Children.Add(labelText);

        return panel;
    }

    private static Control BuildRunSummaryItem()
    {
        var panel = new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(0, 1, 0, 1)
        };

        var headlineText = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold
        };
        headlineText.Bind(TextBlock.TextProperty, new Binding("Headline"));
        panel.Children.Add(headlineText);

        var settingsText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.7,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        settingsText.Bind(TextBlock.TextProperty, new Binding("Settings"));
        // Long settings are cut with an ellipsis, so the tooltip shows the full text.
        settingsText.Bind(ToolTip.TipProperty, new Binding("Settings"));
        panel.Children.Add(settingsText);

        var fitText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.7
        };
        fitText.Bind(TextBlock.TextProperty, new Binding("FitLine"));
        panel.Children.Add(fitText);

        return panel;
    }
}
