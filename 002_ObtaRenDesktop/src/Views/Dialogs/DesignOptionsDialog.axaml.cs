/*
 * Loads the dialog's XAML layout, then makes its CloseButton close the window when clicked.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class DesignOptionsDialog : Window
{
    public DesignOptionsDialog()
    {
        InitializeComponent();
        // Must follow InitializeComponent, because the named button exists only after the XAML
        // loads.
        this.FindControl<Avalonia.Controls.Button>("CloseButton").Click += (_, _) => Close();
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);
}
