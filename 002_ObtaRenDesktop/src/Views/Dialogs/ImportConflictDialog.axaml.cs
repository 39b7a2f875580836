/*
 * Asks the user how an import should handle conflicting values, showing the conflict count and
 * returning Overwrite, FillEmptyOnly or null. ShowAsync builds the window, lets SetConflicts fill
 * the texts and wire the buttons, awaits the modal dialog, then reads the choice that Choose
 * stored.
 */
using Avalonia.Controls;
using ObtaRen.Core.Import;
using ObtaRen.Desktop.Localization;
using System.Threading.Tasks;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class ImportConflictDialog : Window
{
    /// <summary>
    /// Stays null unless Choose runs, so both Cancel and closing the window return null.
    /// </summary>
    private ImportConflictPolicy? _choice;

    public ImportConflictDialog()
    {
        InitializeComponent();
    }

    internal void SetConflicts(int conflictCount)
    {
        Title = Loc.T("DataImport.Conflict.Title");
        // The count is formatted with the user's current culture.
        this.FindControl<TextBlock>("MessageText")!.Text = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            Loc.T("DataImport.Conflict.Message"),
            conflictCount);

        var overwrite = this.FindControl<Button>("OverwriteButton")!;
        var fillEmpty = this.FindControl<Button>("FillEmptyButton")!;
        var cancel = this.FindControl<Button>("CancelButton")!;

        overwrite.Content = Loc.T("DataImport.Conflict.Overwrite");
        fillEmpty.Content = Loc.T("DataImport.Conflict.FillEmpty");
        cancel.Content = Loc.T("Dialog.Cancel");

        overwrite.Click += (_, _) => Choose(ImportConflictPolicy.Overwrite);
        fillEmpty.Click += (_, _) => Choose(ImportConflictPolicy.FillEmptyOnly);
        cancel.Click += (_, _) => Close();
    }

    private void Choose(ImportConflictPolicy policy)
    {
        _choice = policy;
        Close();
    }

    public static async Task<ImportConflictPolicy?> ShowAsync(Window owner, int conflictCount)
    {
        var dialog = new ImportConflictDialog();
        dialog.SetConflicts(conflictCount);
        // Completes only after the window closes, so _choice is final when it is read.
        await dialog.ShowDialog(owner);
        return dialog._choice;
    }
}
