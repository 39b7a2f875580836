/*
 * Shows a modal summary of a DesignExpert import and reports whether the user confirmed it.
 * ShowAsync creates the window, fills it through SetPreview, awaits the modal dialog, then reads
 * the _accepted flag. Only the accept button's handler sets that flag, so closing by cancel or by
 * the window frame reports false.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ObtaRen.Desktop.Import;
using ObtaRen.Desktop.Localization;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class ImportPreviewDialog : Window
{
    /// <summary>
    /// Stays false unless the accept handler runs; ShowAsync reads it only after the window has
    /// closed.
    /// </summary>
    private bool _accepted;

    public ImportPreviewDialog()
    {
        InitializeComponent();
    }

    // Here the researcher confirms what is about to be loaded.
    internal void SetPreview(DesignExpertImportPreview preview)
    {
        Title = Loc.T("Import.DialogTitle");
        this.FindControl<TextBlock>("IntroText")!.Text = Loc.T("Import.Preview.Intro");
        this.FindControl<TextBlock>("NameLabel")!.Text = Loc.T("Import.Name");
        this.FindControl<TextBlock>("NameText")!.Text = preview.Name;
        this.FindControl<TextBlock>("DesignLabel")!.Text = Loc.T("Import.Design");
        this.FindControl<TextBlock>("DesignText")!.Text = preview.DesignText;
        this.FindControl<TextBlock>("FactorsLabel")!.Text = Loc.T("Import.Factors");
        this.FindControl<TextBlock>("FactorsText")!.Text = preview.FactorsText;
        this.FindControl<TextBlock>("ResponsesLabel")!.Text = Loc.T("Import.Responses");
        this.FindControl<TextBlock>("ResponsesText")!.Text = preview.ResponsesText;
        this.FindControl<TextBlock>("RunsLabel")!.Text = Loc.T("Import.Runs");
        this.FindControl<TextBlock>("RunsText")!.Text =
            preview.RunCount.ToString(CultureInfo.InvariantCulture);
        this.FindControl<TextBlock>("DataLabel")!.Text = Loc.T("Import.Data");
        this.FindControl<TextBlock>("DataText")!.Text =
            Loc.T(preview.HasResponseData ? "Import.DataYes" : "Import.DataNo");

        this.FindControl<TextBlock>("WarningsHeader")!.Text = Loc.T("Import.Warnings");
        // Each warning becomes a bulleted string, and ToList builds the list once for the control
        // to display.
        this.FindControl<ItemsControl>("WarningsList")!.ItemsSource =
            preview.Warnings.Select(w => $"• {w}").ToList();
        // With zero warnings the whole bordered panel is hidden rather than shown empty.
        this.FindControl<Border>("WarningsPanel")!.IsVisible = preview.Warnings.Count > 0;

        var accept = this.FindControl<Button>("AcceptButton")!;
        var cancel = this.FindControl<Button>("CancelButton")!;
        accept.Content = Loc.T("Import.Confirm");
        cancel.Content = Loc.T("Dialog.Cancel");
        // Each call attaches another pair of handlers, so SetPreview is called once per dialog
        // instance.
        cancel.Click += (_, _) => Close();
        accept.Click += (_, _) =>
        {
            // The flag is set before Close so it is already true when ShowDialog's task completes.
            _accepted = true;
            Close();
        };
    }

    // Shows the preview and resolves true only when the researcher confirms the load.
    public static async Task<bool> ShowAsync(Window owner, DesignExpertImportPreview preview)
    {
        var dialog = new ImportPreviewDialog();
        dialog.SetPreview(preview);
        // Completes only when the window closes, while the owner stays blocked as the modal
        // parent.
        await dialog.ShowDialog(owner);
        return dialog._accepted;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
