/*
 * Builds the two list-item templates for the main window as code-built controls: a labelled slider
 * for a factor, and a three-line text summary for a model. Each method returns a fresh vertical
 * StackPanel whose children bind by property name to the inherited DataContext, so a host can set
 * any object with those property names as the item's data. Neither method keeps state between
 * calls.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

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
    slider.Bind(RangeBase.MinimumProperty, new Binding("Minimum"));
    slider.Bind(RangeBase.MaximumProperty, new Binding("Maximum"));
    // Slider Value binds two-way by default, so dragging writes the new value back to the item's
    // Value.
    slider.Bind(RangeBase.ValueProperty, new Binding("Value"));
    slider.Bind(Slider.TickFrequencyProperty, new Binding("TickFrequency"));
    // When IsDiscrete is true the thumb snaps to multiples of TickFrequency.
    slider.Bind(Slider.IsSnapToTickEnabledProperty, new Binding("IsDiscrete"));
    // Gives screen readers the factor's name for the slider.
    slider.Bind(AutomationProperties.NameProperty, new Binding("Name"));
    panel.Children.Add(slider);

    var currentText = new TextBlock
    {
      FontSize = 10,
      Opacity = 0.7,
      HorizontalAlignment = HorizontalAlignment.Right
    };
    currentText.Bind(TextBlock.TextProperty, new Binding("CurrentLabel"));
    panel.Children.Add(currentText);

    return panel;
  }

  private static Control BuildModelSummaryItem()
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
    // The tooltip shows the full settings text that the ellipsis trimming may hide.
    settingsText.Bind(ToolTip.TipProperty, new Binding("Settings"));
    panel.Children.Add(settingsText);

    var fitLineText = new TextBlock
    {
      FontSize = 10,
      Opacity = 0.7
    };
    fitLineText.Bind(TextBlock.TextProperty, new Binding("FitLine"));
    panel.Children.Add(fitLineText);

    return panel;
  }
}
