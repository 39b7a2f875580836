/*
 * Handles the window's project-file work: picking save and open paths, loading a project under a
 * per-project lock with auto-save recovery and integrity warnings, and importing Design-Expert
 * files, CSV/XLSX tables and measurements. A load goes from LoadProjectFromPathAsync (or another
 * caller with raw JSON) into LoadProjectGuardedAsync, which reads the project id, takes the lock
 * or falls back to read-only, may swap in an auto-saved state, hands the JSON to the view model
 * and then shows at most one integrity warning. The fields _projectLock, _lockedProjectId and
 * _lockHeartbeat are shared by the lock methods. Heartbeat callbacks are posted to the UI thread
 * and compare _lockedProjectId so that events for a project no longer open are ignored. The
 * pickers return null when the user cancels or picks a file without a local path; the latter is
 * also reported.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ObtaRen.Core.Import;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Import;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views.Dialogs;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>Obdoba potvrzení neuložených změn pro uložení: uložit lze jen s platnou licencí.</summary>
    private async System.Threading.Tasks.Task<bool> ConfirmSaveAllowedAsync()
    {
        // Only when the license forbids saving does the user get a chance to resolve it; a true
        // result from ResolveBlockedAsync lets the save go ahead.
        if (!LicenseManager.Status.CanSave)
        {
            if (!await LicenseFlow.ResolveBlockedAsync(this, Loc.T("License.Viewer.SaveBlocked")))
            {
                // Still blocked: the refusal is left in the status bar as an error, and the caller
                // gets false.
                if (_vm is not null)
                {
                    _vm.StatusMessage = Loc.T("License.Viewer.SaveBlocked");
                    _vm.StatusIsError = true;
                }

                return false;
            }
        }

        return true;
    }

    /// <summary>Na zavření okna s neuloženými změnami nabídne „neukládat"; potvrzené zavření proběhne skutečně.</summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Responses typed into the table count as unsaved changes too.
        _vm?.TakeTableValues();
        // The _closeConfirmed flag lets the Close() issued below pass straight through, and a
        // clean project closes with no prompt.
        if (_closeConfirmed || _vm is null || !_vm.IsDirty)
        {
            return;
        }

        // Cancel has to be set before the first await, because the closing event reads it as soon
        // as this async void handler yields; setting it later would let the window close
        // unprompted.
        e.Cancel = true;
        if (!await _vm.ProjectFiles.ConfirmDiscardAsync())
        {
            return;
        }

        // The flag is set before Close() so that the re-entered OnClosing returns early instead of
        // asking again.
        _closeConfirmed = true;
        Close();
    }

    private async System.Threading.Tasks.Task<string?> PickProjectSavePathAsync()
    {
        // Both formats are offered, with .doeprj as the default extension.
        var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Picker.SaveProject"),
            SuggestedFileName = SuggestedProjectFileName(),
            DefaultExtension = "doeprj",
            FileTypeChoices =
            [
                new FilePickerFileType(Loc.T("Picker.Type.Project")) { Patterns = ["*.doeprj"] },
                new FilePickerFileType(Loc.T("Picker.Type.ProjectLegacy")) { Patterns = ["*.doejson"] },
            ],
        });
        // A cancelled dialog gives a null file, which becomes a null path.
        return LocalPathOrReport(picked, Errors.UserErrorContext.SaveProject);
    }

    private string SuggestedProjectFileName()
    {
        // For "C:\p\a.doeprj" this yields "a.doeprj"; with no current path GetFileName("") is
        // empty and the fallback name is used.
        var current = System.IO.Path.GetFileName(_vm?.CurrentProjectPath ?? string.Empty);
        return string.IsNullOrEmpty(current) ? "studie.doeprj" : current!;
    }

    private async System.Threading.Tasks.Task<string?> PickLegacyExportPathAsync()
    {
        // The current name's stem gets the legacy extension, e.g. "a.doeprj" becomes "a.doejson";
        // an empty stem falls back to "studie.doejson".
        var picked = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Picker.ExportLegacyProject"),
            SuggestedFileName = System.IO.Path.GetFileNameWithoutExtension(_vm?.CurrentProjectPath ?? string.Empty) is { Length: > 0 } name
                ? name + ".doejson"
                : "studie.doejson",
            DefaultExtension = "doejson",
            FileTypeChoices =
            [
                new FilePickerFileType(Loc.T("Picker.Type.ProjectLegacy")) { Patterns = ["*.doejson"] },
            ],
        });
        // Failures are reported with the SaveProject context, the same as for a normal save.
        return LocalPathOrReport(picked, Errors.UserErrorContext.SaveProject);
    }

    private async System.Threading.Tasks.Task<string?> PickProjectOpenPathAsync()
    {
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Picker.OpenProject"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Picker.Type.ProjectAll"))
                {
                    // The combined filter comes first so that both formats are visible by default.
                    Patterns = ["*.doeprj", "*.doejson"],
                },
                new FilePickerFileType(Loc.T("Picker.Type.Project")) { Patterns = ["*.doeprj"] },
                new FilePickerFileType(Loc.T("Picker.Type.ProjectLegacy")) { Patterns = ["*.doejson"] },
            ],
        });
        // A cancelled picker returns an empty list; with AllowMultiple off only the first entry
        // matters.
        return picked.Count == 0
            ? null
            : LocalPathOrReport(picked[0], Errors.UserErrorContext.LoadProject);
    }

    private string? LocalPathOrReport(IStorageFile? file, Errors.UserErrorContext context)
    {
        if (file is null)
        {
            return null;
        }

        // Storage items with no file-system path give null here; the error is shown and null is
        // returned, so callers stop just as they would on cancel.
        var localPath = file.TryGetLocalPath();
        if (localPath is null)
        {
            // Vybraný soubor nemusí mít lokální cestu.
            ShowError(new System.IO.FileNotFoundException(file.Name), context);
        }

        return localPath;
    }

    /// <summary>Otevření souboru z Průzkumníka (druhá instance předaná přes <see cref="SingleInstanceGuard"/>).</summary>
    internal async System.Threading.Tasks.Task OpenProjectFileAsync(string path)
    {
        // Without a view model the request is dropped.
        if (_vm is not null)
        {
            await _vm.ProjectFiles.OpenPathAsync(path);
        }
    }

    private async System.Threading.Tasks.Task<bool> LoadProjectFromPathAsync(string path)
    {
        if (_vm is null)
        {
            return false;
        }

        ProjectFileContent container;
        try
        {
            // A read failure is shown to the user and the load reports false, leaving the current
            // project as it was.
            container = await ProjectFile.ReadAsync(path);
        }
        catch (System.Exception ex)
        {
            ShowError(ex, Errors.UserErrorContext.LoadProject);
            return false;
        }

        // Passing the container gives the guarded load the audit lines and the container integrity
        // status.
        return await LoadProjectGuardedAsync(container.Json, path, container);
    }

    /// <summary>Načte obsah přes lockfile + auto-save recovery. <paramref name="container"/> (nepovinný) nese obálku
    /// .doeprj včetně auditu a kontroly podpisu kontejneru; bez něj (auto-save, import) se zachová dřívější chování.</summary>
    private async System.Threading.Tasks.Task<bool> LoadProjectGuardedAsync(string originalJson, string? localPath, ProjectFileContent? container = null)
    {
        // Returns false before any lock or dialog when there is no view model.
        if (_vm is null)
        {
            return false;
        }

        string? projectId = null;
        try
        {
            // The id is read only to key the lock and recovery. A parse failure leaves it null so
            // both are skipped, and LoadProjectJson below raises the error through its own catch.
            projectId = DoeProjectSerializer.Load(originalJson).ProjectId;
        }
        catch (System.Exception)
        {
            // Prázdný/poškozený obsah dojde na UserErrorPresenter níže; lock/recovery se přeskočí.
        }

        var readOnly = false;
        // No lock is tried without an id. If another instance holds the lock, cancelling the
        // dialog returns false before anything has changed.
        if (projectId is not null && !TryAcquireProjectLock(projectId))
        {
            // Projekt má otevřený jiná instance – nabídni režim jen pro čtení.
            if (!await ConfirmDialog.ShowAsync(
                    this,
                    Loc.T("Lock.Title"),
                    Loc.T("Lock.Message"),
                    Loc.T("Lock.OpenReadOnly"),
                    Loc.T("Dialog.Cancel")))
            {
                return false;
            }

            readOnly = true;
        }

        // Recovery is offered only for a writable project with a known id and a local path;
        // otherwise the file text is used as is.
        var content = readOnly || projectId is null || localPath is null
            ? originalJson
            : await OfferAutoSaveRecoveryAsync(projectId, localPath, originalJson);

        // Reference identity, not text equality, tells whether recovery replaced the content; the
        // file's audit lines are attached only when it did not.
        var auditLines = ReferenceEquals(content, originalJson) ? container?.AuditLines : null;
        ProjectLoadResult? loadResult = null;
        try
        {
            // After a load, IsDirty is true only when an auto-saved state was taken, since that
            // differs from what is on disk.
            loadResult = _vm.LoadProjectJson(content, localPath, auditLines);
            // A recovered auto-save is not what the file holds: it stays unsaved.
            _vm.IsDirty = !ReferenceEquals(content, originalJson);
        }
        catch (System.Exception) when (!ReferenceEquals(content, originalJson))
        {
            // Vybraný stav recovery nejde načíst – z původního souboru se nic nepřepsalo, nabídni načtení originálu.
            await ConfirmDialog.ShowAsync(
                this,
                Loc.T("AutoSave.CorruptTitle"),
                Loc.T("AutoSave.CorruptMessage"),
                null,
                Loc.T("Dialog.Ok"));
            // The fallback loads the original with its audit lines; if that fails too, the error
            // is shown and the load ends.
            try
            {
                loadResult = _vm.LoadProjectJson(originalJson, localPath, container?.AuditLines);
            }
            catch (System.Exception ex)
            {
                ShowError(ex, Errors.UserErrorContext.LoadProject);
                return false;
            }
        }
        catch (System.Exception ex)
        {
            // Failures loading the original content land here because of the filter on the catch
            // above.
            ShowError(ex, Errors.UserErrorContext.LoadProject);
            return false;
        }

        // Only one warning is shown. A tampered container outranks a tampered project, which
        // outranks a newer schema. At a tampered file the user goes on with it or stops: the
        // project is closed and the start screen shows.
        if (container?.ContainerStatus is ContainerIntegrityStatus.Tampered)
        {
            // The changed entries are appended comma-separated, e.g. two entries give "a, b" under
            // the warning text.
            if (!await ConfirmDialog.ShowAsync(
                    this,
                    Loc.T("ProjectInfo.Title"),
                    Loc.T("Container.TamperedWarning")
                        + "\n\n" + string.Join(", ", container.ChangedEntries),
                    Loc.T("Integrity.GoOn"),
                    Loc.T("Integrity.Stop")))
            {
                // Declining resets to an empty project and returns false.
                return StopTamperedLoad();
            }
        }
        else if (loadResult is not null && loadResult.Status is ProjectIntegrityStatus.Tampered)
        {
            // Checked only when the container is not tampered, so at most one tamper warning
            // appears.
            if (!await ConfirmDialog.ShowAsync(
                    this,
                    Loc.T("ProjectInfo.Title"),
                    Loc.T("Integrity.TamperedWarning"),
                    Loc.T("Integrity.GoOn"),
                    Loc.T("Integrity.Stop")))
            {
                return StopTamperedLoad();
            }
        }
        else if (loadResult is not null && loadResult.NewerSchema)
        {
            // A newer schema is informational only: the dialog has a single button and the load
            // continues.
            await ConfirmDialog.ShowAsync(
                this,
                Loc.T("ProjectInfo.Title"),
                Loc.T("Integrity.NewerSchemaWarning"),
                null,
                Loc.T("ProjectInfo.Close"));
        }

        // Auto-save runs only for a writable project in the primary instance.
        _vm.AutoSave.Suspended = readOnly || !SingleInstanceGuard.IsPrimary;
        // In read-only mode TryAcquireProjectLock failed, so _lockedProjectId still names the
        // previously open project; that lock is released here.
        if (readOnly)
        {
            // The previously open project is no longer shown, so its lock and heartbeat are released.
            ReleaseProjectLock();
            _vm.StatusMessage = Loc.T("Lock.ReadOnlyStatus");
            _vm.StatusIsError = false;
        }

        return true;
    }

    /// <summary>Advisory lock projektu v user-state adresáři (vedle auto-save). <c>true</c> = lock je náš,
    /// <c>false</c> = projekt je právě otevřený jinde.</summary>
    private bool TryAcquireProjectLock(string projectId)
    {
        // Without a view model there is no lock directory, so loading is not blocked.
        if (_vm is null)
        {
            return true;
        }

        // The lock service is created once, rooted in the auto-save directory.
        _projectLock ??= new ProjectLockService(_vm.AutoSave.RootDirectory);
        var attempt = _projectLock.TryAcquire(projectId);
        // On failure the lock currently held, if any, is left untouched.
        if (!attempt.Acquired)
        {
            return false;
        }

        // The new lock is taken before the old one is released, and reopening the same project
        // keeps its lock rather than releasing it.
        if (_lockedProjectId is not null && _lockedProjectId != projectId)
        {
            _projectLock.Release(_lockedProjectId);
        }

        _lockedProjectId = projectId;
        // One heartbeat is reused and restarted for each newly locked project id.
        _lockHeartbeat ??= new ProjectLockHeartbeat(_projectLock, OnProjectLockLost, OnProjectLockHoldChanged);
        _lockHeartbeat.Start(projectId);
        return true;
    }

    /// <summary>Stav vlastnictví locku: při ztrátě pozastaví auto-save, po obnovení jej vrací zpět.</summary>
    private void OnProjectLockHoldChanged(string projectId, bool held)
    {
        // Heartbeat callbacks are marshalled to the UI thread before view-model state is touched.
        Dispatcher.UIThread.Post(() =>
        {
            if (_vm is null || _lockedProjectId != projectId)
            {
                return; // mezitím přeotevřeno / uzavřeno
            }

            // Auto-save resumes only when the lock is held again and this is the primary instance.
            _vm.AutoSave.Suspended = !held || !SingleInstanceGuard.IsPrimary;
            if (!held)
            {
                _vm.StatusMessage = Loc.T("Lock.UncertainStatus");
                _vm.StatusIsError = false;
            }
            else if (_vm.StatusMessage == Loc.T("Lock.UncertainStatus"))
            {
                _vm.StatusMessage = string.Empty;
            }
        });
    }

    /// <summary>Převzetí locku jinou instancí: tato zapisování projektu rázně zastaví (bez modálního dialogu z timeru).</summary>
    private void OnProjectLockLost(string projectId)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_vm is null || _lockedProjectId != projectId)
            {
                return; // mezitím se přeotevřelo / uzavřelo
            }

            // Clearing the id makes later callbacks for this project return early and keeps
            // ReleaseProjectLock from releasing a lock that is no longer ours.
            _lockedProjectId = null;
            _vm.AutoSave.Suspended = true;
            _vm.StatusMessage = Loc.T("Lock.LostStatus");
            _vm.StatusIsError = true;
        });
    }

    /// <summary>A tampered file the user did not go on with: its lock is released and an empty project takes its place.</summary>
    private bool StopTamperedLoad()
    {
        // Called only after LoadProjectGuardedAsync has checked _vm for null, which the
        // null-forgiving operator relies on.
        ReleaseProjectLock();
        _vm!.ResetToNewProject();
        _vm.IsStartScreenVisible = true;
        return false;
    }

    private void ReleaseProjectLock()
    {
        // The heartbeat is stopped before release, and release happens only when a project id is
        // recorded.
        _lockHeartbeat?.Stop();
        if (_lockedProjectId is not null)
        {
            _projectLock?.Release(_lockedProjectId);
            _lockedProjectId = null;
        }
    }

    private async void OnImportClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Import.PickerTitle"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("Import.FileType")) { Patterns = ["*.dxpx"] },
            ],
        });
        if (picked.Count == 0)
        {
            return;
        }

        // A file without a local path cannot be read by the importer and is reported as not found.
        var localPath = picked[0].TryGetLocalPath();
        if (localPath is null)
        {
            ShowError(new System.IO.FileNotFoundException(picked[0].Name), Errors.UserErrorContext.ImportDesignExpert);
            return;
        }

        DesignExpertImportResult result;
        try
        {
            // Parse errors are shown, and the current project stays unchanged.
            result = DesignExpertImporter.Import(localPath);
        }
        catch (System.Exception ex)
        {
            ShowError(ex, Errors.UserErrorContext.ImportDesignExpert);
            return;
        }

        // The user sees a preview first; declining it leaves everything as it was.
        var preview = DesignExpertProjectConverter.BuildPreview(result);
        if (!await ImportPreviewDialog.ShowAsync(this, preview))
        {
            return;
        }

        // The replace question comes up only when a design already exists.
        if (_vm.HasDesign
            && !await ConfirmDialog.ShowAsync(
                this,
                Loc.T("Import.ReplaceTitle"),
                Loc.T("Import.ReplaceMessage"),
                Loc.T("Import.Replace"),
                Loc.T("Dialog.Cancel")))
        {
            return;
        }

        try
        {
            var config = DefaultDesignConfig.Value;
            // The imported project is converted with the default design config, serialised and
            // loaded as JSON through the view model.
            var project = DesignExpertProjectConverter.ToProject(result, config);
            _vm.LoadImportedProjectJson(DoeProjectSerializer.Save(project));
            // The message includes the warning count only when there are warnings.
            _vm.StatusMessage = preview.Warnings.Count > 0
                ? string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Msg.ImportedWithWarnings"), preview.Name, preview.Warnings.Count)
                : string.Format(System.Globalization.CultureInfo.CurrentCulture, Loc.T("Msg.Imported"), preview.Name);
            _vm.StatusIsError = false;
        }
        catch (System.Exception ex)
        {
            ShowError(ex, Errors.UserErrorContext.ImportDesignExpert);
        }
    }

    /// <summary>Import CSV do pole „Tabulka vzorků pro potvrzovací běhy".</summary>
    private async void OnImportConfirmationTableClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // This import reads through a stream, so unlike the other imports it needs no local path.
        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("Confirm.Table.Import"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("DataImport.FileType.Csv"))
                {
                    Patterns = ["*.csv", "*.txt", "*.tsv", "*.tab"],
                },
            ],
        });
        if (picked.Count == 0)
        {
            return;
        }

        try
        {
            await using var stream = await picked[0].OpenReadAsync();
            using var reader = new System.IO.StreamReader(stream);
            // The whole file text goes into the field unparsed.
            _vm.ConfirmationTableText = await reader.ReadToEndAsync();
        }
        catch (System.Exception ex)
        {
            // Errors show the raw exception message in the status bar rather than the error
            // dialog.
            _vm.StatusMessage = ex.Message;
            _vm.StatusIsError = true;
        }
    }

    /// <summary>Načte tabulku ze souboru (CSV/XLSX) a předá ji návrhu.</summary>
    private async void OnImportTableClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("DataImport.PickerTitle"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("DataImport.FileType.All"))
                {
                    Patterns = ["*.csv", "*.txt", "*.tsv", "*.tab", "*.xlsx", "*.xlsm"],
                },
            ],
        });
        if (picked.Count == 0)
        {
            return;
        }

        // Non-local files are refused with a status message rather than a dialog.
        var localPath = picked[0].TryGetLocalPath();
        if (localPath is null)
        {
            _vm.StatusMessage = Loc.T("DataImport.Err.NotLocal");
            _vm.StatusIsError = true;
            return;
        }

        try
        {
            // Read failures are described in the status bar with the ImportMeasurements context.
            _vm.TakeImportedTable(TabularFileReader.Read(localPath));
        }
        catch (System.Exception ex)
        {
            _vm.StatusMessage = Errors.UserErrorPresenter.Describe(ex, Errors.UserErrorContext.ImportMeasurements);
            _vm.StatusIsError = true;
        }
    }

    private async void OnImportMeasurementsClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null)
        {
            return;
        }

        // Preconditions are checked before the picker opens, so the user is not asked for a file
        // that cannot be used.
        if (!_vm.HasDesign || _vm.DataStore is null)
        {
            _vm.StatusMessage = Loc.T("DataImport.Err.NeedDesign");
            _vm.StatusIsError = true;
            return;
        }

        // The response columns to fill; with none there is nothing to import into.
        var targets = _vm.ImportTargetColumns();
        if (targets.Count == 0)
        {
            _vm.StatusMessage = Loc.T("DataImport.Err.NoResponses");
            _vm.StatusIsError = true;
            return;
        }

        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = Loc.T("DataImport.PickerTitle"),
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType(Loc.T("DataImport.FileType.All"))
                {
                    Patterns = ["*.csv", "*.txt", "*.tsv", "*.tab", "*.xlsx", "*.xlsm"],
                },
                new FilePickerFileType(Loc.T("DataImport.FileType.Csv"))
                {
                    Patterns = ["*.csv", "*.txt", "*.tsv", "*.tab"],
                },
                new FilePickerFileType(Loc.T("DataImport.FileType.Xlsx"))
                {
                    Patterns = ["*.xlsx", "*.xlsm"],
                },
            ],
        });
        if (picked.Count == 0)
        {
            return;
        }

        var path = picked[0].TryGetLocalPath();
        if (path is null)
        {
            _vm.StatusMessage = Loc.T("DataImport.Err.NotLocal");
            _vm.StatusIsError = true;
            return;
        }

        // Only spreadsheets have sheet names; for text files the list stays empty.
        var isSpreadsheet = TabularFileReader.IsSpreadsheet(path);
        IReadOnlyList<string> sheets = [];
        TabularTable table;
        try
        {
            // The first read supplies the dialog's initial table; sheet listing errors go to the
            // same error path.
            table = TabularFileReader.Read(path);
            if (isSpreadsheet)
            {
                sheets = XlsxTableReader.SheetNames(path);
            }
        }
        catch (System.Exception ex)
        {
            ShowError(ex, Errors.UserErrorContext.ImportMeasurements);
            return;
        }

        // The request carries a closure over the path, so the dialog can re-read the file with
        // other options or another sheet.
        var request = new MeasurementImportRequest(
            System.IO.Path.GetFileName(path),
            isSpreadsheet,
            sheets,
            table,
            targets,
            _vm.DataStore.RowCount,
            (options, sheet) => TabularFileReader.Read(path, options, sheet));

        // A null choice means the dialog was cancelled.
        var choice = await MeasurementImportDialog.ShowAsync(this, request);
        if (choice is null)
        {
            return;
        }

        var plan = choice.Plan;
        try
        {
            // The preview counts conflicts against existing data; cancelling the conflict dialog
            // aborts before anything is applied.
            var preview = MeasurementImporter.Preview(_vm.DataStore, choice.Table, plan);
            if (preview.ConflictCount > 0)
            {
                var resolution = await ImportConflictDialog.ShowAsync(this, preview.ConflictCount);
                if (resolution is null)
                {
                    return;
                }

                // The with-expression makes a copy, so choice.Plan itself keeps its original
                // conflict setting.
                plan = plan with { Conflict = resolution.Value };
            }

            // The view model applies the import, and the report is built from its result.
            var result = _vm.ApplyMeasurementImport(choice.Table, plan);
            await ShowImportReportAsync(result, System.IO.Path.GetFileName(path));
        }
        catch (System.Exception ex)
        {
            ShowError(ex, Errors.UserErrorContext.ImportMeasurements);
        }
    }

    private async System.Threading.Tasks.Task ShowImportReportAsync(MeasurementImportResult result, string fileName)
    {
        if (_vm is null)
        {
            return;
        }

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Issues alone are not shown as an error; only an aborted import is.
        _vm.StatusIsError = result.Aborted;
        // The issues variant adds the issue count to the imported count and file name.
        _vm.StatusMessage = result.HasIssues || result.Aborted
            ? string.Format(culture, Loc.T("Msg.DataImportedWithIssues"), result.ImportedCount, fileName, result.Issues.Count)
            : string.Format(culture, Loc.T("Msg.DataImported"), result.ImportedCount, fileName);

        // A clean import ends with the status line; the report dialog opens only for issues or an
        // abort.
        if (!result.HasIssues && !result.Aborted)
        {
            return;
        }

        await ConfirmDialog.ShowAsync(
            this,
            Loc.T("DataImport.Report.Title"),
            string.Join("\n", BuildImportReportLines(result)),
            null,
            Loc.T("Dialog.Ok"));
    }
}
