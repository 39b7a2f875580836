/*
 * An Avalonia window whose constructor only builds its controls from markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
