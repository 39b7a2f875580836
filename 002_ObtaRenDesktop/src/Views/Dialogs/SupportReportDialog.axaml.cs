/*
 * Builds a support package in a window, optionally including the current project file, then helps
 * the user mail it or open its folder. Create fills every label with localized text, shows the
 * project checkbox only for an existing file, and wires the buttons. CreatePackage keeps the
 * resulting path in _packagePath, which the mail and open-folder handlers read later. The mail and
 * folder buttons are made visible only after a package path comes back.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class SupportReportDialog : Window
{
    /// <summary>
    /// Set only by Create; it reaches the report only when the include checkbox is checked.
    /// </summary>
    string _projectFile;
    /// <summary>
    /// Stays null until CreatePackage gets a path back, and is set to null again when creation
    /// fails.
    /// </summary>
    string _packagePath;

    public SupportReportDialog()
    {
        InitializeComponent();
    }

    void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    internal string PackagePath => _packagePath;

    public static Task ShowAsync(Window owner, string projectFile)
    {
        return Create(projectFile).ShowDialog(owner);
    }

    internal static SupportReportDialog Create(string projectFile)
    {
        var dialog = new SupportReportDialog
        {
            Title = Loc.T("Support.Dialog.Title")
        };
        dialog._projectFile = projectFile;
        dialog.FindControl<TextBlock>("IntroText")!.Text = Loc.T("Support.Dialog.Intro");
        dialog.FindControl<TextBlock>("PrivacyText")!.Text = Loc.T("Support.Dialog.Privacy");

        var includeProject = dialog.FindControl<CheckBox>("IncludeProjectCheck")!;
        // The checkbox is shown only for a non-empty path to an existing file; for a file at
        // C:\p\a.proj the label is formatted with a.proj.
        if (!String.IsNullOrEmpty(projectFile) && System.IO.File.Exists(projectFile))
        {
            includeProject.Content = String.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Support.Dialog.IncludeProject"),
                System.IO.Path.GetFileName(projectFile));
            includeProject.IsVisible = true;
        }

        var create = dialog.FindControl<Button>("CreateButton")!;
        create.Content = Loc.T("Support.Dialog.Create");
        create.Click += (_, _) => dialog.CreatePackage();

        var mail = dialog.FindControl<Button>("MailButton")!;
        mail.Content = Loc.T("Support.Dialog.Mail");
        mail.Click += (_, _) => dialog.OpenMail();

        var open = dialog.FindControl<Button>("OpenFolderButton")!;
        open.Content = Loc.T("Support.Dialog.OpenFolder");
        open.Click += (_, _) => SupportReport.OpenFolder(dialog._packagePath);

        var close = dialog.FindControl<Button>("CloseButton")!;
        close.Content = Loc.T("Support.Dialog.Close");
        close.IsCancel = true;
        close.Click += (_, _) => dialog.Close();

        return dialog;
    }

    internal void CreatePackage()
    {
        // IsChecked is a nullable bool, so comparing with true treats an unset state as unchecked.
        var includeProject = this.FindControl<CheckBox>("IncludeProjectCheck")!.IsChecked == true;
        _packagePath = SupportReport.Create(new SupportReportRequest(null, includeProject ? _projectFile : null));
        var status = this.FindControl<SelectableTextBlock>("StatusText")!;
        status.IsVisible = true;
        // A null path means creation failed: the status line shows the failure text and the other
        // buttons stay as they were.
        if (_packagePath == null)
        {
            status.Text = Loc.T("Support.Failed");
            return;
        }

        status.Text = String.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Support.Package"), _packagePath);
        var hint = this.FindControl<TextBlock>("AttachHintText")!;
        hint.Text = String.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Support.AttachHint"), "sales@vendor.example");
        hint.IsVisible = true;
        // Hiding the create button keeps one package per dialog, so mail and folder always act on
        // this path.
        this.FindControl<Button>("CreateButton")!.IsVisible = false;
        this.FindControl<Button>("MailButton")!.IsVisible = true;
        this.FindControl<Button>("OpenFolderButton")!.IsVisible = true;
    }

    internal void OpenMail()
    {
        // When the mail handoff fails, the folder is opened instead and the hint text is replaced
        // with the failure message.
        if (SupportReport.OpenMail(_packagePath))
            return;

        SupportReport.OpenFolder(_packagePath);
        this.FindControl<TextBlock>("AttachHintText")!.Text = Loc.T("Support.MailFailed");
    }
}
