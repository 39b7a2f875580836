using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;
using ObtaRen.Core.Audit;
using ObtaRen.Core.Export;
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

    public string ComputeProjectHash()
    {
        TakeTableValues();
        return DoeProjectSerializer.ComputeIntegrityHash(_project);
    }

    public AuditVerificationResult VerifyAuditTrail()
        => AuditVerifier.Verify(Audit.Entries, Audit.Entries.Count == 0 ? null : ComputeProjectHash(), Audit.MalformedLineCount);

    /// <summary>True when results are shown that were computed from an earlier state of the project.</summary>
    public bool HasStaleResults => _evaluatedProjectHash is not null && _evaluatedProjectHash != ResultsHash();

    public string StaleExportWarning => Loc.T("Stale.Export.Message");

    /// <summary>The container bytes for <paramref name="path"/>, with the save entry of the audit trail (appended once written).</summary>
    public ProjectContainerPayload BuildProjectContainer(string path)
    {
        // The JSON first: it stamps the modified time, which the hash of the saved state covers.
        string json = SaveProjectJson();
        string after = ComputeProjectHash();
        var entry = Audit.Make("Save", Path.GetFileName(path), Audit.LastAfterHash ?? string.Empty, after);
        var lines = Audit.ToJsonLines().Append(AuditTrailSerializer.ToJsonLine(entry));
        var bytes = DoeProjectContainer.Write(json, lines, Audit.User, AppVersion, ProjectMetadata.CreatedUtc);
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
    public string? BuildSimulationTableCsv()
        => HasSimulatorResult && _simulationTable is { } table ? SimulationCsv(table) : NoResult("Msg.NoSimulation");

    public string? BuildGridSimulationTableCsv()
        => HasGridResult && _gridSimulationTable is { } table ? GridSimulationCsv(table) : NoResult("Msg.NoSimulation");

    /// <summary>
    /// The prediction equations of the fitted responses (the GLM ones aside) as a workbook, or null
    /// with a status message before a model was fitted.
    /// </summary>
    public byte[]? BuildPredictionWorkbook()
    {
        var fitted = AnalysisResponses.Where(r => r.Fit is not null).ToList();
        if (fitted.Count == 0) return NoResult<byte[]>("Msg.NoModel");
        var factors = BuildFactorList();
        return PredictionWorkbook.Build(factors, AnalysisModel(factors),
            fitted.Select(r => new PredictionResponse(r.Name, r.Fit!.Coefficients.Select(c => c.Estimate).ToList(), r.Transform)).ToList());
    }

    public static string BuildReportFooter()
        => string.Format(CultureInfo.InvariantCulture, "ObtaRen {0} · {1:yyyy-MM-dd}", AppVersion, DateTime.Now);

    /// <summary>
    /// The report: contents, design, run sheet, measured responses, excluded runs, the model of
    /// each evaluated response with its residual plots, the optimum, confirmation runs and validation.
    /// </summary>
    public ReportModel BuildFullReport()
    {
        var ci = CultureInfo.CurrentCulture;
        var l = DoeReportLabels.Default;
        var design = _design.LastDesign?.Design;
        var fitted = AnalysisResponses.Where(r => r.Fit is not null).ToList();
        var sections = new List<(string Title, Action<OutputDocumentBuilder> Write)>
        {
            (l.DesignSection, g => WriteDesignSection(g, _project, l, ci)),
        };
        // The run sheet lists every run of the design, so it reads the responses of all runs.
        if (design is not null)
            sections.Add((Loc.T("Report.RunSheet"), g => WriteRunSheetSection(g, _analysisData is { } all ? all with { Data = all.FullData } : null, design, l, ci)));
        if (design is not null && _analysisData is { } data)
            sections.Add((l.ResponsesSection, g => WriteResponseDataSection(g, data, design, l, ci)));
        if (_project.RunExclusions is { Count: > 0 } exclusions)
            sections.Add((l.ExclusionsSection, g => WriteExclusionsSection(g, exclusions, l, ci)));
        foreach (var response in fitted)
            sections.Add((l.EvaluationSection + " — " + response.Name, g => WriteModelFitSection(g, response.Fit!, response.Name, ci)));
        if (_analysis.LastOptimizationResult is not null || !string.IsNullOrWhiteSpace(OptimizeResultsText))
            sections.Add((l.OptimizationSection, g => WriteOptimizationSection(g, ci)));
        if (HasEvalResult)
            sections.Add((Loc.T("Report.Confirmation"), WriteConfirmationSection));
        if (HasValidation)
            sections.Add((Loc.T("Report.Validation"), WriteValidationSection));

        var builder = new OutputDocumentBuilder(Loc.T("Report.Title"));
        builder.Group(Loc.T("Report.Contents"), level: 1, configure: g => WriteTableOfContents(g, sections.Select(s => s.Title)));
        foreach (var (title, write) in sections)
            builder.Group(title, level: 1, configure: write);
        foreach (var response in fitted)
            builder.Group(Loc.T("Report.Diagnostics") + " — " + response.Name, level: 1, blockId: "report-diag-" + response.Name);
        var document = builder.Build();

        // The residual plots are queued for native rendering into their response's diagnostics group.
        var plots = new List<ReportPlotRequest>();
        foreach (var response in fitted)
        {
            var group = document.Blocks.OfType<GroupBlock>().First(b => b.BlockId == "report-diag-" + response.Name);
            if (response.ResidVsFitX is { } fit && response.ResidVsFitY is { } resid)
                AddReportPlot(plots, group, response, Loc.T("Report.Plot.ResidVsFit"), fit, resid, Loc.T("Report.Plot.Fitted"), Loc.T("Report.Plot.Residual"), referenceY: 0);
            if (response.QQTheoretical is { } theoretical && response.QQSample is { } sample)
                AddReportPlot(plots, group, response, Loc.T("Report.Plot.Qq"), theoretical, sample, Loc.T("Report.Plot.Theoretical"), Loc.T("Report.Plot.StdResidual"));
            if (response.ResidOrderX is { } order && response.ResidOrderY is { } residOrder)
                AddReportPlot(plots, group, response, Loc.T("Report.Plot.ResidVsOrder"), order, residOrder, Loc.T("Table.Run"), Loc.T("Report.Plot.Residual"), connectLine: true, referenceY: 0);
        }
        return new ReportModel(document, plots);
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
        SyncDataStore();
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
        TakeDataStore();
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
