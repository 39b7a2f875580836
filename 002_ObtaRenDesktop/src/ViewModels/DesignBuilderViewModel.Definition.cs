using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Responses;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The design definition the user edits (factors, responses) and the builder's design and analysis state.</summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>
    /// Row i of Factors and Responses must stay aligned with spec i of the project.
    /// WriteBackDefinition reads the old spec at the same index to keep values the rows cannot
    /// show.
    /// </summary>
    private readonly DesignState _design = new();
    private readonly AnalysisState _analysis = new();

    /// <summary>True while <see cref="FillDefinition"/> fills the rows: their edits are not written back.</summary>
    private bool _fillingDefinition;

    public ObservableCollection<FactorRowViewModel> Factors { get; } = new();

    public ObservableCollection<ResponseRowViewModel> Responses { get; } = new();

    public ObservableCollection<ConstraintRowViewModel> Constraints { get; } = new();

    public ObservableCollection<DisallowedCornerViewModel> DisallowedCorners { get; } = new();

    public ObservableCollection<ConfirmationRunVm> ConfirmationRuns { get; } = new();

    /// <summary>The design classes offered in the design-kind box.</summary>
    public IReadOnlyList<DesignKindDescriptor> DesignKinds => DesignKindRegistry.All;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsNestedOptions), nameof(ShowsCombinedMixtureOptions), nameof(ShowsAmountOptions), nameof(ShowsProcessModel))]
    private DesignKindDescriptor _selectedDesignKind = DesignKindRegistry.For(DesignKind.FullFactorial);

    partial void OnSelectedDesignKindChanged(DesignKindDescriptor value)
    {
        if (_fillingDefinition) return;
        _project = _project with { Config = _project.Config with { DesignKind = value.Kind.ToString() } };
        IsDirty = true;
    }

    /// <summary>Shows the project's factors, responses, constraints and design kind as editable rows.</summary>
    private void FillDefinition(DoeProject project)
    {
        // The flag must be set before any row or SelectedDesignKind is assigned. Those assignments
        // would otherwise run the write-back or mark the project dirty while it is only being
        // shown.
        _fillingDefinition = true;
        try
        {
            // Handlers are detached first so that rows which have been cleared can no longer write
            // into the project.
            foreach (var row in Factors) row.PropertyChanged -= OnDefinitionRowChanged;
            foreach (var row in Responses) row.PropertyChanged -= OnDefinitionRowChanged;
            Factors.Clear();
            Responses.Clear();
            Constraints.Clear();
            foreach (var spec in project.Factors)
            {
                var row = new FactorRowViewModel
                {
                    Name = spec.Name,
                    Type = Enum.TryParse<FactorType>(spec.Type, out var type) && type != FactorType.None ? type : FactorType.Continuous,
                    Changeability = Enum.TryParse<Changeability>(spec.Changeability, out var change) ? change : Changeability.Easy,
                    Min = spec.Min.ToString(CultureInfo.CurrentCulture),
                    Max = spec.Max.ToString(CultureInfo.CurrentCulture),
                    LevelsText = spec.LevelsText ?? string.Empty,
                };
                row.PropertyChanged += OnDefinitionRowChanged;
                Factors.Add(row);
            }
            foreach (var spec in project.Responses)
            {
                var row = new ResponseRowViewModel
                {
                    Name = spec.Name,
                    Goal = Enum.TryParse<Goal>(spec.Goal, out var goal) ? goal : Goal.Maximize,
                    TargetText = NumberText(spec.Target),
                    LowerText = NumberText(spec.Lower),
                    UpperText = NumberText(spec.Upper),
                    EquationFactorNames = EquationFactorNames,
                    Importance = spec.Importance,
                    WeightS = spec.WeightS,
                    WeightT = spec.WeightT,
                };
                row.PropertyChanged += OnDefinitionRowChanged;
                Responses.Add(row);
            }
            // Constraint rows call WriteBackDefinition through their callback, and the flag makes
            // that call return at once while filling.
            foreach (var text in project.Constraints ?? []) Constraints.Add(NewConstraintRow(text));
            // A design kind that does not parse falls back to FullFactorial. The change handler
            // sees the flag and leaves the project clean.
            SelectedDesignKind = DesignKindRegistry.For(
                Enum.TryParse<DesignKind>(project.Config.DesignKind, out var kind) ? kind : DesignKind.FullFactorial);
        }
        finally
        {
            // Reset in finally, so that an exception while filling does not leave every later edit
            // unwritten.
            _fillingDefinition = false;
        }
    }

    private void OnDefinitionRowChanged(object? sender, PropertyChangedEventArgs e) => WriteBackDefinition();

    /// <summary>
    /// Writes the rows into the project. Row i stands for the project's spec i.
    /// </summary>
    private void WriteBackDefinition()
    {
        if (_fillingDefinition) return;
        var oldFactors = _project.Factors;
        var oldResponses = _project.Responses;
        var constraints = Constraints.Select(c => c.Expression).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        _project = _project with
        {
            Factors = Factors.Select((row, i) => new FactorSpec(
                row.Name,
                row.Type.ToString(),
                ParseNumber(row.Min) ?? (i < oldFactors.Count ? oldFactors[i].Min : -1),
                ParseNumber(row.Max) ?? (i < oldFactors.Count ? oldFactors[i].Max : 1),
                row.LevelsText,
                row.Changeability == Changeability.Easy ? null : row.Changeability.ToString())).ToList(),
            Responses = Responses.Select((row, i) => (i < oldResponses.Count ? oldResponses[i] : new ResponseSpec(row.Name, row.Goal.ToString())) with
            {
                Name = row.Name,
                Goal = row.Goal.ToString(),
                Target = ParseNumber(row.TargetText),
                Lower = ParseNumber(row.LowerText),
                Upper = ParseNumber(row.UpperText),
                Importance = row.Importance,
                WeightS = row.WeightS,
                WeightT = row.WeightT,
            }).ToList(),
            Constraints = constraints.Count > 0 ? constraints : null,
        };
        IsDirty = true;
        // The fractions on offer follow the number and names of the factors.
        OnPropertyChanged(nameof(FractionPlans));
        OnPropertyChanged(nameof(SelectedFractionPlan));
    }

    private ConstraintRowViewModel NewConstraintRow(string expression = "")
        => new(CoreFactors, WriteBackDefinition) { Expression = expression };

    [RelayCommand]
    private void AddFactor()
    {
        var row = new FactorRowViewModel
        {
            Name = Factors.Count < 26 ? ((char)('A' + Factors.Count)).ToString() : "X" + (Factors.Count + 1).ToString(CultureInfo.InvariantCulture),
        };
        row.PropertyChanged += OnDefinitionRowChanged;
        Factors.Add(row);
        WriteBackDefinition();
    }

    [RelayCommand]
    private void RemoveFactor(FactorRowViewModel? row)
    {
        int index = row is null ? -1 : Factors.IndexOf(row);
        if (index < 0) return;
        row!.PropertyChanged -= OnDefinitionRowChanged;
        // The spec is dropped from the project before the row is removed. Otherwise, in
        // WriteBackDefinition, each later row would pair with the spec of its predecessor and
        // inherit its bounds when a box does not parse.
        _project = _project with { Factors = _project.Factors.Where((_, i) => i != index).ToList() };
        Factors.RemoveAt(index);
        WriteBackDefinition();
    }

    [RelayCommand]
    private void AddResponse()
    {
        var row = new ResponseRowViewModel { Name = "Y" + (Responses.Count + 1).ToString(CultureInfo.InvariantCulture), EquationFactorNames = EquationFactorNames };
        row.PropertyChanged += OnDefinitionRowChanged;
        Responses.Add(row);
        WriteBackDefinition();
    }

    [RelayCommand]
    private void RemoveResponse(ResponseRowViewModel? row)
    {
        int index = row is null ? -1 : Responses.IndexOf(row);
        if (index < 0) return;
        row!.PropertyChanged -= OnDefinitionRowChanged;
        // Removed from the project first, for the same index alignment as RemoveFactor.
        _project = _project with { Responses = _project.Responses.Where((_, i) => i != index).ToList() };
        Responses.RemoveAt(index);
        WriteBackDefinition();
    }

    [RelayCommand]
    private void AddConstraint() => Constraints.Add(NewConstraintRow());

    [RelayCommand]
    private void RemoveConstraint(ConstraintRowViewModel? row)
    {
        if (row is not null && Constraints.Remove(row)) WriteBackDefinition();
    }

    [RelayCommand]
    private void RemoveDisallowedCorner(DisallowedCornerViewModel? corner)
    {
        // Disallowed corners are not part of the write-back, so removing one only marks the
        // project dirty.
        if (corner is not null && DisallowedCorners.Remove(corner)) IsDirty = true;
    }

    [RelayCommand]
    private void RemoveConfirmationRun(ConfirmationRunVm? run)
    {
        if (run is not null && ConfirmationRuns.Remove(run))
        {
            StoreConfirmationRuns();
            IsDirty = true;
        }
        // Refreshed even when nothing was removed, so the flag always matches the list.
        HasConfirmationRuns = ConfirmationRuns.Count > 0;
    }

    private static string NumberText(double? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>A typed number in the user's culture (or invariant), null when the box holds none.</summary>
    private static double? ParseNumber(string? text)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
           || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v)
            ? v
            : null;
}
