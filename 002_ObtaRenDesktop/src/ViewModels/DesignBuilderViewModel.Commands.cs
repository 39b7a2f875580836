using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Generators;
using ObtaRen.Desktop.Controls;
using ObtaRen.Desktop.Services;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The commands of the profiler, the power legend and the compared design variants.</summary>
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

    /// <summary>Takes a compared design variant that carries its design, and its design kind, as the project's.</summary>
    [RelayCommand]
    private void ApplyVariant(DesignEvaluationVariant? variant)
    {
        if (variant is not { CanApply: true } || !LicenseAllows(LicenseManager.Status.CanCreateDesigns)) return;
        SelectedDesignKind = DesignKindRegistry.For(variant.Kind);
        ApplyDesign(new DesignResult(variant.Design!, []));
    }

    /// <summary>Drops a variant from the compared designs.</summary>
    [RelayCommand]
    private void RemoveVariant(DesignEvaluationVariant? variant)
    {
        if (variant is null) return;
        StrategyScreeningVariants = StrategyScreeningVariants?.Where(v => v != variant).ToList();
        StrategyRsmVariants = StrategyRsmVariants?.Where(v => v != variant).ToList();
    }
}
