/*
 * Menu handlers and helpers for the main window. They turn a measurement import result into report
 * text, offer auto-save recovery when a project loads, and send menu clicks for the audit trail,
 * self-test, support report, report export, Excel export and project info to dialogs and the view
 * model. Most handlers stop early when _vm is null and pass exceptions from view-model or export
 * work to ShowError with a context. Report export asks for confirmation when results are stale,
 * then picks Markdown, DOCX or PDF from the extension of the chosen file. A one-shot
 * PropertyChanged subscription starts onboarding once the start screen is hidden.
 */
using System.Text.Json;
using System.ComponentModel;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.Settings;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views.Dialogs;
using System.IO;
using ObtaRen.Desktop.Errors;
using Avalonia.Input;
using ObtaRen.Core.Import;
using ObtaRen.Core.Report;
using Dortetro.Output.Export;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Platform.Storage;


namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Übersetzt das Ergebnis eines Messwert-Imports in die Zeilen des
    /// Import-Berichts: Anzahl übernommener Werte, zugeordnete Zeilen,
    /// übersprungene Konflikte und je Problemart die betroffenen Quellzeilen.
    /// </summary>
    private static List<string> BuildImportReportLines(MeasurementImportResult result)
    {
        var ci = CultureInfo.CurrentCulture;
        var lines = new List<string>();

        // An aborted import replaces the imported-count line, but the rows line, conflicts and
        // issue lines are still added afterwards.
        if (result.Aborted)
        {
            lines.Add(Loc.T("DataImport.Report.Aborted"));
        }
        else
        {
            lines.Add(string.Format(ci, Loc.T("DataImport.Report.Imported"),
                result.ImportedCount));
            if (result.ImportedCount == 0)
            {
                lines.Add(Loc.T("DataImport.Report.NothingToDo"));
            }
        }

        // The second argument is the total row count. For example, 40 matched and 5 unmatched rows
        // format with 40 and 45.
        lines.Add(string.Format(ci, Loc.T("DataImport.Report.Rows"),
            result.MatchedRows, result.MatchedRows + result.UnmatchedRows));

        if (result.SkippedConflicts > 0)
        {
            lines.Add(string.Format(ci, Loc.T("DataImport.Report.SkippedConflicts"),
                result.SkippedConflicts));
        }

        // These calls fix the order of the issue lines in the report, and a kind with no issues
        // adds nothing. Both date-unparsable and outside-window issues use the Unmatched key, so
        // each kind gets its own line with its own count.
        AddIssueLine(lines, result, ImportIssueKind.NotParsable, "DataImport.Report.NotParsable");
        AddIssueLine(lines, result, ImportIssueKind.DateParsedWithProbableSwap, "DataImport.Report.Dates");
        AddIssueLine(lines, result, ImportIssueKind.DateUnparsable, "DataImport.Report.Unmatched");
        AddIssueLine(lines, result, ImportIssueKind.DateOutsideBatchWindow, "DataImport.Report.Unmatched");
        AddIssueLine(lines, result, ImportIssueKind.DuplicateRunId, "DataImport.Report.Duplicates");

        return lines;
    }

    /// <summary>
    /// Fügt eine Berichtszeile für eine Problemart hinzu: Anzahl der Meldungen
    /// und die ersten acht betroffenen Quellzeilen, der Rest nur gezählt.
    /// </summary>
    private static void AddIssueLine(List<string> lines, MeasurementImportResult result,
        ImportIssueKind kind, string messageKey)
    {
        var ci = CultureInfo.CurrentCulture;
        var issues = result.Issues.Where(i => i.Kind == kind).ToList();
        if (issues.Count == 0) return;

        var sourceLines = issues.Select(i => i.SourceLine).Distinct().OrderBy(n => n).ToList();
        var shown = string.Join(", ", sourceLines.Take(MaxReportedLines).Select(n => n.ToString(ci)));
        // Only the first MaxReportedLines numbers are listed. The More text gets the number left
        // over, so MaxReportedLines + 4 lines append a suffix formatted with 4.
        if (sourceLines.Count > MaxReportedLines)
        {
            shown = shown + " " + string.Format(ci, Loc.T("DataImport.Report.More"),
                sourceLines.Count - MaxReportedLines);
        }

        // The message key is formatted with the issue count first and the joined line list second.
        lines.Add(string.Format(ci, Loc.T(messageKey), issues.Count, shown));
    }

    /// <summary>
    /// Returns the JSON to load. This is the file's own json unless a newer auto-save exists, the
    /// operator chooses to recover it, and it reads back successfully.
    /// </summary>
    private async System.Threading.Tasks.Task<string> OfferAutoSaveRecoveryAsync(
        string projectId, string localPath, string json)
    {
        if (_vm is null) return json;
        try
        {
            var recovery = _vm.AutoSave.FindLatestAutoSave(projectId);
            // Compares UTC write times. An auto-save that is no newer than the local file is
            // ignored without asking.
            if (recovery is null || recovery.LastWriteUtc <= File.GetLastWriteTimeUtc(localPath)) return json;
            // Nie still: der Bediener bestätigt, dass der jüngere Entwurf
            // das Projekt ersetzt.
            if (!await ConfirmDialog.ShowAsync(
                    this,
                    Loc.T("AutoSave.RecoverTitle"),
                    Loc.T("AutoSave.RecoverMessage"),
                    Loc.T("AutoSave.Recover"),
                    Loc.T("AutoSave.KeepFile")))
            {
                return json;
            }
            // A null read counts as a corrupt draft: the operator is told, and the file's json is
            // used.
            var recovered = _vm.AutoSave.TryReadAutoSave(recovery.Path);
            if (recovered is null)
            {
                await ConfirmDialog.ShowAsync(
                    this, Loc.T("AutoSave.CorruptTitle"), Loc.T("AutoSave.CorruptMessage"), null, Loc.T("Dialog.Ok"));
                return json;
            }
            return recovered;
        }
        catch (Exception)
        {
            return json; // Recovery ist beste Praxis, nie Pflicht.
        }
    }

    private async void OnAuditViewClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The audit trail opens as a modal dialog owned by this window.
        var dialog = new AuditTrailDialog(_vm);
        await dialog.ShowDialog(this);
    }

    private async void OnAuditVerifyClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        string message;
        try
        {
            // A verification failure that throws shows an unexpected-error message, and no result
            // dialog appears.
            message = AuditMessages.Describe(_vm.VerifyAuditTrail(), _vm.Audit);
        }
        catch (Exception ex)
        {
            ShowError(ex, UserErrorContext.Unexpected);
            return;
        }

        // A null confirm label leaves only the OK button, so the dialog is purely informational.
        await ConfirmDialog.ShowAsync(
            this, Loc.T("Audit.Verify.Title"), message, null, Loc.T("Dialog.Ok"));
    }

    private async void OnOqSelfTestClick(object? sender, RoutedEventArgs e)
    {
        await OqSelfTestDialog.ShowAsync(this);
    }

    private async void OnSupportReportClick(object? sender, RoutedEventArgs e)
    {
        // The project path is null when there is no view model, and the support dialog still
        // opens.
        await SupportReportDialog.ShowAsync(this, _vm?.CurrentProjectPath);
    }

    private async void OnReportClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Nie still exportieren: sind die Ergebnisse veraltet, gibt der
        // Bediener den Bericht nur nach ausdrücklicher Bestätigung aus.
        if (_vm.HasStaleResults
            && !await ConfirmDialog.ShowAsync(
                this,
                Loc.T("Stale.Export.Title"),
                _vm.StaleExportWarning,
                Loc.T("Stale.Export.Continue"),
                Loc.T("Stale.Export.Cancel")))
        {
            return;
        }
        // Bericht mit allen Ergebnistabellen und Diagrammen – PDF, Word oder
        // Markdown, je nach im Dateidialog gewähltem Format.
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Report.ExportTitle"),
            SuggestedFileName = "bericht.pdf",
            DefaultExtension = "pdf",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } },
                new FilePickerFileType("Word (DOCX)") { Patterns = new[] { "*.docx" } },
                new FilePickerFileType("Markdown") { Patterns = new[] { "*.md" } }
            }
        });
        // A cancelled save picker ends the export without writing anything.
        if (file is null) return;
        try
        {
            // Dateiname-Erweiterung entscheidet das Format.
            if (file.Name.EndsWith(".md", StringComparison.OrdinalIgnoreCase))
            {
                await SafeStorageWriter.WriteTextAsync(file, _vm.BuildReportMarkdown());
                // Markdown carries the report's text and tables, its plots by title only, so it
                // returns before the plots are rendered.
                return;
            }
            // PDF and DOCX need the full model, and its plots are rendered to images that go to
            // the exporter with the document.
            var model = _vm.BuildFullReport();
            var images = ReportPlotRenderer.Render(model.Plots);
            var exportOptions = ExportOptions.WithCurrentCulture();
            var footer = DesignBuilderViewModel.BuildReportFooter();
            // Any name not ending in .docx, including .pdf and other extensions, is exported as
            // PDF.
            var data = file.Name.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)
                ? (IReportExporter)new DocxReportExporter()
                : new PdfReportExporter();
            var bytes = data.Export(
                model.Document, exportOptions, images, footer,
                Loc.T("Report.HashLabel"),
                _vm.SelectedReportPaper);
            // Bytes are written only after export has fully succeeded. A failure in model
            // building, plot rendering, export or writing goes to ShowError with the ExportReport
            // context.
            await SafeStorageWriter.WriteBytesAsync(file, bytes);
        }
        catch (Exception ex)
        {
            ShowError(ex, UserErrorContext.ExportReport);
        }
    }

    private async void OnEquationExcelClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // The workbook is built before the picker opens, so a null result ends the click without
        // showing any file dialog.
        var xlsx = _vm.BuildPredictionWorkbook();
        if (xlsx is null) return;

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Export.Xlsx.Dialog"),
            SuggestedFileName = Loc.T("Export.Xlsx.File"),
            DefaultExtension = "xlsx",
            FileTypeChoices = new[] { new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx" } } }
        });
        if (file is null) return;
        try
        {
            await SafeStorageWriter.WriteBytesAsync(file, xlsx);
        }
        catch (Exception ex)
        {
            // Write failures use the same error context as report export.
            ShowError(ex, UserErrorContext.ExportReport);
        }
    }

    private async void OnProjectInfoClick(object? sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        var meta = _vm.ProjectMetadata;
        // The invariant culture keeps timestamps and the schema version independent of the UI
        // language.
        var inv = CultureInfo.InvariantCulture;
        string hash;
        try
        {
            // The hash is computed before the dialog opens, and a failure shows an error instead
            // of the dialog.
            hash = _vm.ComputeProjectHash();
        }
        catch (Exception ex)
        {
            ShowError(ex, UserErrorContext.Unexpected);
            return;
        }
        // Rows are label/value pairs shown in this order, with the project id in hyphenated D
        // format.
        await ProjectInfoDialog.ShowAsync(
            this,
            Loc.T("ProjectInfo.Title"),
            Loc.T("ProjectInfo.Close"),
            [
                (Loc.T("ProjectInfo.ProjectId"), meta.ProjectId.ToString("D")),
                (Loc.T("ProjectInfo.Created"), meta.CreatedUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", inv)),
                (Loc.T("ProjectInfo.CreatedBy"), meta.CreatedByUser),
                (Loc.T("ProjectInfo.Modified"), meta.LastModifiedUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", inv)),
                (Loc.T("ProjectInfo.ModifiedBy"), meta.LastModifiedByUser),
                (Loc.T("ProjectInfo.AppVersion"), meta.AppVersion),
                (Loc.T("ProjectInfo.SchemaVersion"), meta.SchemaVersion.ToString(inv)),
                (Loc.T("ProjectInfo.Hash"), hash)
            ]);
    }

    /// <summary>
    /// Profiler-Zellen bestätigen ihren Wert beim Verlassen – nicht bei jedem
    /// Tastendruck, sonst würde der Zustand bei jeder halben Zahl neu gesetzt.
    /// </summary>
    private void ProfilerSettingCommitted(object? sender, RoutedEventArgs e)
    {
        // Only controls whose DataContext is a profiler setting row commit, and any other sender
        // is ignored.
        if (sender is Control { DataContext: DesignBuilderViewModel.ProfilerSettingRowVm row })
        {
            row.CommitCommand.Execute(null);
        }
    }

    /// <summary>
    /// Startet die Einführung beim ersten Programmstart genau einmal, sobald
    /// der Startbildschirm verlassen wird.
    /// </summary>
    private void OnStartScreenVisibilityChanged(object? sender, PropertyChangedEventArgs e) {
            // Every property change reaches this handler, so it reacts only to
            // IsStartScreenVisible.
            if (e.PropertyName == "IsStartScreenVisible")
            {
                var vm2 = _vm;
                if (vm2 is { IsStartScreenVisible: false })
                {
                    // Unsubscribing before onboarding starts makes this one-shot: later visibility
                    // changes no longer trigger it.
                    _vm.PropertyChanged -= OnStartScreenVisibilityChanged;
                    StartOnboardingIfFirstRun();
                }
            }
        }

    /// <summary>
    /// Built on first access by serializing a fresh DesignBuilderViewModel and loading the JSON
    /// back to take its Config, then cached for every later use.
    /// </summary>
    private static readonly Lazy<DesignConfig> DefaultDesignConfig =
        new(() => DoeProjectSerializer.Load(new DesignBuilderViewModel().SaveProjectJson()).Config);
}
