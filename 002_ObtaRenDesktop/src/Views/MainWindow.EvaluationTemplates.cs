/*
 * Builds the list item templates for the main window as control trees made in code. Each tree is
 * wired to its item by string-path bindings. These bindings resolve against the item's DataContext
 * at run time, so a renamed or missing property gives no compile error, only a control that stays
 * empty. The methods share no state, and each call returns a new tree that can have only one
 * parent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ObtaRen.Desktop.Controls;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private static Control BuildSelectableItemTemplate()
    {
        // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to the
        // item's IsSelected.
        var checkBox = new CheckBox();
        checkBox.Bind(ContentControl.ContentProperty, new Binding("Name"));
        checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
        return checkBox;
    }

    private static Control BuildNameTemplate()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }

    private static Control BuildEvaluationTemplate()
    {
        var panel = new StackPanel
        {
            Spacing = 6,
            Margin = new Thickness(0, 0, 0, 16)
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 14
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        // Whatever EvalDocument holds is handed to DocumentView to render between the title and
        // the robustness text.
        var documentView = new DocumentView();
        documentView.Bind(DocumentView.DocumentProperty, new Binding("EvalDocument"));
        panel.Children.Add(documentView);

        var robustness = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Opacity = 0.85
        };
        robustness.Bind(TextBlock.TextProperty, new Binding("EvalRobustnessText"));
        panel.Children.Add(robustness);

        var boxCoxHint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        boxCoxHint.Classes.Add("hint");
        boxCoxHint.Bind(TextBlock.TextProperty, new Binding("BoxCoxUnavailable"));
        // The text and the visibility come from the same property: with a null or empty
        // BoxCoxUnavailable the hint is hidden, so it takes no space and adds no extra StackPanel
        // spacing.
        boxCoxHint.Bind(Visual.IsVisibleProperty, new Binding("BoxCoxUnavailable")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });
        panel.Children.Add(boxCoxHint);

        return panel;
    }

    private static Control BuildResidualPlotTemplate()
    {
        var panel = new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(4)
        };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12,
            Opacity = 0.85
        };
        title.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(title);

        var border = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x22000000u),
            BorderThickness = new Thickness(1)
        };
        // The "gfx" class gives styles a hook to target this frame.
        border.Classes.Add("gfx");

        var plotView = new ClickablePlotView();
        // The plot is described by the item's ResidVsFitSpecJson string, and its point-click
        // command binds to ToggleResidualPointCommand on the same item.
        plotView.Bind(ClickablePlotView.SpecJsonProperty, new Binding("ResidVsFitSpecJson"));
        plotView.Bind(ClickablePlotView.PointClickedCommandProperty, new Binding("ToggleResidualPointCommand"));
        border.Child = plotView;

        panel.Children.Add(border);

        return panel;
    }
}
