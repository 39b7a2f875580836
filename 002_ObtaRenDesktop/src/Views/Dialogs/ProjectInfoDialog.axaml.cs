using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>Small two-column label/value dialog. All the text is passed in by the host
/// (already localized); the dialog is modal. The rows are added programmatically.</summary>
public partial class ProjectInfoDialog : Window
{
    public ProjectInfoDialog() { InitializeComponent(); }

    private void InitializeComponent() { AvaloniaXamlLoader.Load(this); }

    /// <summary>Shows a title line plus label/value rows in a small window (awaits close).</summary>
    public static async Task ShowAsync(Window owner, string title, string closeText,
        IReadOnlyList<(string Label, string Value)> rows)
    {
        // Create is kept separate so the window can be built without being shown.
        await Create(title, closeText, rows).ShowDialog(owner);
    }

    /// <summary>Builds the info window without showing it.</summary>
    public static ProjectInfoDialog Create(string title, string closeText,
        IReadOnlyList<(string Label, string Value)> rows)
    {
        var dlg = new ProjectInfoDialog();
        dlg.Title = title;
        dlg.FindControl<TextBlock>("HeaderText")!.Text = title;
        var grid = dlg.FindControl<Grid>("RowsGrid")!;
        // Each entry gets one Auto-height row, and index i places its label and value on the same
        // row. With an empty list, only the header and button are shown.
        for (var i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var label = new TextBlock { Text = rows[i].Label, FontSize = 13, Opacity = 0.7, Margin = new Avalonia.Thickness(0, 0, 12, 6), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top };
            // Values are selectable so they can be copied. They wrap inside the star column beside
            // the fixed 190-wide label column.
            var value = new SelectableTextBlock { Text = rows[i].Value, FontSize = 13, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(0, 0, 0, 6) };
            Grid.SetRow(label, i); Grid.SetColumn(label, 0);
            Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(label);
            grid.Children.Add(value);
        }
        var close = dlg.FindControl<Button>("CloseButton")!;
        close.Content = closeText;
        close.Click += (_, _) => dlg.Close();
        return dlg;
    }
}
