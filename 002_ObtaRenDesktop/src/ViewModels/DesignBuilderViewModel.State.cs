using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Report;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The project the builder holds (its <see cref="DoeProject"/>, path and dirty flag), the start
/// screen, auto-save, onboarding and the events the window answers.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    private DoeProject _project;
    private readonly HashSet<int> _excludedRuns = new();

    public DesignBuilderViewModel()
        : this(new AutoSaveService(AutoSaveService.DefaultRoot, LoadAutoSaveOptions()))
    {
    }

    internal DesignBuilderViewModel(AutoSaveService autoSave)
    {
        AutoSave = autoSave;
        _project = NewProject();
        _powerInfo = string.Empty;
        _designModelHierarchyWarning = string.Empty;
        _statusMessage = Loc.T("Msg.Ready");
        _summary = string.Empty;
        _warningsText = string.Empty;
        _aliasText = string.Empty;
        _evalResultsText = string.Empty;
        _evalRobustnessText = string.Empty;
        _variantStatus = string.Empty;
        _cartesianXName = string.Empty;
        _cartesianYName = string.Empty;
        _busyMessage = string.Empty;
        _randomizationStatus = string.Empty;
        _augmentReport = string.Empty;
        _confirmationObservedText = string.Empty;
        _confirmationPredictionText = string.Empty;
        _confirmationSummaryText = string.Empty;
        _confirmationTableText = string.Empty;
        _modelSelEmptyHint = Loc.T("ModelSel.EmptyHint");
        _simulatorRows = new ObservableCollection<SimulatorFactorRow>();
        _simulatorResponseRows = new ObservableCollection<SimulatorResponseRow>();
        _simulatorDraws = 10000;
        _gridDrawsPerCell = 200;
        _selectedReportPaper = Settings.UserSettings.Load().ResolveReportPaperSize();
        _powerAlpha = 0.05;
        _powerTarget = 0.8;
        _powerEffectF2 = 0.35;
        _blocks = 1;
        _selectionAlpha = 0.1;
        _effectPowerAlpha = 0.05;
        _effectSignalToNoise = 2;
        _strategyValidationRuns = 4;
        _strategyCenterPoints = 3;
        _strategyScreeningDesign = Core.Evaluation.ScreeningStrategyDesign.FractionalFactorial;
        _strategyRsmDesign = Core.Evaluation.RsmStrategyDesign.CentralComposite;
        Onboarding = new OnboardingViewModel();
    }

    // ── Shell state ───────────────────────────────────────────────────────────
    [ObservableProperty] private bool _isStartScreenVisible;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private string? _currentProjectPath;
    [ObservableProperty] private ReportPaperSize _selectedReportPaper;

    public AutoSaveService AutoSave { get; }

    public OnboardingViewModel Onboarding { get; }

    /// <summary>The start screen's recent projects, newest first.</summary>
    public ObservableCollection<RecentFileItem> RecentFiles { get; } = new();

    /// <summary>The design table's headers; each row's Cells[i] stands under header i.</summary>
    public IReadOnlyList<string> ColumnHeaders { get; private set; } = [];

    /// <summary>The first of the table's response columns, the ones typed into (after the run, groups and factors).</summary>
    public int FirstResponseColumn => 1 + GroupColumnCount + DesignFactorSpecs(_project).Count();

    public ObservableCollection<DesignRowViewModel> DesignRows { get; } = new();

    /// <summary>Asks the window for the reason of an exclusion; null means cancelled.</summary>
    public Func<ExclusionReasonRequest, Task<string?>>? ExclusionReasonPrompt { get; set; }

    public event EventHandler? TableStructureChanged;

    public event EventHandler<DesignIncompatibleEventArgs>? DesignIncompatible;

    public event EventHandler<LargeDesignEventArgs>? LargeDesignConfirmationRequested;

    public event EventHandler<LicenseBlockedEventArgs>? LicenseActionBlocked;

    public bool HasExcludedRuns => _excludedRuns.Count > 0;

    public bool IsRunExcluded(int runIndex) => _excludedRuns.Contains(runIndex);

    partial void OnSelectedReportPaperChanged(ReportPaperSize value)
    {
        // The export reads the paper size from the user settings, so the menu choice is stored there.
        var settings = Settings.UserSettings.Load();
        settings.ReportPaperSize = value.ToString();
        settings.Save();
    }

    // ── Project state ─────────────────────────────────────────────────────────
    private static DoeProject NewProject() => new(
        DoeProjectSerializer.CurrentVersion, [], [],
        new DesignConfig("FullFactorial", "Rsm", "Linear", string.Empty, string.Empty, 2, "Rotatable", 0, 3,
            string.Empty, 0, 0, 0, "DOptimal", 0.0),
        ProjectId: Guid.NewGuid().ToString("N"));

    /// <summary>Starts an untitled, empty project and leaves the start screen.</summary>
    public void ResetToNewProject()
    {
        ApplyProject(NewProject());
        Audit.Reset();
        CurrentProjectPath = null;
        IsDirty = false;
        IsStartScreenVisible = false;
        StatusMessage = Loc.T("Msg.NewProject");
        StatusIsError = false;
    }

    /// <summary>The project as JSON signed with its integrity hash; the last-modified time and user become now and this user.</summary>
    public string SaveProjectJson()
    {
        TakeTableValues();
        _project = _project with { Meta = ProjectMetadata with { LastModifiedUtc = DateTime.UtcNow, LastModifiedByUser = Environment.UserName } };
        return DoeProjectSerializer.SaveSigned(_project);
    }

    /// <summary>
    /// Takes the responses typed into the design table into the project (an empty or unreadable
    /// cell stays empty); a change marks the project unsaved.
    /// </summary>
    public void TakeTableValues()
    {
        if (DesignRows.Count == 0) return;
        int first = FirstResponseColumn;
        var names = ColumnHeaders.Skip(first).ToList();
        var values = DesignRows.Select(row => names.Select((_, k) =>
            first + k < row.Cells.Length && CellValue(row.Cells[first + k]) is var v && !double.IsNaN(v) ? v : (double?)null).ToArray()).ToArray();
        var before = _project.SimulatedValues ?? [];
        bool same = before.Length == values.Length && before.Zip(values).All(p => p.First.SequenceEqual(p.Second));
        if (same || (_project.SimulatedValues is null && values.All(r => r.All(v => v is null)))) return;
        _project = _project with { SimulatedResponseNames = names, SimulatedValues = values };
        IsDirty = true;
    }

    /// <summary>Loads a project read from <paramref name="path"/> (the audit lines come with a container).</summary>
    public ProjectLoadResult LoadProjectJson(string json, string? path, IReadOnlyList<string>? auditLines = null)
    {
        var result = DoeProjectSerializer.LoadVerified(json);
        // A hash that no longer matches the content comes back as Invalid; the window warns on Tampered.
        if (result.Status is ProjectIntegrityStatus.Invalid) result = result with { Status = ProjectIntegrityStatus.Tampered };
        ApplyProject(result.Project);
        Audit.LoadFromLines(auditLines ?? [], path is not null && DoeProjectContainer.IsContainerPath(path) ? path : null);
        CurrentProjectPath = path;
        IsDirty = false;
        IsStartScreenVisible = false;
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.Loaded"), Path.GetFileName(path ?? string.Empty));
        StatusIsError = false;
        return result;
    }

    /// <summary>Takes over an imported definition as a new, untitled and unsaved project.</summary>
    public void LoadImportedProjectJson(string json)
    {
        ApplyProject(DoeProjectSerializer.Load(json) with { ProjectId = Guid.NewGuid().ToString("N") });
        CurrentProjectPath = null;
        IsDirty = true;
        IsStartScreenVisible = false;
    }

    public void MarkSaved(string path, string? message = null)
    {
        CurrentProjectPath = path;
        IsDirty = false;
        if (message is not null)
        {
            StatusMessage = message;
            StatusIsError = false;
        }
    }

    public void NotifyDesignExported(string fileName)
    {
        StatusMessage = string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.Exported"), fileName);
        StatusIsError = false;
    }

    public void SetRecentFiles(IReadOnlyList<string> paths)
    {
        RecentFiles.Clear();
        foreach (var path in paths) RecentFiles.Add(new RecentFileItem(path));
    }

    public void ReportError(Exception ex, UserErrorContext context)
    {
        StatusMessage = UserErrorPresenter.Describe(ex, context);
        StatusIsError = true;
    }

    /// <summary>Called by the window's timer: writes a snapshot when the project changed and the interval passed.</summary>
    public void AutoSaveTick()
    {
        TakeTableValues();
        if (!IsDirty || !AutoSave.IsDue(DateTime.UtcNow)) return;
        try { AutoSave.Save(_project.ProjectId, SaveProjectJson(), DateTime.UtcNow); }
        catch (Exception ex) { ReportError(ex, UserErrorContext.SaveProject); }
    }

    /// <summary>The design table as CSV (run, factors, responses), or null with a status message when there is none.</summary>
    public string? BuildCsv()
    {
        if (DesignRows.Count == 0)
        {
            StatusMessage = Loc.T("Msg.NoDesign");
            StatusIsError = true;
            return null;
        }
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", ColumnHeaders.Select(CsvCell)));
        foreach (var row in DesignRows)
            sb.AppendLine(string.Join(";", row.Cells.Select(c => CsvCell(Convert.ToString(c, ci) ?? string.Empty))));
        return sb.ToString();
    }

    private static string CsvCell(string text)
        => text.IndexOfAny([';', '"', '\n']) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;

    private void ApplyProject(DoeProject project)
    {
        _project = project;
        _excludedRuns.Clear();
        foreach (var exclusion in project.RunExclusions ?? []) _excludedRuns.Add(exclusion.RunIndex);
        FillDefinition(project);
        RestoreGeneration(project);
        _design.LastDesign = RestoredDesign(project);
        FillConfirmationRuns(project);
        // The results of the project shown before do not carry over.
        DetachResponseHandlers();
        AnalysisResponses.Clear();
        _transformChoices.Clear();
        RebuildManualTerms();
        UpdateProxyFromResponses();
        HasEvalResult = false;
        ClearOptimization();
        _evaluatedProjectHash = null;
        RebuildTable();
    }

    /// <summary>
    /// The design table (run, blocks or whole plots, design factors in natural units, responses)
    /// from the project's runs.
    /// </summary>
    private void RebuildTable()
    {
        var project = _project;
        var factors = DesignFactorSpecs(project).ToList();
        var headers = new List<string> { Loc.T("Table.Run") };
        headers.AddRange(GroupColumnHeaders());
        int first = headers.Count;
        headers.AddRange(factors.Select(f => f.Name));
        var responseNames = project.SimulatedResponseNames ?? project.Responses.Select(r => r.Name).ToList();
        headers.AddRange(responseNames);
        ColumnHeaders = headers;

        DesignRows.Clear();
        var coded = project.DesignCoded ?? [];
        // The settings show in natural units through the design's factors, where the design fits the runs.
        var design = _design.LastDesign?.Design is { } d && d.RunCount == coded.Length && d.FactorCount == factors.Count ? d : null;
        for (int i = 0; i < coded.Length; i++)
        {
            var cells = new object?[headers.Count];
            cells[0] = i + 1;
            if (_design.LastBlocks is { } blocks && i < blocks.Length) cells[1] = blocks[i];
            if (_design.LastBlocks2 is { } subplots && i < subplots.Length) cells[2] = subplots[i];
            for (int j = 0; j < factors.Count && j < coded[i].Length; j++)
                cells[first + j] = design?.NaturalValue(i, j) is { } natural ? natural is double v ? Math.Round(v, 10) : natural : coded[i][j];
            var values = project.SimulatedValues is { } sv && i < sv.Length ? sv[i] : null;
            for (int k = 0; k < responseNames.Count; k++)
                cells[first + factors.Count + k] = values is not null && k < values.Length ? values[k] : null;
            DesignRows.Add(new DesignRowViewModel(cells));
        }
        HasDesign = DesignRows.Count > 0;
        HasAugmentedRuns = project.RunAddedAt?.Any(t => !string.IsNullOrEmpty(t)) == true;
        RandomizationReshuffled = false;
        Summary = HasDesign
            ? string.Format(CultureInfo.CurrentCulture, Loc.T("Msg.DesignSummary"), project.Config.DesignKind, DesignRows.Count, factors.Count)
            : string.Empty;
        SyncSimulatorRows();
        RebuildDataStore();
        TableStructureChanged?.Invoke(this, EventArgs.Empty);
    }

    private static AutoSaveOptions LoadAutoSaveOptions()
    {
        var (enabled, minutes) = AutoSaveSettings.Load();
        return new AutoSaveOptions { Enabled = enabled, Interval = TimeSpan.FromMinutes(minutes) };
    }

    public void Dispose()
    {
        DetachAnalysisHandlers();
    }

    partial void DetachAnalysisHandlers();
}
