using System.Runtime.CompilerServices;
using ObtaRen.Core.Models;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The option panels of the design kinds that need more than the factors (the nested hierarchy, the
/// combined mixture models), kept in the project's <see cref="DesignConfig"/>, and the run groups
/// (blocks or whole plots) of the design table.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    public bool ShowsNestedOptions => SelectedDesignKind.Shows(DesignOptionPanel.Nested);

    public bool ShowsCombinedMixtureOptions => SelectedDesignKind.Shows(DesignOptionPanel.CombinedMixture);

    /// <summary>The mixture-amount kind takes an amount factor; the crossed kind a process model.</summary>
    public bool ShowsAmountOptions => SelectedDesignKind.Kind == Core.Design.DesignKind.MixtureAmount;

    public bool ShowsProcessModel => ShowsCombinedMixtureOptions && !ShowsAmountOptions;

    public IReadOnlyList<MixtureModel> BlendingModels { get; } = Enum.GetValues<MixtureModel>();

    public IReadOnlyList<RsmModelKind> ProcessModelKinds { get; } =
        [RsmModelKind.MainEffects, RsmModelKind.TwoFactorInteraction, RsmModelKind.Quadratic];

    /// <summary>The hierarchy of a nested design, e.g. "Batch: 3 > Sample: 2 > n: 2".</summary>
    public string NestedSpec
    {
        get => _project.Config.NestedSpec ?? string.Empty;
        set => SetConfig(c => c with { NestedSpec = value });
    }

    public bool NestedTopLevelFixed
    {
        get => _project.Config.NestedTopLevelFixed ?? false;
        set => SetConfig(c => c with { NestedTopLevelFixed = value });
    }

    /// <summary>The blending model of the mixture components.</summary>
    public MixtureModel BlendingModel
    {
        get => MixtureModelOf(_project.Config.MixtureModel);
        set => SetConfig(c => c with { MixtureModel = value.ToString() });
    }

    public RsmModelKind ProcessModelKind
    {
        get => Enum.TryParse<RsmModelKind>(_project.Config.ProcessModelKind, out var kind) ? kind : RsmModelKind.TwoFactorInteraction;
        set => SetConfig(c => c with { ProcessModelKind = value.ToString() });
    }

    /// <summary>The total-amount factor of a mixture-amount design (unset, the first factor that is no mixture component).</summary>
    public string AmountFactorName
    {
        get => _project.Config.AmountFactorName ?? string.Empty;
        set => SetConfig(c => c with { AmountFactorName = value });
    }

    private string AmountFactor => AmountFactorName is { Length: > 0 } name ? name
        : DesignFactorSpecs(_project).FirstOrDefault(f => f.Type != nameof(Core.Factors.FactorType.Mixture))?.Name ?? string.Empty;

    /// <summary>The blending models by power of the amount (A⁰, A¹, …), comma-separated.</summary>
    public string AmountBlendingDegrees
    {
        get => _project.Config.AmountBlendingDegrees ?? string.Empty;
        set => SetConfig(c => c with { AmountBlendingDegrees = value });
    }

    private void SetConfig(Func<DesignConfig, DesignConfig> change, [CallerMemberName] string? property = null)
    {
        _project = _project with { Config = change(_project.Config) };
        IsDirty = true;
        OnPropertyChanged(property);
    }

    /// <summary>The group columns of the design table: the blocks or whole plots, and the sub-plots.</summary>
    private int GroupColumnCount => (_design.LastBlocks is null ? 0 : 1) + (_design.LastBlocks2 is null ? 0 : 1);

    /// <summary>Takes a loaded project's run groups and shows its option panels' settings.</summary>
    private void RestoreGeneration(DoeProject project)
    {
        int runs = project.DesignCoded?.Length ?? 0;
        _design.LastWasSplitPlot = project.IsSplitPlot == true;
        _design.LastBlocks = project.RunGroups is { } groups && groups.Count == runs && runs > 0 ? groups.ToArray() : null;
        _design.LastBlocks2 = _design.LastBlocks is not null && project.RunSubgroups is { } sub && sub.Count == runs ? sub.ToArray() : null;
        foreach (var name in new[] { nameof(NestedSpec), nameof(NestedTopLevelFixed), nameof(BlendingModel), nameof(ProcessModelKind),
                     nameof(AmountFactorName), nameof(AmountBlendingDegrees) })
            OnPropertyChanged(name);
    }

    /// <summary>The group columns' headers, as the report names them too.</summary>
    private IEnumerable<string> GroupColumnHeaders()
    {
        _design.GroupColumnName = Loc.T(_design.LastWasSplitPlot ? "Table.WholePlot" : "Table.Block");
        _design.Group2ColumnName = Loc.T("Table.Subplot");
        return new[] { _design.GroupColumnName, _design.Group2ColumnName }.Take(GroupColumnCount);
    }
}
