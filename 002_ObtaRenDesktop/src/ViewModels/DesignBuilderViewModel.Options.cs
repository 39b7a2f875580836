using CommunityToolkit.Mvvm.ComponentModel;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>The design options dialog's settings: randomization, seed, replications and auto-save.</summary>
public sealed partial class DesignBuilderViewModel
{
    [ObservableProperty] private int _randomSeed;
    [ObservableProperty] private int _replications = 1;

    /// <summary>
    /// Whether the profiler and desirability plots are drawn by the Plotly web view instead of the
    /// native controls (as UsePlotlyContour/UsePlotly3D for the surfaces); off, as no web view is available.
    /// </summary>
    [ObservableProperty] private bool _usePlotlyProfiler;
    [ObservableProperty] private bool _usePlotlyDesirability;

    public IReadOnlyList<RandomizeScope> RandomizationModes { get; } = Enum.GetValues<RandomizeScope>();

    /// <summary>The dialog's name for <see cref="RandomizeScope"/>.</summary>
    public RandomizeScope Randomization
    {
        get => RandomizeScope;
        set => RandomizeScope = value;
    }

    partial void OnRandomizeScopeChanged(RandomizeScope value)
    {
        OnPropertyChanged(nameof(Randomization));
        _project = _project with { Config = _project.Config with { Randomization = value.ToString() } };
        IsDirty = true;
    }

    partial void OnRandomSeedChanged(int value)
    {
        _project = _project with { Config = _project.Config with { RandomSeed = value } };
        IsDirty = true;
    }

    public bool AutoSaveEnabled
    {
        get => AutoSave.Options.Enabled;
        set
        {
            if (AutoSave.Options.Enabled == value) return;
            AutoSave.Options.Enabled = value;
            AutoSaveSettings.Save(value, AutoSaveIntervalMinutes);
            OnPropertyChanged();
        }
    }

    public int AutoSaveIntervalMinutes
    {
        get => (int)AutoSave.Options.Interval.TotalMinutes;
        set
        {
            value = Math.Clamp(value, 1, 120);
            if (AutoSaveIntervalMinutes == value) return;
            AutoSave.Options.Interval = TimeSpan.FromMinutes(value);
            AutoSaveSettings.Save(AutoSaveEnabled, value);
            OnPropertyChanged();
        }
    }
}
