using Avalonia;
using Avalonia.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.Controls;

/// <summary>
/// Attached flag that gives a plot the context menu to copy it as an image or save it as a PNG
/// (through <see cref="PlotImageExport"/>).
/// </summary>
public static class PlotExport
{
    public static readonly AttachedProperty<bool> EnabledProperty =
        AvaloniaProperty.RegisterAttached<Control, bool>("Enabled", typeof(PlotExport));

    static PlotExport()
    {
        EnabledProperty.Changed.AddClassHandler<Control>((plot, e) =>
            plot.ContextMenu = e.NewValue is true ? BuildMenu(plot) : null);
    }

    public static bool GetEnabled(Control plot) => plot.GetValue(EnabledProperty);

    public static void SetEnabled(Control plot, bool value) => plot.SetValue(EnabledProperty, value);

    private static ContextMenu BuildMenu(Control plot)
    {
        var copy = new MenuItem { Header = Loc.T("Block.Menu.CopyPlot") };
        copy.Click += async (_, _) => await PlotImageExport.CopyAsync(TopLevel.GetTopLevel(plot), plot);
        var save = new MenuItem { Header = Loc.T("Block.Menu.SavePlotAs") };
        save.Click += async (_, _) => await PlotImageExport.SaveAsync(TopLevel.GetTopLevel(plot), plot, plot.Name ?? "plot");
        return new ContextMenu { ItemsSource = new[] { copy, save } };
    }
}
