using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Responses;
using ObtaRen.Core.Simulation;
using ObtaRen.Desktop.Localization;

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

    // ── Simulation: the equation the response is simulated from ──

    /// <summary>The factor names an equation may use (the design's), asked at each check.</summary>
    public Func<IReadOnlyList<string>>? EquationFactorNames { get; set; }

    [ObservableProperty] private string _simulationEquation = string.Empty;

    /// <summary>What the typed equation means, or why it does not parse; empty while none is typed.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasEquationMeaning))]
    private string _equationMeaning = string.Empty;

    [ObservableProperty] private bool _equationHasError;

    public bool HasEquationMeaning => EquationMeaning.Length > 0;

    /// <summary>The checked equation; null while none is typed or it does not parse.</summary>
    public ModelEquation? Equation { get; private set; }

    partial void OnSimulationEquationChanged(string value) => CheckEquation();

    /// <summary>Parses the equation over the current factor names (001 <see cref="ModelEquation.TryParse"/>).</summary>
    public void CheckEquation()
    {
        Equation = null;
        if (string.IsNullOrWhiteSpace(SimulationEquation))
        {
            EquationHasError = false;
            EquationMeaning = string.Empty;
            return;
        }
        EquationHasError = !ModelEquation.TryParse(SimulationEquation, EquationFactorNames?.Invoke() ?? [], out var equation, out var error);
        Equation = equation;
        EquationMeaning = equation is null
            ? error ?? string.Empty
            : string.Format(CultureInfo.CurrentCulture, Loc.T("Sim.EquationMeaning"), Name, equation.Display, equation.Degree);
    }
}
