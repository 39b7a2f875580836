using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>One response of the simulator with the residual standard deviation added to each draw.</summary>
public sealed partial class SimulatorResponseRow : ObservableObject
{
    public SimulatorResponseRow(string name, double residualSd)
    {
        Name = name;
        _residualSd = residualSd;
    }

    public string Name { get; }

    [ObservableProperty] private double _residualSd;
}
