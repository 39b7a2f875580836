using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// Zwei-Knopf-Bestätigungsdialog: optionaler Akzeptieren-Knopf plus ein
/// immer vorhandener, als Eskape-Abbruch verfügbarer Knopf. <see cref="ShowAsync"/>
/// liefert die Wahl des Nutzers (true = akzeptiert).
/// </summary>
public partial class ConfirmDialog : Window
{
    /// <summary>
    /// Stays false unless the accept button sets it, so the cancel button (also triggered by Enter
    /// and Escape via IsDefault/IsCancel) or closing the window returns false.
    /// </summary>
    private bool _accepted;

    public ConfirmDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public static async Task<bool> ShowAsync(Window owner, string title, string message,
        string? acceptText, string cancelText)
    {
        var dialog = new ConfirmDialog { Title = title };
        dialog.FindControl<TextBlock>("MessageText")!.Text = message;

        var cancelButton = dialog.FindControl<Button>("CancelButton")!;
        var acceptButton = dialog.FindControl<Button>("AcceptButton")!;
        cancelButton.Content = cancelText;
        cancelButton.Click += (_, _) => dialog.Close();

        // With no accept text the button is hidden and gets no handler, so the dialog can only
        // return false.
        if (acceptText is null)
        {
            acceptButton.IsVisible = false;
        }
        else
        {
            acceptButton.Content = acceptText;
            acceptButton.Click += (_, _) =>
            {
                dialog._accepted = true;
                dialog.Close();
            };
        }

        // Completes only once the window has closed; the flag is read after that.
        await dialog.ShowDialog(owner);
        return dialog._accepted;
    }
}
