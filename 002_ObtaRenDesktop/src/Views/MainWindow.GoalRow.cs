/*
 * Builds one editable response row in code, with each cell bound by name to properties of the
 * row's data context. CreateResponseRow puts the cells into an eight-column grid, and small
 * helpers create the text and number boxes and assign each to its column. Columns run in order:
 * name, goal, lower, upper, target, WeightS, WeightT, importance. Target and WeightT can only be
 * edited while IsTarget is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private static Control CreateResponseRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.4*,1.2*,*,*,*,0.8*,0.8*,0.9*"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        // No column is set here, so the name label falls into column 0 by default.
        row.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Name"),
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
        });

        // The choices come from Goals and the choice is written back through Goal, and
        // CreateGoalItem draws each entry.
        var goalBox = new ComboBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("Goals"),
            [!ComboBox.SelectedItemProperty] = new Binding("Goal"),
            Margin = new Thickness(2, 0, 2, 0),
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateGoalItem()),
        };
        Grid.SetColumn(goalBox, 1);
        row.Children.Add(goalBox);

        row.Children.Add(CreateResponseTextBox(2, "LowerText"));
        row.Children.Add(CreateResponseTextBox(3, "UpperText"));

        var targetBox = CreateResponseTextBox(4, "TargetText");
        // Target is editable only while IsTarget is true; the bound value is kept when the box
        // is disabled.
        targetBox[!InputElement.IsEnabledProperty] = new Binding("IsTarget");
        row.Children.Add(targetBox);

        row.Children.Add(CreateResponseNumberBox(5, "WeightS", 0.1m));

        var weightTBox = CreateResponseNumberBox(6, "WeightT", 0.1m);
        // WeightT follows the same IsTarget rule as Target, so both enable and disable
        // together.
        weightTBox[!InputElement.IsEnabledProperty] = new Binding("IsTarget");
        row.Children.Add(weightTBox);

        row.Children.Add(CreateResponseNumberBox(7, "Importance", 0.5m));

        return row;
    }

    private static Control CreateGoalItem()
    {
        return new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = EnumTrConverter.Instance },
        };
    }

    private static TextBox CreateResponseTextBox(int column, string path)
    {
        var textBox = new TextBox
        {
            [!TextBox.TextProperty] = new Binding(path),
            Margin = new Thickness(2, 0, 2, 0),
            FontSize = 12,
        };
        Grid.SetColumn(textBox, column);

        return textBox;
    }

    private static NumericUpDown CreateResponseNumberBox(int column, string path, decimal increment)
    {
        // Weights and importance share the 0.1 to 10 range; callers pass a step of 0.1 for weights
        // and 0.5 for importance.
        var numberBox = new NumericUpDown
        {
            [!NumericUpDown.ValueProperty] = new Binding(path),
            Minimum = 0.1m,
            Maximum = 10m,
            Increment = increment,
            Margin = new Thickness(2, 0, 2, 0),
            FontSize = 12,
            ShowButtonSpinner = false,
        };
        Grid.SetColumn(numberBox, column);

        return numberBox;
    }
}
