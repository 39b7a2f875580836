using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Responses;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One response row of the design definition: its name, its distribution and, for a binomial
/// response, the number of trials per run. The analysis routes a non-normal response to the GLM.
/// </summary>
public sealed partial class ResponseRowViewModel : ObservableObject
{
    private static readonly IReadOnlyList<Goal> AllGoals = Enum.GetValues<Goal>();

    private static readonly IReadOnlyList<ResponseDistribution> AllDistributions = Enum.GetValues<ResponseDistribution>();

    /// <summary>Instance properties, so the row template's combo boxes reach them.</summary>
    public IReadOnlyList<Goal> Goals => AllGoals;

    public IReadOnlyList<ResponseDistribution> Distributions => AllDistributions;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTarget))]
    private Goal _goal = Goal.Maximize;

    /// <summary>The target value of a Target goal, and the desirability bounds, as typed.</summary>
    [ObservableProperty]
    private string _targetText = string.Empty;

    [ObservableProperty]
    private string _lowerText = string.Empty;

    [ObservableProperty]
    private string _upperText = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBinomial), nameof(ShowTrialsWarning))]
    private ResponseDistribution _distribution = ResponseDistribution.Normal;

    /// <summary>Trials per run of a binomial response (as 001 <see cref="Response.Trials"/>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TrialsText), nameof(ShowTrialsWarning))]
    private int _trials = 1;

    // ── Optimization: the desirability's importance and shape weights (as 001 Response) ──
    [ObservableProperty] private double _importance = 1;
    [ObservableProperty] private double _weightS = 1;
    [ObservableProperty] private double _weightT = 1;

    public bool IsTarget => Goal == Goal.Target;

    public bool IsBinomial => Distribution == ResponseDistribution.Binomial;

    /// <summary>A binomial response without a valid number of trials.</summary>
    public bool ShowTrialsWarning => IsBinomial && Trials < 1;

    /// <summary>The trials box: a whole number, anything else reads as none.</summary>
    public string TrialsText
    {
        get => Trials.ToString(CultureInfo.CurrentCulture);
        set => Trials = int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out var n) ? n : 0;
    }
}
