using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Simulation;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>One factor of the Monte-Carlo simulator: nominal setting, spread, distribution and the grid levels.</summary>
public sealed partial class SimulatorFactorRow : ObservableObject
{
    /// <summary>
    /// Fields are set directly, so construction raises no change notifications.
    /// </summary>
    public SimulatorFactorRow(string name, double nominal, double spread)
    {
        Name = name;
        _nominal = nominal;
        _spread = spread;
    }

    public string Name { get; }

    /// <summary>
    /// Offered per instance so the row's combo box can bind to it.
    /// </summary>
    public IReadOnlyList<InputDistribution> Distributions { get; } = Enum.GetValues<InputDistribution>();

    [ObservableProperty] private double _nominal;
    [ObservableProperty] private double _spread;
    [ObservableProperty] private InputDistribution _distribution = InputDistribution.Normal;
    /// <summary>
    /// Grid levels are kept as typed text.
    /// </summary>
    [ObservableProperty] private string _gridLevelsText = string.Empty;
}
