using System.Globalization;
using Avalonia.Controls;
using Avalonia.Layout;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>Shows the project's audit trail, one line per entry: time, user, action and detail.</summary>
public sealed class AuditTrailDialog : Window
{
    public AuditTrailDialog(DesignBuilderViewModel vm)
    {
        Title = Loc.T("Audit.View.Title");
        Width = 760;
        Height = 480;
        var list = new StackPanel { Spacing = 4, Margin = new Avalonia.Thickness(12) };
        // An empty trail shows a notice instead of a blank list.
        if (vm.Audit.Entries.Count == 0)
            list.Children.Add(new TextBlock { Text = Loc.T("Audit.Verify.NoFile") });
        foreach (var entry in vm.Audit.Entries)
        {
            list.Children.Add(new TextBlock
            {
                Text = string.Format(CultureInfo.CurrentCulture, "{0}  {1}  {2}  {3}", entry.TimestampUtc, entry.User, entry.Action, entry.Detail),
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        var close = new Button { Content = Loc.T("Dialog.Ok"), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Avalonia.Thickness(12) };
        close.Click += (_, _) => Close();
        // Close is added first and docked to the bottom. The scroll viewer, added last, fills the
        // rest.
        var dock = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        dock.Children.Add(close);
        dock.Children.Add(new ScrollViewer { Content = list });
        Content = dock;
    }
}
