using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Save / Open / New for the design, backed by <c>.obtaren</c> containers with plain JSON project files as the alternative.
/// File writes are atomic by default, and every failure is reported through the view model with its context rather than as a bare exception.
/// </summary>
public sealed partial class ProjectFileService
{
    private readonly DesignBuilderViewModel vm;

    public ProjectFileService(DesignBuilderViewModel vm)
    {
        this.vm = vm;
        Loader = DefaultLoadAsync;
    }

    /// <summary>Opens a save-file picker; returns the chosen path, or null if cancelled.</summary>
    public Func<Task<string?>> SaveAsPicker { get; set; } = static () => Task.FromResult<string?>(null);

    /// <summary>Opens an open-file picker; returns the chosen path, or null if cancelled.</summary>
    public Func<Task<string?>> OpenPicker { get; set; } = static () => Task.FromResult<string?>(null);

    /// <summary>Opens the picker for the legacy JSON export; null if cancelled.</summary>
    public Func<Task<string?>> LegacyExportPicker { get; set; } = static () => Task.FromResult<string?>(null);

    /// <summary>Writes the JSON text at a path. Atomic by default; tests substitute an in-memory sink and inject failures here.</summary>
    public Func<string, string, Task> Writer { get; set; } = AtomicFileWriter.WriteAllTextAsync;

    /// <summary>Writes container bytes (atomically by default). Separate to preserve legacy Writer compatibility.</summary>
    public Func<string, byte[], Task> ContainerWriter { get; set; } = AtomicFileWriter.WriteAllBytesAsync;

    /// <summary>Applies any pending canvas edit and reports whether the save may proceed — validation gates persistence.</summary>
    public Func<Task<bool>> SaveAllowed { get; set; } = static () => Task.FromResult(true);

    /// <summary>Asks what to do with unsaved changes. The desktop shell shows a real three-way dialog.</summary>
    public Func<Task<UnsavedChangesChoice>> UnsavedChangesPrompt { get; set; } =
        static () => Task.FromResult(UnsavedChangesChoice.Discard);

    /// <summary>Reads the recent-files list.</summary>
    public Func<System.Collections.Generic.IReadOnlyList<string>> RecentFilesReader { get; set; } =
        static () => System.Array.Empty<string>();

    /// <summary>Loads a project file into the view model. Defaults to <see cref="DefaultLoadAsync"/>; the shell can override this to add the project recovery fallback. Never throws — a failure is reported through the view model.</summary>
    public Func<string, Task<bool>> Loader { get; set; }

    /// <summary>Notifies the window about a file that just opened or saved, so the MRU list is recorded.</summary>
    public Action<string>? RecentFileAdded { get; set; }

    /// <summary>Notifies the window that the MRU list has been cleared.</summary>
    public Action? RecentFilesCleared { get; set; }

    /// <summary>
    /// Saves to the current path, or asks for one first when the design is untitled.
    /// Returns true only when the file actually reached disk: a cancelled picker, a failed write, or a validation-blocked canvas edit all return
    /// <c>false</c> and all leave the design dirty and the path unchanged.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        // SaveAllowed is checked first so a pending canvas edit is applied or rejected before
        // anything is serialized; a rejected edit ends the save with nothing written.
        if (!await SaveAllowed().ConfigureAwait(true))
        {
            return false;
        }

        var path = vm.CurrentProjectPath;
        // An empty path counts as untitled, the same as null, and goes through the picker.
        return path is { Length: > 0 } ? await WriteAsync(path).ConfigureAwait(true) : await PickAndWriteAsync().ConfigureAwait(true);
    }

    /// <summary>Saves to a freshly chosen path (File > Save As). Returns false if the picker was cancelled or the write failed.</summary>
    public async Task<bool> SaveAsAsync()
    {
        if (!await SaveAllowed().ConfigureAwait(true))
        {
            return false;
        }

        return await PickAndWriteAsync().ConfigureAwait(true);
    }

    private async Task<bool> PickAndWriteAsync()
    {
        var path = await SaveAsPicker().ConfigureAwait(true);
        return path is { Length: > 0 } && await WriteAsync(path).ConfigureAwait(true);
    }

    /// <summary>
    /// Opens a chosen file, replacing the design. Returns false when the picker is cancelled, the user
    /// keeps their unsaved work, or the loader reports that the file cannot be read /
    /// parsed.
    /// </summary>
    public async Task<bool> OpenAsync()
    {
        if (!await ConfirmDiscardAsync().ConfigureAwait(true))
        {
            return false;
        }

        var path = await OpenPicker().ConfigureAwait(true);
        // The discard guard runs before the picker, so cancelling the picker after choosing
        // Discard has already dropped nothing, because the design is untouched until a load
        // succeeds.
        return path is { Length: > 0 } && await LoadAsync(path).ConfigureAwait(true);
    }

    /// <summary>Opens a specific path (drag-and-drop, or the recent-files list). Same dirty guard and load as <see cref="OpenAsync"/>.</summary>
    [RelayCommand]
    public async Task<bool> OpenPathAsync(string path)
    {
        bool ok = await ConfirmDiscardAsync().ConfigureAwait(true);
        return ok && await LoadAsync(path).ConfigureAwait(true);
    }

    /// <summary>Starts a new, untitled canvas after the unsaved-change guard.</summary>
    public async Task<bool> NewAsync()
    {
        if (!await ConfirmDiscardAsync().ConfigureAwait(true))
        {
            return false;
        }

        vm.ResetToNewProject();
        return true;
    }

    /// <summary>Asks whether unsaved work may be dropped. True = proceed, false = cancel the pending operation.</summary>
    public async Task<bool> ConfirmDiscardAsync()
    {
        if (!vm.IsDirty)
        {
            return true;
        }

        UnsavedChangesChoice choice = await UnsavedChangesPrompt().ConfigureAwait(true);
        // Choosing Save proceeds only if the save reaches disk; a cancelled save-as or a failed
        // write cancels the pending operation. Any other choice, such as cancel, also returns
        // false.
        return choice switch
        {
            UnsavedChangesChoice.Save => await SaveAsync().ConfigureAwait(true),
            UnsavedChangesChoice.Discard => true,
            _ => false,
        };
    }

    /// <summary>Clears the remembered project paths.</summary>
    public void ClearRecentFiles()
    {
        RecentFilesCleared?.Invoke();
        // The list is re-read after clearing so the menu shows the cleared state from the reader
        // rather than from a cached copy.
        RefreshRecentFiles();
    }

    /// <summary>Refreshes the menu-facing recent-files list.</summary>
    public void RefreshRecentFiles()
        => vm.SetRecentFiles(RecentFilesReader());

    /// <summary>
    /// Loads through the injectable <see cref="Loader"/>, then applies the path bookkeeping. If the loader reports failure, no
    /// bookkeeping is done.
    /// </summary>
    private async Task<bool> LoadAsync(string path)
    {
        if (!await Loader(path).ConfigureAwait(true))
        {
            return false;
        }

        // The loaded file becomes the current path, so an immediate Save writes back to the same
        // file; the loader leaves the design clean, or unsaved when it took a recovered auto-save.
        vm.CurrentProjectPath = path;
        Remember(path);
        return true;
    }

    /// <summary>
    /// Exports the legacy raw-JSON payload on demand (for legacy workflows). User selects path; atomic write.
    /// Returns false on cancel or I/O failure.
    /// </summary>
    public async Task<bool> ExportLegacyJsonAsync()
    {
        if (!await SaveAllowed().ConfigureAwait(true))
        {
            return false;
        }

        var path = await LegacyExportPicker().ConfigureAwait(true);
        // A cancelled or empty path ends the export without writing anything.
        if (path is null || path.Length <= 0)
        {
            return false;
        }

        try
        {
            await Writer(path, vm.SaveProjectJson()).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            vm.ReportError(ex, UserErrorContext.SaveProject);
            return false;
        }

        // The export leaves the current project path and the dirty state unchanged.
        vm.NotifyDesignExported(path);
        vm.StatusMessage = Localization.Loc.T("Msg.Saved");
        vm.StatusIsError = false;
        return true;
    }

    /// <summary>
    /// Serializes and writes; returns whether the file actually reached
    /// disk.
    /// Serialization and I/O are both guarded.
    /// </summary>
    private async Task<bool> WriteAsync(string path)
    {
        // The extension decides the format: container paths get the binary container and any other
        // path gets plain JSON, through separate writers.
        bool useContainer = DoeProjectContainer.IsContainerPath(path);
        ProjectContainerPayload? payload = null;
        try
        {
            if (useContainer)
            {
                // Build the complete container bytes before touching the disk.
                payload = vm.BuildProjectContainer(path);
                await ContainerWriter(path, payload.Bytes).ConfigureAwait(true);
            }
            else
            {
                await Writer(path, vm.SaveProjectJson()).ConfigureAwait(true);
            }

        }
        catch (Exception ex)
        {
            vm.ReportError(ex, UserErrorContext.SaveProject);
            return false;
        }

        // The design is marked saved only after the write has returned, so a failed write keeps it
        // dirty and keeps the old path.
        vm.MarkSaved(path, Localization.Loc.T("Msg.Saved"));
        if (payload is not null)
        {
            vm.NotifyContainerSaved(path, payload);
        }
        else
        {
            vm.NotifyProjectSaved(path);
        }

        Remember(path);
        return true;
    }

    private void Remember(string path)
    {
        // Without a subscriber nothing records the path, so the list is not refreshed either.
        if (RecentFileAdded is null)
        {
            return;
        }

        RecentFileAdded(path);
        RefreshRecentFiles();
    }

    /// <summary>
    /// Headless default: project recovery belongs to the desktop shell;
    /// a bare load failure is reported and returns false.
    /// </summary>
    private async Task<bool> DefaultLoadAsync(string path)
    {
        try
        {
            // Any read or parse failure is reported with the load context and returns false.
            // LoadAsync then skips MarkSaved, so the current path stays as it was.
            var content = await ProjectFile.ReadAsync(path).ConfigureAwait(true);
            vm.LoadProjectJson(content.Json, path, content.AuditLines);
            return true;
        }
        catch (Exception ex)
        {
            vm.ReportError(ex, UserErrorContext.LoadProject);
            return false;
        }
    }
}
