using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Output.Builders;
using ObtaRen.Core.Audit;
using ObtaRen.Core.Import;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// What the window's menus and the file service ask of the builder: audit trail, project
/// information, containers, definition, report, CSV exports and the imports.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    private static readonly string AppVersion =
        typeof(DesignBuilderViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>The hash of the project the shown results were computed from; null when nothing was evaluated.</summary>
    private string? _evaluatedProjectHash;

    public AuditTrailRecorder Audit { get; } = new() { AppVersion = AppVersion };

    /// <summary>The imported data table and its columns, waiting for the column roles.</summary>
    public TabularTable? ImportedTable { get; private set; }

    public ObservableCollection<DerivedColumnVm> ImportedColumns { get; } = new();

    /// <summary>The factor settings shown beside the profiler.</summary>
    public ObservableCollection<ProfilerSettingRowVm> ProfilerSettings { get; } = new();

    public ProjectMeta ProjectMetadata
    {
        get
        {
            if (_project.Meta is null)
            {
                var now = DateTime.UtcNow;
                var id = Guid.TryParse(_project.ProjectId, out var g) ? g : Guid.NewGuid();
                _project = _project with
                {
                    Meta = new ProjectMeta(now, now, Environment.UserName, Environment.UserName, AppVersion,
                        DoeProjectSerializer.CurrentVersion, id),
                };
            }
            return _project.Meta!;
        }
    }

    public string ComputeProjectHash() => DoeProjectSerializer.ComputeIntegrityHash(_project);

    public AuditVerificationResult VerifyAuditTrail()
        => AuditVerifier.Verify(Audit.Entries, Audit.Entries.Count == 0 ? null : ComputeProjectHash(), Audit.MalformedLineCount);

    /// <summary>True when results are shown that were computed from an earlier state of the project.</summary>
    public bool HasStaleResults => _evaluatedProjectHash is not null && _evaluatedProjectHash != ComputeProjectHash();

    public string StaleExportWarning => Loc.T("Stale.Export.Message");

    /// <summary>The container bytes for <paramref name="path"/>, with the save entry of the audit trail (appended once written).</summary>
    public ProjectContainerPayload BuildProjectContainer(string path)
    {
        string after = ComputeProjectHash();
        var entry = Audit.Make("Save", Path.GetFileName(path), Audit.LastAfterHash ?? string.Empty, after);
        var lines = Audit.ToJsonLines().Append(AuditTrailSerializer.ToJsonLine(entry));
        var bytes = DoeProjectContainer.Write(SaveProjectJson(), lines, Audit.User, AppVersion, ProjectMetadata.CreatedUtc);
        return new ProjectContainerPayload(bytes, entry);
    }

    public void NotifyContainerSaved(string path, ProjectContainerPayload payload)
    {
        Audit.Append(payload.SaveEntry);
        Audit.MarkContainerWritten(path);
    }

    public void NotifyProjectSaved(string path)
        => Audit.Append("Save", Path.GetFileName(path), Audit.LastAfterHash ?? string.Empty, ComputeProjectHash());

    /// <summary>The experiment's definition (factors, responses, settings) without runs or results.</summary>
    public string BuildDefinitionJson() => DoeProjectSerializer.Save(_project with
    {
        DesignCoded = null, SimulatedResponseNames = null, SimulatedValues = null, RunKinds = null,
        ConfirmationRuns = null, RunGroups = null, RunSubgroups = null, RunAddedAt = null,
        RunExclusions = null, CellExclusions = null, UndoHistory = null,
    });

    /// <summary>The simulated response table as CSV, or null with a status message before a simulation ran.</summary>
    public string? BuildSimulationTableCsv() => HasSimulatorResult ? BuildCsv() : NoResult("Msg.NoSimulation");

    public string? BuildGridSimulationTableCsv() => HasGridResult ? BuildCsv() : NoResult("Msg.NoSimulation");

    /// <summary>The prediction equations as a workbook, or null with a status message before a model was fitted.</summary>
    public byte[]? BuildPredictionWorkbook() => _analysisWorkbook?.Invoke() ?? NoResult<byte[]>("Msg.NoModel");

    /// <summary>Set by the analysis once it holds fitted models.</summary>
    private Func<byte[]?>? _analysisWorkbook;

    public static string BuildReportFooter()
        => string.Format(CultureInfo.InvariantCulture, "ObtaRen {0} · {1:yyyy-MM-dd}", AppVersion, DateTime.Now);

    /// <summary>The report: the design table of the current project.</summary>
    public ReportModel BuildFullReport()
    {
        var builder = new OutputDocumentBuilder(Loc.T("Report.Title"));
        builder.Group(Loc.T("Main.DesignTable"), level: 1, useCard: false, configure: g =>
        {
            g.Param(Loc.T("Main.DesignKind"), _project.Config.DesignKind);
            g.TableHeader(ColumnHeaders.ToArray());
            foreach (var row in DesignRows)
                g.TableRow(null, row.Cells.Select(c => (object)(Convert.ToString(c, CultureInfo.CurrentCulture) ?? string.Empty)).ToArray());
        });
        return new ReportModel(builder.Build(), []);
    }

    public string BuildReportMarkdown()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# " + Loc.T("Report.Title")).AppendLine();
        sb.AppendLine("## " + Loc.T("Main.DesignTable")).AppendLine();
        sb.AppendLine(Loc.T("Main.DesignKind") + ": " + _project.Config.DesignKind).AppendLine();
        sb.AppendLine("| " + string.Join(" | ", ColumnHeaders) + " |");
        sb.AppendLine("|" + string.Concat(Enumerable.Repeat("---|", ColumnHeaders.Count)));
        foreach (var row in DesignRows)
            sb.AppendLine("| " + string.Join(" | ", row.Cells.Select(c => Convert.ToString(c, CultureInfo.CurrentCulture))) + " |");
        return sb.ToString();
    }

    /// <summary>Asked by the "design incompatible" dialog: switch the design to an optimal one, which is then generated.</summary>
    public void SwitchToOptimalAndGenerate()
    {
        if (!LicenseAllows(LicenseManager.Status.CanCreateDesigns)) return;
        SelectedDesignKind = DesignKindRegistry.For(Core.Design.DesignKind.Optimal);
        Generate();
    }

    /// <summary>
    /// The licence gate of the compute and design actions: a refused action raises
    /// <see cref="LicenseActionBlocked"/>, which the window answers with the licence flow.
    /// </summary>
    private bool LicenseAllows(bool allowed)
    {
        if (allowed) return true;
        LicenseActionBlocked?.Invoke(this, new LicenseBlockedEventArgs(Loc.T("License.Viewer.ComputeBlocked")));
        return false;
    }

    /// <summary>Takes an imported table: its columns wait for the user's roles (factor, response, ignore).</summary>
    public void TakeImportedTable(TabularTable table)
    {
        ImportedTable = table;
        ImportedColumns.Clear();
        foreach (var profile in DesignFromTable.Profile(table)) ImportedColumns.Add(new DerivedColumnVm(profile));
        IsStartScreenVisible = false;
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.TableImported"), table.Rows.Count, table.Headers.Count);
        StatusIsError = false;
    }

    /// <summary>The response columns of the data store that measurements can fill.</summary>
    public IReadOnlyList<(int Index, string Name)> ImportTargetColumns()
    {
        if (DataStore is null) return [];
        var responses = new HashSet<string>(_project.Responses.Select(r => r.Name), StringComparer.Ordinal);
        return Enumerable.Range(0, DataStore.ColumnCount)
            .Select(i => (Index: i, Name: DataStore.GetColumnName(i)))
            .Where(c => responses.Contains(c.Name))
            .ToList();
    }

    public MeasurementImportResult ApplyMeasurementImport(TabularTable table, MeasurementImportPlan plan)
    {
        var result = MeasurementImporter.Apply(DataStore!, table, plan);
        IsDirty = true;
        return result;
    }

    private string? NoResult(string key) => NoResult<string>(key);

    private T? NoResult<T>(string key) where T : class
    {
        StatusMessage = Loc.T(key);
        StatusIsError = true;
        return null;
    }

    /// <summary>One factor setting of the profiler: natural value (editable), coded value.</summary>
    public sealed partial class ProfilerSettingRowVm : ObservableObject
    {
        private readonly Action<int, double> _commit;

        public ProfilerSettingRowVm(int index, string name, double natural, double coded, bool canEdit, Action<int, double> commit)
        {
            Index = index;
            Name = name;
            _natural = natural.ToString(CultureInfo.CurrentCulture);
            Coded = coded;
            CanEdit = canEdit;
            _commit = commit;
        }

        public int Index { get; }

        public string Name { get; }

        public double Coded { get; }

        public bool CanEdit { get; }

        [ObservableProperty] private string _natural;

        /// <summary>Hands the typed value to the profiler when it reads as a number.</summary>
        [RelayCommand]
        private void Commit()
        {
            if (double.TryParse(Natural, NumberStyles.Float, CultureInfo.CurrentCulture, out var value)) _commit(Index, value);
        }
    }
}
