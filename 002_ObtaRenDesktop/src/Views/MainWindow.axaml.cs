/*
 * Code-behind for the main window that hooks named controls from the loaded markup to handlers and
 * hands most of the work to the DesignBuilderViewModel taken from DataContext. When DataContext
 * changes, the old view model's events are unhooked and the new one's are hooked. The paper-size
 * menu is then synced, the project file service gets this window's pickers and dialogs, and run
 * exclusions are routed through a dialog. Each export handler first builds its text through the
 * view model, then asks for a path, writes with SafeStorageWriter and sends failures to the status
 * bar through ShowError. A background timer calls the view model's auto-save tick every 15 seconds
 * until the window is closed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Report;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Views.Dialogs;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until a DesignBuilderViewModel arrives as DataContext, so most handlers return early or
    /// use null-conditional calls.
    /// </summary>
    private DesignBuilderViewModel? _vm;
    private readonly Settings.UserSettings _settings = Settings.UserSettings.Load();

    private readonly DispatcherTimer _autoSaveTimer;
    private ProjectLockService? _projectLock;
    private ProjectLockHeartbeat? _lockHeartbeat;
    private string? _lockedProjectId;
    private bool _closeConfirmed;

    // Obergrenze für die gemeldeten Testbericht-Zeilen.
    private const int MaxReportedLines = 8;

    public MainWindow()
    {
        // Must run first: every FindControl lookup below needs the markup already loaded.
        InitializeComponent();
        WireAnalysisArea();
        WireSimulationArea();
        WireOptimization();
        WireDesignEvaluationArea();

        // The same handler is also attached to ExportTableButton further down, so both controls
        // export the same CSV.
        if (this.FindControl<Button>("ExportButton") is { } export)
            export.Click += OnExportClick;
        // Wire only attaches when a button of that name exists, so a name absent from the markup
        // is skipped without error.
        Wire("SimulateToTableButton", OnSimulateToTableClick);
        Wire("GridToTableButton", OnGridToTableClick);
        Wire("ExportDefinitionButton", OnExportDefinitionClick);
        Wire("ImportDefinitionButton", OnImportDefinitionClick);
        WireMenuItem("ImportDesignExpertItem", OnImportClick);
        WireMenuItem("ImportMeasurementsItem", OnImportMeasurementsClick);
        // The menu item and this button share one handler, so both paths import measurements the
        // same way.
        Wire("ImportMeasurementsButton", OnImportMeasurementsClick);
        Wire("ImportConfirmationTableButton", OnImportConfirmationTableClick);
        Wire("ImportTableButton", OnImportTableClick);
        Wire("ExportTableButton", OnExportClick);
        if (this.FindControl<DataGrid>("DesignGrid") is { } designGrid)
            designGrid.CellEditEnded += (_, e) => (e.Row.DataContext as DesignRowViewModel)?.TellCellsChanged();
        WireReportMenu();
        Wire("EquationExcelButton", OnEquationExcelClick);
        Wire("LanguageButton", (_, _) =>
        {
            // The toggled language is saved over freshly loaded settings rather than over
            // _settings, so other values already on disk are kept.
            Localization.Loc.Instance.Toggle();
            // Die Wahl wird sofort gemerkt.
            var settings = Settings.UserSettings.Load();
            settings.Language = Localization.Loc.Instance.Language;
            settings.Save();
        });
        Wire("SettingsButton", async (_, _) => await SettingsDialog.ShowAsync(this));
        Wire("OptionsButton", OnOptionsClick);
        SetRowTemplate("FactorList", BuildFactorRow);
        SetRowTemplate("ResponseList", BuildResponseRow);
        // These builders ignore the service provider, unlike the factor and response row builders,
        // which take it.
        SetRowTemplate("ConstraintList", _ => BuildConstraintRow());
        SetRowTemplate("ConfirmationRunList", _ => BuildConfirmationRunRow());
        SetRowTemplate("ImportedColumnList", _ => BuildFactorRoleRow());
        // The fraction box shows the project's plan one way: its list follows the factors, and the choice it
        // drops on a new list would, written back, keep it empty. A plan the user picks goes to the project.
        if (this.FindControl<ComboBox>("FractionPlanBox") is { } fractionBox)
            fractionBox.SelectionChanged += (_, _) =>
            {
                // A null selection fails the type pattern, and a plan equal to the current one is
                // not set again.
                if (fractionBox.SelectedItem is Core.Generators.FractionOption plan && _vm is not null && plan != _vm.SelectedFractionPlan)
                    _vm.SelectedFractionPlan = plan;
            };

        // All view model subscriptions happen in OnDataContextChanged, because the view model can
        // be replaced after construction.
        DataContextChanged += OnDataContextChanged;

        // Background priority lets the ticks give way to input and rendering, and the
        // null-conditional call makes ticks before any view model exists do nothing.
        _autoSaveTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(15),
            DispatcherPriority.Background,
            (_, _) => _vm?.AutoSaveTick());
        _autoSaveTimer.Start();

        Closing += OnClosing;
        Closed += (_, _) =>
        {
            // The timer is stopped first so no auto-save tick fires while the lock is released and
            // the heartbeat disposed.
            _autoSaveTimer.Stop();
            ReleaseProjectLock();
            _lockHeartbeat?.Dispose();
        };
    }

    /// <summary>
    /// Zeigt beim allerersten Start einmalig die kurze Einführung.
    /// </summary>
    internal void StartOnboardingIfFirstRun()
    {
        // Nothing happens if onboarding was already completed, no view model is set yet, or the
        // tour is already running.
        if (_settings.OnboardingCompleted || _vm is null || _vm.Onboarding.IsActive) return;

        if (_vm.IsStartScreenVisible)
        {
            // Erst nach dem Start-Screen starten, damit die Tour nicht überdeckt wird.
            _vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(DesignBuilderViewModel.IsStartScreenVisible)
                    && !_vm.IsStartScreenVisible)
                {
                    _vm.Onboarding.Start();
                }
            };
        }
        else
        {
            _vm.Onboarding.Start();
        }
    }

    private void OnOnboardingCompleted(object? sender, EventArgs e)
    {
        var settings = Settings.UserSettings.Load();
        // The view model's DontShowAgain decides whether onboarding counts as completed; with no
        // view model it is stored as completed.
        settings.OnboardingCompleted = _vm?.Onboarding.DontShowAgain ?? true;
        settings.Save();
        _settings.OnboardingCompleted = settings.OnboardingCompleted;
    }

    private async void OnLicenseMenuClick(object? sender, RoutedEventArgs e)
    {
        await LicenseDialog.ShowAsync(this);
    }

    /// <summary>
    /// Zentrale Aktivierungs-/Transfer-Abfrage: sobald ein Analyse-Befehl wegen fehlender
    /// oder abgelaufener Lizenz blockiert wird, wird der Lizenz-Ablauf gestartet.
    /// </summary>
    private async void OnLicenseActionBlocked(object? sender, LicenseBlockedEventArgs e)
    {
        await LicenseFlow.ResolveBlockedAsync(this, e.Message);
    }

    /// <summary>
    /// Verbindet die "Berichte"-MenuItems: PDF-Export und Papierformat (A4 oder Letter).
    /// </summary>
    private void WireReportMenu()
    {
        var exportItem = this.FindControl<MenuItem>("ReportExportItem");
        var a4Item = this.FindControl<MenuItem>("ReportPaperA4Item");
        var letterItem = this.FindControl<MenuItem>("ReportPaperLetterItem");

        // If any of the three menu items is missing, none of them is wired, not even the export
        // item.
        if (exportItem is null || a4Item is null || letterItem is null) return;

        exportItem.Click += OnReportClick;
        a4Item.Click += (_, _) =>
        {
            // The two items act as a radio pair: the clicked one is checked and the other cleared,
            // and clicks are ignored while no view model is set.
            if (_vm is not null)
            {
                _vm.SelectedReportPaper = ReportPaperSize.A4;
                a4Item.IsChecked = true;
                letterItem.IsChecked = false;
            }
        };
        letterItem.Click += (_, _) =>
        {
            if (_vm is not null)
            {
                _vm.SelectedReportPaper = ReportPaperSize.Letter;
                letterItem.IsChecked = true;
                a4Item.IsChecked = false;
            }
        };

        // Aktuelles Papierformat aus dem ViewModel setzen
        UpdateReportPaperMenuItems();
    }

    /// <summary>Checks the menu item of the paper size the view model holds.</summary>
    private void UpdateReportPaperMenuItems()
    {
        // Before a view model exists, for example at construction, the paper size resolved from
        // the saved settings is shown instead.
        var paper = _vm?.SelectedReportPaper ?? _settings.ResolveReportPaperSize();
        if (this.FindControl<MenuItem>("ReportPaperA4Item") is { } a4) a4.IsChecked = paper == ReportPaperSize.A4;
        if (this.FindControl<MenuItem>("ReportPaperLetterItem") is { } letter) letter.IsChecked = paper == ReportPaperSize.Letter;
    }

    /// <summary>Shows a list's items with one of the row builders.</summary>
    private void SetRowTemplate(string listName, Func<IServiceProvider, Control> build)
    {
        // FuncDataTemplate calls the builder once per displayed item, so each row gets a fresh
        // control built with the shared service provider.
        if (this.FindControl<ItemsControl>(listName) is { } list)
            list.ItemTemplate = new FuncDataTemplate<object>((_, _) => build(RowTemplateServices.Instance));
    }

    /// <summary>
    /// What the row builders' markup extensions ask of their service provider: the application,
    /// whose resources hold the shared templates ({StaticResource EnumItem}).
    /// </summary>
    private sealed class RowTemplateServices : IServiceProvider, IAvaloniaXamlIlParentStackProvider
    {
        /// <summary>
        /// One stateless instance is shared by every row template.
        /// </summary>
        public static readonly RowTemplateServices Instance = new();

        /// <summary>
        /// Yields only the application, so StaticResource lookups in the row builders resolve
        /// against application resources, or yields nothing if no application is running.
        /// </summary>
        public IEnumerable<object> Parents => Application.Current is { } app ? [app] : [];

        /// <summary>
        /// Returns this instance for any service type it implements, such as IServiceProvider or
        /// the parent stack provider, and null for all others.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
    }

    private void Wire(string name, EventHandler<RoutedEventArgs> handler)
    {
        if (this.FindControl<Button>(name) is { } btn) btn.Click += handler;
    }

    private void WireMenuItem(string name, EventHandler<RoutedEventArgs> handler)
    {
        if (this.FindControl<MenuItem>(name) is { } item) item.Click += handler;
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Old subscriptions are removed first, so a replaced view model no longer calls into this
        // window and handlers are not attached twice.
        if (_vm is not null)
        {
            _vm.TableStructureChanged -= OnTableStructureChanged;
            _vm.DesignIncompatible -= OnDesignIncompatible;
            _vm.LargeDesignConfirmationRequested -= OnLargeDesignConfirmation;
            _vm.LicenseActionBlocked -= OnLicenseActionBlocked;
            _vm.Onboarding.Completed -= OnOnboardingCompleted;
        }

        _vm = DataContext as DesignBuilderViewModel;

        if (_vm is not null)
        {
            _vm.TableStructureChanged += OnTableStructureChanged;
            _vm.DesignIncompatible += OnDesignIncompatible;
            _vm.LargeDesignConfirmationRequested += OnLargeDesignConfirmation;
            _vm.LicenseActionBlocked += OnLicenseActionBlocked;
            _vm.Onboarding.Completed += OnOnboardingCompleted;

            // The paper menu checks are synced again because the new view model may hold a
            // different paper size.
            UpdateReportPaperMenuItems();

            // Dateioperationen (Dialoge, zuletzt geöffnete Dateien) über den Dateidienst.
            ConfigureProjectFiles(_vm.ProjectFiles);

            // Der Ausschlussgrund wird per Dialog eingeholt, nicht still gesetzt.
            _vm.ExclusionReasonPrompt = request =>
                ExcludeRunDialog.ShowAsync(this,
                    request.RunNumber, null, request.ResponseName);

            // Alte automatische Sicherungen entfernen.
            try { _vm.AutoSave.CleanupOldAutoSaves(); } catch (Exception) { }
        }
    }

    private async void OnDesignIncompatible(object? sender, DesignIncompatibleEventArgs e)
    {
        string title = Loc.T("Incompat.Title");
        // With OfferOptimal, confirming switches to the optimal design and regenerates; without it
        // the dialog only informs and offers no action.
        if (e.OfferOptimal)
        {
            if (await ConfirmDialog.ShowAsync(
                this, title, e.Message,
                Loc.T("Incompat.UseOptimal"), Loc.T("Dialog.Cancel")))
            {
                _vm?.SwitchToOptimalAndGenerate();
            }
        }
        else
        {
            // Design ist generell nicht umsetzbar – nur informieren.
            await ConfirmDialog.ShowAsync(
                this, title, e.Message,
                null, Loc.T("Dialog.Ok"));
        }
    }

    /// <summary>Guardrail: Bestätigung, bevor ein sehr großer Plan erzeugt wird.</summary>
    private async void OnLargeDesignConfirmation(object? sender, LargeDesignEventArgs e)
    {
        bool proceed = await ConfirmDialog.ShowAsync(
            this, Loc.T("Guard.Title"), e.Message,
            Loc.T("Guard.Proceed"), Loc.T("Dialog.Cancel"));
        // Cancelling leaves Proceed uncalled, so the large design is not generated.
        if (proceed) e.Proceed();
    }

    private void OnTableStructureChanged(object? sender, EventArgs e)
    {
        RebuildColumns();
    }

    private void RebuildColumns()
    {
        // Both the grid and a view model are needed; otherwise the columns are left untouched.
        if (this.FindControl<DataGrid>("DesignGrid") is not { } grid || _vm is null) return;

        // Columns are rebuilt from scratch because the number and order of headers can change;
        // each column binds by index, so header i shows Cells[i], e.g. the third header binds to
        // "[2]", the row's indexer, so the row can tell its cells of a typed value. The grid counts
        // a column bound by index as read-only unless the column says otherwise, so the response
        // columns, where the measured values are typed, do.
        grid.Columns.Clear();
        for (int i = 0; i < _vm.ColumnHeaders.Count; i++)
        {
            // A column from StoreColumnFor is used when it returns one; otherwise a text column is
            // built. With FirstResponseColumn 3, for example, columns 0 to 2 are read-only and
            // column 3 onward can be edited.
            grid.Columns.Add(StoreColumnFor(i) ?? new DataGridTextColumn
            {
                Header = _vm.ColumnHeaders[i],
                Binding = new Binding($"[{i}]"),
                IsReadOnly = i < _vm.FirstResponseColumn,
            });
        }
    }

    private async void OnOptionsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The dialog shares the window's view model as its DataContext, so changes made there act
        // on the same view model.
        var dialog = new DesignOptionsDialog { DataContext = _vm };
        await dialog.ShowDialog(this);
    }

    private async void OnExportClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // A null CSV means there is nothing to export, so no file picker opens.
        string? csv = _vm.BuildCsv();
        if (csv is null) return;

        var provider = StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Picker.ExportCsv"),
            SuggestedFileName = "versuchsplan.csv",
            DefaultExtension = "csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } },
            },
        });

        // A cancelled picker returns null and ends the export without a message.
        if (file is null) return;
        try
        {
            await SafeStorageWriter.WriteTextAsync(file, csv);
            // Runs only after the write succeeds, so a failed write reports an error and never a
            // successful export.
            _vm.NotifyDesignExported(file.Name);
        }
        catch (Exception ex) { ShowError(ex, Errors.UserErrorContext.ExportCsv); }
    }

    private async void OnSimulateToTableClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        string? csv = _vm.BuildSimulationTableCsv();
        if (csv is null) return; // Status-Fehlermeldung ist im VM schon gesetzt.

        var provider = StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Sim.ToTableTitle"),
            SuggestedFileName = "simulation.csv",
            DefaultExtension = "csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } },
            },
        });

        if (file is null) return;
        // Unlike the design export, a successful write here reports nothing back to the view
        // model.
        try { await SafeStorageWriter.WriteTextAsync(file, csv); }
        catch (Exception ex) { ShowError(ex, Errors.UserErrorContext.ExportCsv); }
    }

    private async void OnGridToTableClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Same flow as the simulation export, but the CSV comes from the grid simulation.
        string? csv = _vm.BuildGridSimulationTableCsv();
        if (csv is null) return;

        var provider = StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Sim.GridToTableTitle"),
            SuggestedFileName = "grid-simulation.csv",
            DefaultExtension = "csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV") { Patterns = new[] { "*.csv" } },
            },
        });

        if (file is null) return;
        try { await SafeStorageWriter.WriteTextAsync(file, csv); }
        catch (Exception ex) { ShowError(ex, Errors.UserErrorContext.ExportCsv); }
    }

    // ----------------------------------------------------------------
    // Export / Import der Versuchsdefinition
    // ----------------------------------------------------------------

    private async void OnExportDefinitionClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;

        var provider = StorageProvider;
        var file = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Def.ExportTitle"),
            SuggestedFileName = "definition.doedef",
            DefaultExtension = "doedef",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("ObtaRen-Definition")
                    { Patterns = new[] { "*.doedef" } },
            },
        });

        if (file is null) return;
        try
        {
            // The JSON is built inside the try, so failures while building it also reach the
            // status bar, under the save-project context.
            await SafeStorageWriter.WriteTextAsync(file, _vm.BuildDefinitionJson());
        }
        catch (Exception ex) { ShowError(ex, Errors.UserErrorContext.SaveProject); }
    }

    private async void OnImportDefinitionClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;

        var provider = StorageProvider;
        var results = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Def.ImportTitle"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("ObtaRen-Definition")
                    { Patterns = new[] { "*.doedef", "*.doeprj", "*.doejson" } },
            },
        });

        // A cancelled picker returns an empty list.
        if (results.Count == 0) return;
        try
        {
            // The whole file is copied into memory first, ProjectFile.FromBytes parses the bytes,
            // and only the resulting JSON is passed to the view model.
            await using var stream = await results[0].OpenReadAsync();
            using var buffer = new System.IO.MemoryStream();
            await stream.CopyToAsync(buffer);
            var project = ProjectFile.FromBytes(buffer.ToArray());
            _vm.LoadImportedProjectJson(project.Json);
        }
        catch (Exception ex) { ShowError(ex, Errors.UserErrorContext.LoadProject); }
    }

    /// <summary>Zeigt eine Fehlermeldung verständlich in der Statusleiste.</summary>
    private void ShowError(Exception ex, Errors.UserErrorContext context)
    {
        // With no view model set, the error is not shown anywhere.
        if (_vm is not null)
        {
            _vm.StatusMessage = Errors.UserErrorPresenter.Describe(ex, context);
            _vm.StatusIsError = true;
        }
    }

    /// <summary>
    /// Verdrahtet den Dateidienst mit den Datei-Dialogen, dem Lader, der Speicher-Freigabe
    /// und der Liste der zuletzt geöffneten Dateien.
    /// </summary>
    private void ConfigureProjectFiles(ProjectFileService files)
    {
        // These callbacks are assigned again on each DataContext change, so the file service
        // always calls back into this window.
        files.SaveAsPicker = PickProjectSavePathAsync;
        files.OpenPicker = PickProjectOpenPathAsync;
        files.LegacyExportPicker = PickLegacyExportPathAsync;
        files.Loader = LoadProjectFromPathAsync;
        files.SaveAllowed = ConfirmSaveAllowedAsync;
        files.UnsavedChangesPrompt = () => UnsavedChangesDialog.ShowAsync(this);
        // Each read, add and clear loads the settings fresh, and add and clear save them right
        // away, so the recent-files list reflects what is on disk.
        files.RecentFilesReader = () => Settings.UserSettings.Load().RecentFiles;
        files.RecentFileAdded = path =>
        {
            var s = Settings.UserSettings.Load();
            s.AddRecentFile(path);
            s.Save();
        };
        files.RecentFilesCleared = () =>
        {
            var s = Settings.UserSettings.Load();
            s.RecentFiles.Clear();
            s.Save();
        };
        // Runs after all callbacks have been assigned.
        files.RefreshRecentFiles();
    }
}
