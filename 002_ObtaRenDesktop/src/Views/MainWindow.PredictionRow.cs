/*
 * Builds one row control that shows five bound text values side by side in a grid. Each cell binds
 * by property-name path, so the values come from whatever object ends up as the row's data
 * context. The method is static and keeps no state, so each call returns a fresh, independent row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private static Control BuildPredictionRow()
    {
        // The four star columns split the width left after the Auto column in the ratio
        // 1.4:1:1.6:1.6. For example, 560 px remaining gives 140, 100, 160 and 160 px.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.6, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1.6, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto)
            },
            Margin = new Thickness(0, 1, 0, 1)
        };

        // No column is set here, so this cell stays in the default column 0.
        var name = new TextBlock { FontSize = 12 };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var predicted = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(predicted, 1);
        predicted.Bind(TextBlock.TextProperty, new Binding("Predicted"));
        grid.Children.Add(predicted);

        var confidence = new TextBlock { FontSize = 12, Opacity = 0.8 };
        Grid.SetColumn(confidence, 2);
        confidence.Bind(TextBlock.TextProperty, new Binding("Confidence"));
        grid.Children.Add(confidence);

        var prediction = new TextBlock { FontSize = 12, Opacity = 0.8 };
        Grid.SetColumn(prediction, 3);
        prediction.Bind(TextBlock.TextProperty, new Binding("Prediction"));
        grid.Children.Add(prediction);

        // MinWidth stops the Auto-sized last column from collapsing when the value is short or
        // empty.
        var desirability = new TextBlock { FontSize = 12, MinWidth = 42 };
        Grid.SetColumn(desirability, 4);
        desirability.Bind(TextBlock.TextProperty, new Binding("Desirability"));
        grid.Children.Add(desirability);

        return grid;
    }
}
