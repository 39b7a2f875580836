using System.Runtime.CompilerServices;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using ObtaRen.Core.Persistence;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The option panels of the design kinds (centre points, levels, CCD type, fraction, LHS, optimal,
/// Taguchi array, simplex degree, mixture model, extreme vertices, mixture augmentation, the nested
/// hierarchy, the combined mixture models), kept in the project's <see cref="DesignConfig"/>, and the
/// run groups (blocks or whole plots) of the design table.
/// </summary>
public sealed partial class DesignBuilderViewModel
{
    public bool ShowsNestedOptions => SelectedDesignKind.Shows(DesignOptionPanel.Nested);

    public bool ShowsCombinedMixtureOptions => SelectedDesignKind.Shows(DesignOptionPanel.CombinedMixture);

    /// <summary>The mixture-amount kind takes an amount factor; the crossed kind a process model.</summary>
    public bool ShowsAmountOptions => SelectedDesignKind.Kind == Core.Design.DesignKind.MixtureAmount;

    public bool ShowsProcessModel => ShowsCombinedMixtureOptions && !ShowsAmountOptions;

    public bool ShowsCenterPoints => SelectedDesignKind.Shows(DesignOptionPanel.CenterPoints);
    public bool ShowsContinuousLevels => SelectedDesignKind.Shows(DesignOptionPanel.ContinuousLevels);
    public bool ShowsCcdType => SelectedDesignKind.Shows(DesignOptionPanel.CcdType);
    public bool ShowsFractionTable => SelectedDesignKind.Shows(DesignOptionPanel.FractionTable);
    public bool ShowsLhsOptions => SelectedDesignKind.Shows(DesignOptionPanel.Lhs);
    public bool ShowsOptimalOptions => SelectedDesignKind.Shows(DesignOptionPanel.Optimal);
    public bool ShowsTaguchiOptions => SelectedDesignKind.Shows(DesignOptionPanel.TaguchiArray);
    public bool ShowsSimplexDegree => SelectedDesignKind.Shows(DesignOptionPanel.SimplexDegree);
    public bool ShowsMixtureOptions => SelectedDesignKind.Shows(DesignOptionPanel.Mixture);
    public bool ShowsExtremeVerticesOptions => SelectedDesignKind.Shows(DesignOptionPanel.ExtremeVertices);
    public bool ShowsMixtureAugmentation => SelectedDesignKind.Shows(DesignOptionPanel.MixtureAugmentation);

    /// <summary>The panels' visibility and settings, shown anew when the kind changes or a project is loaded.</summary>
    private static readonly string[] OptionPanelProperties =
    [
        nameof(ShowsCenterPoints), nameof(ShowsContinuousLevels), nameof(ShowsCcdType), nameof(ShowsFractionTable), nameof(ShowsLhsOptions),
        nameof(ShowsOptimalOptions), nameof(ShowsTaguchiOptions), nameof(ShowsSimplexDegree), nameof(ShowsMixtureOptions),
        nameof(ShowsExtremeVerticesOptions), nameof(ShowsMixtureAugmentation), nameof(CenterPoints), nameof(ContinuousLevels), nameof(CcdType),
        nameof(FractionPlans), nameof(SelectedFractionPlan), nameof(LhsRuns), nameof(LhsSeed), nameof(OptimalRuns), nameof(OptimalCriterion),
        nameof(OptimalLackOfFitPoints), nameof(OptimalReplicatePoints), nameof(OptimalCenterPoints), nameof(TaguchiArrayName), nameof(TaguchiLevels),
        nameof(SimplexDegree), nameof(ExtremeVerticesFaceCentroids), nameof(ExtremeVerticesOverallCentroid), nameof(MixtureAugment), nameof(MixtureReplicates),
    ];

    partial void OnSelectedDesignKindChanged(DesignKindDescriptor? oldValue, DesignKindDescriptor newValue)
    {
        foreach (var name in OptionPanelProperties) OnPropertyChanged(name);
    }

    public IReadOnlyList<CcdType> CcdTypes { get; } = Enum.GetValues<CcdType>();

    public IReadOnlyList<OptimalityCriterion> OptimalityCriteria { get; } = Enum.GetValues<OptimalityCriterion>();

    /// <summary>The catalogue's arrays by name; the empty name lets the generator take the smallest that fits.</summary>
    public IReadOnlyList<string> TaguchiArrayNames { get; } = ["", .. TaguchiArrayCatalog.All.Select(a => a.Name)];

    public int CenterPoints
    {
        get => _project.Config.CenterPoints;
        set => SetConfig(c => c with { CenterPoints = value });
    }

    /// <summary>The levels of each continuous factor in a full factorial (2 or more).</summary>
    public int ContinuousLevels
    {
        get => _project.Config.ContinuousLevels;
        set => SetConfig(c => c with { ContinuousLevels = value });
    }

    public CcdType CcdType
    {
        get => Enum.TryParse<CcdType>(_project.Config.CcdType, out var type) ? type : CcdType.Rotatable;
        set => SetConfig(c => c with { CcdType = value.ToString() });
    }

    /// <summary>The catalogue's fractions for the number of factors, most runs first.</summary>
    public IReadOnlyList<FractionOption> FractionPlans => FractionalFactorialCatalog.For(DesignFactorSpecs(_project).Count());

    /// <summary>The fraction whose generators the design takes (unset or not fitting the factors, the first plan); choosing one writes its generators.</summary>
    public FractionOption? SelectedFractionPlan
    {
        get
        {
            var factors = CoreFactors();
            var generators = FractionGenerators(factors);
            return FractionPlans.FirstOrDefault(p => FractionalFactorialCatalog.ToGenerators(p, factors).SequenceEqual(generators));
        }
        set
        {
            if (value is not null)
                SetConfig(c => c with { FractionalGenerators = string.Join(", ", FractionalFactorialCatalog.ToGenerators(value, CoreFactors())) });
        }
    }

    public int LhsRuns
    {
        get => _project.Config.LhsRuns;
        set => SetConfig(c => c with { LhsRuns = value });
    }

    public int LhsSeed
    {
        get => _project.Config.LhsSeed;
        set => SetConfig(c => c with { LhsSeed = value });
    }

    /// <summary>The runs of an optimal design; 0 takes the model's size plus 4.</summary>
    public int OptimalRuns
    {
        get => _project.Config.OptimalRuns;
        set => SetConfig(c => c with { OptimalRuns = value });
    }

    public int OptimalLackOfFitPoints
    {
        get => _project.Config.OptimalLackOfFitPoints;
        set => SetConfig(c => c with { OptimalLackOfFitPoints = value });
    }

    public int OptimalReplicatePoints
    {
        get => _project.Config.OptimalReplicatePoints;
        set => SetConfig(c => c with { OptimalReplicatePoints = value });
    }

    public int OptimalCenterPoints
    {
        get => _project.Config.OptimalCenterPoints;
        set => SetConfig(c => c with { OptimalCenterPoints = value });
    }

    public string TaguchiArrayName
    {
        get => _project.Config.TaguchiArrayName ?? string.Empty;
        set => SetConfig(c => c with { TaguchiArrayName = string.IsNullOrEmpty(value) ? null : value });
    }

    /// <summary>The levels a continuous factor takes in the Taguchi array (2, 3 or 4).</summary>
    public int TaguchiLevels
    {
        get => _project.Config.TaguchiLevels ?? 2;
        set => SetConfig(c => c with { TaguchiLevels = value });
    }

    public int SimplexDegree
    {
        get => _project.Config.SimplexDegree;
        set => SetConfig(c => c with { SimplexDegree = value });
    }

    /// <summary>The highest dimension of the faces whose centroids join the vertices (1: the edges).</summary>
    public int ExtremeVerticesFaceCentroids
    {
        get => _project.Config.ExtremeVerticesFaceCentroids ?? 1;
        set => SetConfig(c => c with { ExtremeVerticesFaceCentroids = value });
    }

    public bool ExtremeVerticesOverallCentroid
    {
        get => _project.Config.ExtremeVerticesOverallCentroid ?? true;
        set => SetConfig(c => c with { ExtremeVerticesOverallCentroid = value });
    }

    /// <summary>Whether a simplex design takes the overall centroid and the axial check blends.</summary>
    public bool MixtureAugment
    {
        get => _project.Config.MixtureAugment;
        set => SetConfig(c => c with { MixtureAugment = value });
    }

    /// <summary>The replicated runs of an augmented simplex design (its highest-leverage points).</summary>
    public int MixtureReplicates
    {
        get => _project.Config.MixtureReplicates;
        set => SetConfig(c => c with { MixtureReplicates = value });
    }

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
                     nameof(AmountFactorName), nameof(AmountBlendingDegrees) }.Concat(OptionPanelProperties))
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
