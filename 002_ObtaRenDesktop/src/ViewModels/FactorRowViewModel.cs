using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Factors;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One factor row of the design definition: name, type, changeability and either its range
/// (Min/Max) or its levels. Level factors (categorical, ordinal, cardinal) list their levels;
/// a covariate is measured, not set, and so is left out of the design.
/// </summary>
public sealed partial class FactorRowViewModel : ObservableObject
{
    /// <summary>The factor types offered in the row's type box (aliases left out).</summary>
    private static readonly IReadOnlyList<FactorType> AllTypes =
        Enum.GetValues<FactorType>().Where(t => t != FactorType.None).Distinct().ToList();

    private static readonly IReadOnlyList<Changeability> AllChangeabilities =
        [Changeability.Easy, Changeability.HardToChange, Changeability.VeryHardToChange];

    /// <summary>Instance properties, so the row template's bindings reach them.</summary>
    public IReadOnlyList<FactorType> Types => AllTypes;

    public IReadOnlyList<Changeability> Changeabilities => AllChangeabilities;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLevelBased), nameof(IsRangeBased), nameof(IsExcluded))]
    private FactorType _type = FactorType.Continuous;

    [ObservableProperty]
    private Changeability _changeability = Changeability.Easy;

    [ObservableProperty]
    private string _min = "-1";

    [ObservableProperty]
    private string _max = "1";

    /// <summary>The levels of a level factor, separated by commas or semicolons.</summary>
    [ObservableProperty]
    private string _levelsText = string.Empty;

    public bool IsLevelBased => Type is FactorType.Categorical or FactorType.Ordinal or FactorType.Cardinal
        or FactorType.Block or FactorType.RandomFactor;

    public bool IsExcluded => Type == FactorType.Covariate;

    public bool IsRangeBased => !IsLevelBased && !IsExcluded;

    public string LevelsHint => Loc.T("Factor.LevelsHint");
}
