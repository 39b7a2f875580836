/*
 * Asks the user in a modal window what to do with unsaved changes and returns Save, Discard or
 * Cancel. ShowAsync localizes the texts, binds each button to store its choice and close, then
 * awaits the dialog.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class UnsavedChangesDialog : Window
{
    /// <summary>
    /// Stays Cancel if the window is closed without a button.
    /// </summary>
    private UnsavedChangesChoice _choice = UnsavedChangesChoice.Cancel;

    public UnsavedChangesDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent() { AvaloniaXamlLoader.Load(this); }

    public static async Task<UnsavedChangesChoice> ShowAsync(Window? owner)
    {
        var dialog = new UnsavedChangesDialog { Title = Loc.T("Unsaved.Title") };
        dialog.FindControl<TextBlock>("MessageText")!.Text = Loc.T("Unsaved.Message");

        void Wire(string name, string text, UnsavedChangesChoice choice)
        {
            var button = dialog.FindControl<Button>(name)!;
            button.Content = text;
            // Choice is set before Close, so it is ready when ShowDialog returns.
            button.Click += (_, _) => { dialog._choice = choice; dialog.Close(); };
        }

        Wire("SaveButton", Loc.T("Unsaved.Save"), UnsavedChangesChoice.Save);
        Wire("DiscardButton", Loc.T("Unsaved.Discard"), UnsavedChangesChoice.Discard);
        Wire("CancelButton", Loc.T("Dialog.Cancel"), UnsavedChangesChoice.Cancel);

        await dialog.ShowDialog(owner);
        return dialog._choice;
    }
}
