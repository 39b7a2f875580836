/*
 * Builds the main window from its markup and connects its menus, shortcuts, theme and content
 * viewer to a MainWindowViewModel. The constructor looks up each menu item by name, attaches
 * localized text, and routes each item's invocation to a view-model command or a help page. Each
 * change to the matrix's treatments, factors or runs rebuilds the matrix table's localized headers
 * and tooltips through SetupMatrixLocalization, which reads the current Mode from the DataContext.
 * Holding Left Alt reveals the menu bar, and Control shortcuts run common commands.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using ObtaRen.Core.Models;
using ObtaRen.Core.Services;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
#pragma warning disable CS8618
    /// <summary>
    /// The view model is used directly by the handlers below and also becomes the DataContext,
    /// which SetupMatrixLocalization and Window_KeyDown cast back to MainWindowViewModel.
    /// </summary>
    public MainWindow(MainWindowViewModel viewModel)
        : base()
    {
        // Must run first, because every this.Get lookup below needs the controls that the markup
        // creates.
        InitializeComponent();

        // menu

        var settings = App.Get<ISettingsService>()!;

        // Each lookup uses nameof on the local variable, so the variable name must match the
        // x:Name given in the markup.
        var naFile = this.Get<MenuItem>(nameof(naFile));
        var naEdit = this.Get<MenuItem>(nameof(naEdit));
        var naHelp = this.Get<MenuItem>(nameof(naHelp));

        var naFileNew = this.Get<MenuItem>(nameof(naFileNew));
        var naFileOpen = this.Get<MenuItem>(nameof(naFileOpen));
        var naFileOpenSample = this.Get<MenuItem>(nameof(naFileOpenSample));
        var naFileOpenRecent = this.Get<MenuItem>(nameof(naFileOpenRecent));
        var naFileSave = this.Get<MenuItem>(nameof(naFileSave));
        var naFileSaveAs = this.Get<MenuItem>(nameof(naFileSaveAs));
        var naFileExport = this.Get<MenuItem>(nameof(naFileExport));
        var naFileClearRecent = this.Get<MenuItem>(nameof(naFileClearRecent));
        var naFileExit = this.Get<MenuItem>(nameof(naFileExit));

        var naEditUndo = this.Get<MenuItem>(nameof(naEditUndo));
        var naEditRedo = this.Get<MenuItem>(nameof(naEditRedo));
        var naEditMode = this.Get<MenuItem>(nameof(naEditMode));
        var naEditModifyArrangement = this.Get<MenuItem>(nameof(naEditModifyArrangement));
        var naEditOptions = this.Get<MenuItem>(nameof(naEditOptions));
        var naEditNumberUnits = this.Get<MenuItem>(nameof(naEditNumberUnits));

        var naHelpHelp = this.Get<MenuItem>(nameof(naHelpHelp));
        var naHelpExamples = this.Get<MenuItem>(nameof(naHelpExamples));
        var naHelpVideo = this.Get<MenuItem>(nameof(naHelpVideo));
        var naHelpResources = this.Get<MenuItem>(nameof(naHelpResources));
        var naHelpResourcesSource = this.Get<MenuItem>(nameof(naHelpResourcesSource));
        var naHelpResourcesWeb = this.Get<MenuItem>(nameof(naHelpResourcesWeb));

        var naHelpCheckForUpdates = this.Get<MenuItem>(nameof(naHelpCheckForUpdates));
        var naHelpSendSupportEmail = this.Get<MenuItem>(nameof(naHelpSendSupportEmail));

        var loc = App.Get<ILocalizationService>();
        // The top-level menus take extra symbol arguments, which the item-level overload below
        // does not take.
        AttachMenuLocalization(naFile, loc, "Menu.File", "📂");
        AttachMenuLocalization(naEdit, loc, "Menu.Edit", "✏️", "📝");
        AttachMenuLocalization(naHelp, loc, "Menu.Help", "❓", "🆘");

        AttachMenuItemLocalization(naFileNew, loc, "Menu.File.New");
        AttachMenuItemLocalization(naFileOpen, loc, "Menu.File.Open");
        AttachMenuItemLocalization(naFileOpenSample, loc, "Menu.File.OpenSample");
        AttachMenuItemLocalization(naFileOpenRecent, loc, "Menu.File.OpenRecent");
        AttachMenuItemLocalization(naFileSave, loc, "Menu.File.Save");
        AttachMenuItemLocalization(naFileSaveAs, loc, "Menu.File.SaveAs");
        AttachMenuItemLocalization(naFileExport, loc, "Menu.File.ExportResults");
        AttachMenuItemLocalization(naFileClearRecent, loc, "Menu.File.ClearRecent");
        AttachMenuItemLocalization(naFileExit, loc, "Menu.File.Exit");

        AttachMenuItemLocalization(naEditUndo, loc, "Menu.Edit.Undo");
        AttachMenuItemLocalization(naEditRedo, loc, "Menu.Edit.Redo");
        AttachMenuItemLocalization(naEditMode, loc, "Menu.Edit.Mode");
        AttachMenuItemLocalization(naEditModifyArrangement, loc, "Menu.Edit.ModifyArrangement");
        AttachMenuItemLocalization(naEditOptions, loc, "Menu.Edit.Options");
        AttachMenuItemLocalization(naEditNumberUnits, loc, "Menu.Edit.NumberUnits");

        AttachMenuItemLocalization(naHelpHelp, loc, "Menu.Help.StatorHelp");
        AttachMenuItemLocalization(naHelpExamples, loc, "Menu.Help.OpenExamples");
        AttachMenuItemLocalization(naHelpVideo, loc, "Menu.Help.Video");
        AttachMenuItemLocalization(naHelpResources, loc, "Menu.Help.Resources");
        AttachMenuItemLocalization(naHelpResourcesSource, loc, "Menu.Help.ResourcesSource");
        AttachMenuItemLocalization(naHelpResourcesWeb, loc, "Menu.Help.ResourcesWeb");

        AttachMenuItemLocalization(naHelpCheckForUpdates, loc, "Menu.Help.CheckForUpdates");
        AttachMenuItemLocalization(naHelpSendSupportEmail, loc, "Menu.Help.SendSupport");

        // events

        naFileNew.AddInvokedHandler((_, _) => viewModel.FileNewAsync());
        naFileOpen.AddInvokedHandler((_, _) => viewModel.FileOpenAsync());
        naFileSave.AddInvokedHandler((_, _) => viewModel.FileSaveAsync());
        naFileSaveAs.AddInvokedHandler((_, _) => viewModel.FileSaveAsAsync());
        naFileExport.AddInvokedHandler((_, _) => viewModel.FileSaveResultsAsync());
        naFileClearRecent.AddInvokedHandler((_, _) => viewModel.FileClearRecentAsync());
        naFileExit.AddInvokedHandler((_, _) => viewModel.RequestClose());

        naEditUndo.AddInvokedHandler((_, _) => viewModel.Undo());
        naEditRedo.AddInvokedHandler((_, _) => viewModel.Redo());
        // The two mode entries are children of the Mode item and are found by their names "Window"
        // and "Anova" rather than held in their own variables.
        var naEditModeWindow = naEditMode.Get<MenuItem>("Window");
        var naEditModeAnova = naEditMode.Get<MenuItem>("Anova");
        naEditModeWindow.AddInvokedHandler((_, _) => { viewModel.Mode = MainWindowMode.Window; });
        naEditModeAnova.AddInvokedHandler((_, _) => { viewModel.Mode = MainWindowMode.Anova; });
        naEditModifyArrangement.AddInvokedHandler((_, _) => viewModel.MutateAsync());
        naEditOptions.AddInvokedHandler((_, _) => viewModel.PreferencesAsync());
        naEditNumberUnits.AddInvokedHandler((_, _) => viewModel.NumberUnitsAsync());

        // Help entries are shown by this window's ShowContent rather than by the view model.
        naHelpHelp.AddInvokedHandler((_, _) => ShowContent(ObtaRenWindow.Help));
        naHelpExamples.AddInvokedHandler((_, _) => ShowContent(ObtaRenWindow.Examples));
        naHelpVideo.AddInvokedHandler((_, _) => ShowContent(ObtaRenWindow.Video));
        naHelpResourcesSource.AddInvokedHandler((_, _) => ShowContent(ObtaRenWindow.ResourcesSource));
        naHelpResourcesWeb.AddInvokedHandler((_, _) => ShowContent(ObtaRenWindow.ResourcesWeb));

        naHelpCheckForUpdates.AddInvokedHandler((_, _) => viewModel.CheckForUpdatesAsync());
        naHelpSendSupportEmail.AddInvokedHandler((_, _) => viewModel.HelpSupportAsync());

        // The localization object is taken once here, so every later rebuild reuses this same
        // instance.
        var mtt = viewModel.Matrix.Localization;

        // Any add, remove or reset in these three collections rebuilds the headers.
        // SetupMatrixLocalization casts DataContext, so it needs the view model to already be
        // assigned, which happens further down this constructor.
        viewModel.Matrix.Treatments.CollectionChanged += (_, _) => SetupMatrixLocalization(mtt);
        viewModel.Matrix.Factors.CollectionChanged += (_, _) => SetupMatrixLocalization(mtt);
        viewModel.Matrix.Runs.CollectionChanged += (_, _) => SetupMatrixLocalization(mtt);

        var wv = App.Get<IWebViewService>()!;
        // The content renderer is set up only when the browser component is already on disk.
        // Otherwise no renderer is attached and ContentBrowser is never made visible by this code.
        if (wv.IsBrowserDownloaded)
        {
            var renderer = App.Get<IContentRenderer>();
            renderer.InitializeWebView(this);
            // The browser stays hidden until the renderer reports that content has loaded.
            renderer.OnContentLoaded += (_, _) => ContentBrowser.IsVisible = true;
        }

        // The theme is applied once now and again after every settings change, so a theme edit
        // takes effect without a restart.
        RequestedThemeVariant = UI.AppThemeExtensions.ToThemeVariant(settings.Settings.UI.Theme);
        settings.SettingsChanged += (_, _) => RequestedThemeVariant = UI.AppThemeExtensions.ToThemeVariant(settings.Settings.UI.Theme);
        // Keeps the window border but drops the system title bar.
        SystemDecorations = SystemDecorations.BorderOnly;

        Title = "DoE Stat v" + AppVersion.Current;

        DataContext = viewModel;
        // The root panel gets the same DataContext explicitly when the window content is a Panel.
        if (Content is Panel panel)
        {
            panel.DataContext = viewModel;
        }

        if (!Design.IsDesignMode)
        {
            // The watch is started without being awaited and is skipped in the designer.
            _ = loc.WatchEmbeddedResourcesAsync();
        }
    }

#pragma warning restore CS8618

    /// <summary>
    /// Left Alt shows the menu only while it is held down, and Window_KeyUp hides it again.
    /// </summary>
    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftAlt)
        {
            Menu.IsVisible = true;
            e.Handled = true;
        }
        else if (e.KeyModifiers == KeyModifiers.Control && (Enum.IsDefined(e.Key) || e.Key == Key.OemPeriod))
        {
            // The Control check compares the modifiers exactly, so Ctrl+Shift+O does not match.
            // Unlisted keys fall through to the default branch and do nothing.
            var vm = (MainWindowViewModel)DataContext!;
            switch (e.Key)
            {
                case Key.O:
                    vm.FileOpenAsync();
                    break;
                case Key.Q:
                    // Ctrl+Q runs the calculation synchronously on the matrix instead of going
                    // through an async command.
                    vm.Matrix.Calculate();
                    break;
                case Key.M:
                    vm.MutateAsync();
                    break;
                case Key.OemPeriod:
                    vm.NumberUnitsAsync();
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Marking the release as handled stops the Alt key-up from reaching other handlers after the
    /// menu is hidden.
    /// </summary>
    private void Window_KeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.LeftAlt)
        {
            Menu.IsVisible = false;
            e.Handled = true;
        }
    }
}

#region Localization

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the matrix table's tooltips and markup headers for the current mode, using the
    /// localization object captured in the constructor.
    /// </summary>
    private void SetupMatrixLocalization(MatrixTableLocalization mtt)
    {
        var mtc = App.Get<MatrixTableConfig>()!;
        var app = App.Get<ApplicationConfig>()!;
        // Both values are formatted to two decimals, so 0.8 becomes "0.80", with the decimal
        // separator taken from the current culture.
        var lf = app.GpowerValues[Statistics.Anova.sl].ToString("0.00");
        var lr = app.GpowerValues[Statistics.Anova.sr].ToString("0.00");
        // The four titles form two pairs: indices 0 and 1 serve the _F header and indices 2 and 3
        // serve the _R header below, so their order must be kept.
        var titles = new string[]
        {
            string.Format(UI("MainWindow_FValues"), "<sl>.05</sl>"), // 0
            string.Format(UI("MainWindow_GPowerF"), lf, "<sl>.05</sl>"), //1 
            string.Format(UI("MainWindow_FValues"), "<sr>.05</sr>"), //2
            string.Format(UI("MainWindow_GPowerF"), lr, "<sr>.05</sr>"), //3
        };

        // Clearing before adding replaces the tooltips instead of adding four more on every
        // collection change.
        mtc.ToolTips.Clear();
        mtc.ToolTips.AddRange(titles);

        // Clearing first lets repeated rebuilds replace the shared headers rather than duplicate
        // them, and the three base header groups are added in the same order in both modes.
        void CreateAndAdd()
        {
            mtc.ClearMarkupHeaders();
            mtc.AddMarkupHeaders("MarkupHeaderTreatment", mtt);
            mtc.AddMarkupHeaders("MarkupHeaderFactors", mtt);
            mtc.AddMarkupHeaders("MarkupHeaderRun", mtt);
        }

        // A mode other than Window or Anova still replaces the tooltips but leaves the previous
        // headers and configuration untouched.
        var mode = ((MainWindowViewModel)DataContext!).Mode;
        switch (mode)
        {
            case MainWindowMode.Window:
                mtc.Initialize(MainWindowMode.Window);
                CreateAndAdd();
                break;

            case MainWindowMode.Anova:
                mtc.Initialize(MainWindowMode.Anova);
                CreateAndAdd();
                mtc.AddMarkupHeaders("MarkupHeaderANOVA1", mtt);
                // Only the two middle ANOVA header groups get UUIDs and SVG content. Each one
                // receives the tag title and the SVG title from its pair in the titles array.
                mtc.AddMarkupHeaders("MarkupHeaderANOVA2_F", mtt, addUuids: true, hasSVG: true, uuidTag: titles[0], uuidSVG: titles[1]);
                mtc.AddMarkupHeaders("MarkupHeaderANOVA2_R", mtt, addUuids: true, hasSVG: true, uuidTag: titles[2], uuidSVG: titles[3]);
                mtc.AddMarkupHeaders("MarkupHeaderANOVA3", mtt);
                break;

            default:
                break;
        }
    }
}
#endregion
