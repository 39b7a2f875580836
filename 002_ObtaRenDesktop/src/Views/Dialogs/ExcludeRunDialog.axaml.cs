using Avalonia.Controls;
using Avalonia.Interactivity;
using ObtaRen.Desktop.Localization;
using System.Threading.Tasks;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// Dialog for excluding a run from analysis. Collects the mandatory reason.
/// Returns null when the user cancels.
/// </summary>
public partial class ExcludeRunDialog : Window
{
    /// <summary>
    /// Stays null unless Accept succeeds, so Cancel and closing the window both return null.
    /// </summary>
    private string? _reason;

    public ExcludeRunDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Show the dialog for <paramref name="runNumber"/>, prefilled with the
    /// current reason when one exists. Returns the new reason, or null when
    /// cancelled. The reason is required — the dialog keeps itself open while
    /// the box is empty.
    /// </summary>
    /// <param name="responseName">When set, wording targets one response cell.</param>
    public static async Task<string?> ShowAsync(Window owner, int runNumber, string? currentReason = null, string? responseName = null)
    {
        var dialog = new ExcludeRunDialog();
        // A blank or whitespace-only response name falls back to the whole-run wording.
        var cellScope = !string.IsNullOrWhiteSpace(responseName);
        dialog.Title = Loc.T(cellScope ? "Exclude.Cell.Title" : "Exclude.Title");

        var intro = dialog.FindControl<TextBlock>("IntroText")!;
        intro.Text = cellScope
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture, Loc.T("Exclude.Cell.Intro"), runNumber, responseName)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture, Loc.T("Exclude.Intro"), runNumber);

        var box = dialog.FindControl<TextBox>("ReasonBox")!;
        box.Text = currentReason ?? string.Empty;

        var error = dialog.FindControl<TextBlock>("ErrorText")!;
        var cancel = dialog.FindControl<Button>("CancelButton")!;
        var accept = dialog.FindControl<Button>("AcceptButton")!;

        cancel.Click += (_, _) => dialog.Close();
        accept.Click += (_, _) =>
        {
            // Trimming makes whitespace-only input count as empty; the stored reason is the
            // trimmed text.
            var value = (box.Text ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                error.IsVisible = true;
                box.Focus();
                return;
            }
            dialog._reason = value;
            dialog.Close();
        };

        // Focus the text box once the dialog is on screen.
        dialog.Opened += (_, _) => box.Focus();

        await dialog.ShowDialog(owner);
        // Runs after the window has closed; null means no reason was accepted.
        return dialog._reason;
    }
}
