using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// One row of the confirmation-run list: the factor settings, the response, the
    /// predicted and observed values, the residual, the prediction interval, the t and p
    /// values, the verdict glyph and a button that removes the run.
    /// </summary>
    private static Control BuildConfirmationRunRow()
    {
        // Ten columns, one per cell; the last two are Auto so the verdict and remove button keep
        // their natural width while the star columns share the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2.2*,1.1*,*,*,*,1.8*,0.7*,0.9*,Auto,Auto"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 2),
        };

        grid.Children.Add(ConfirmationRunCell(0, "SettingsText", wrap: true));
        grid.Children.Add(ConfirmationRunCell(1, "Response", wrap: true));
        grid.Children.Add(ConfirmationRunCell(2, "PredictedText", wrap: false));
        grid.Children.Add(ConfirmationRunCell(3, "ObservedText", wrap: false));
        grid.Children.Add(ConfirmationRunCell(4, "ResidualText", wrap: false));
        grid.Children.Add(ConfirmationRunCell(5, "PiText", wrap: false));
        grid.Children.Add(ConfirmationRunCell(6, "TText", wrap: false));
        grid.Children.Add(ConfirmationRunCell(7, "PText", wrap: false));

        var verdict = ConfirmationRunCell(8, "VerdictGlyph", wrap: false);
        verdict.HorizontalAlignment = HorizontalAlignment.Center;
        // Keeps the verdict column from collapsing when the glyph is empty, so rows stay aligned.
        verdict.MinWidth = 24;
        grid.Children.Add(verdict);

        var removeButton = new Button
        {
            Content = "✕",
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(removeButton, 9);
        removeButton.Classes.Add("rowRemove");
        // The row's DataContext is the run, not the window view model, so the command is looked up
        // through the row's window; without it the binding finds no command and the button does
        // nothing.
        removeButton.Bind(
            Button.CommandProperty,
            new Binding("DataContext.RemoveConfirmationRunCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
        // An empty binding passes the row's own DataContext, so the command receives the run this
        // row shows.
        removeButton.Bind(Button.CommandParameterProperty, new Binding());
        grid.Children.Add(removeButton);

        return grid;
    }

    private static TextBlock ConfirmationRunCell(int column, string path, bool wrap)
    {
        var cell = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Only settings and response wrap; numeric cells stay on one line.
        if (wrap)
            cell.TextWrapping = TextWrapping.Wrap;

        Grid.SetColumn(cell, column);
        cell.Bind(TextBlock.TextProperty, new Binding(path));
        return cell;
    }
}
