using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Desktop.Controls;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The commands of the profiler and the power legend.</summary>
public sealed partial class DesignBuilderViewModel
{
    /// <summary>Raised when the profiler's settings change in place, so its plot redraws.</summary>
    [ObservableProperty] private int _profilerRevision;

    /// <summary>
    /// A factor dragged in the profiler: the profiler already holds the new setting, so the
    /// surface and the setting rows follow it.
    /// </summary>
    [RelayCommand]
    private void ProfilerFactorChanged(ProfilerFactorChange change)
    {
        if (PrimaryResponse is not { } primary) return;
        primary.RebuildCartesianSurface();
        primary.RebuildRobustnessSpecs();
        EvalSurface = primary.EvalSurface;
        RebuildProfilerSettings();
    }

    /// <summary>A click on a power-legend entry highlights that term's curve; a second click clears it.</summary>
    [RelayCommand]
    private void HighlightPowerTerm(string? term) => PowerHighlight = PowerHighlight == term ? null : term;
}
