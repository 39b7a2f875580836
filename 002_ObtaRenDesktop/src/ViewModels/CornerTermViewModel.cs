using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One factor-level corner of the guided Λ-corner equation: Factor lists each defined
/// factor, and Level lists that factor's own levels (or low/high), all filled
/// automatically, so the user never types the corner by hand.
/// Required (IsComplete) once both are chosen.
/// </summary>
public sealed partial class CornerTermViewModel : ObservableObject
{
    private readonly Func<IReadOnlyList<FactorRowViewModel>> _factors;
    private readonly Action _changed;

    public ObservableCollection<string> FactorNames { get; } = new();
    public ObservableCollection<string> Levels { get; } = new();

    [ObservableProperty] private string _factor;
    [ObservableProperty] private string _level;

    public CornerTermViewModel(Func<IReadOnlyList<FactorRowViewModel>> factors, Action changed)
    {
        _factors = factors;
        _changed = changed;
        // Fills both lists at once, so a new corner already offers choices.
        RefreshFactors();
    }

    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Factor) && !string.IsNullOrWhiteSpace(Level);

    /// <summary>
    /// Rebuild the factor dropdown from the designer's current factors and refill the
    /// level dropdown, keeping the chosen level if it still exists.
    /// </summary>
    public void RefreshFactors()
    {
        Sync(FactorNames, _factors()
            .Select(f => f.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToList());
        FillLevels(keepCurrent: true);
    }

    private void FillLevels(bool keepCurrent)
    {
        // Matches by exact ordinal name. If several factors share a name, the first one wins.
        var f = _factors().FirstOrDefault(x => string.Equals(x.Name, Factor, StringComparison.Ordinal));
        var levels = f == null ? new List<string>() : LevelsOf(f);
        Sync(Levels, levels);

        // If the factor is unknown or has no levels, Level stays as it was and is not cleared, so
        // IsComplete can still be true.
        if (levels.Count == 0)
        {
            return;
        }
        // Keeps Level only if it is still one of the offered levels. Otherwise it falls back to
        // the first one, so Level never names a level the list no longer holds.
        if (!keepCurrent || Level == null || !levels.Contains(Level, StringComparer.Ordinal))
        {
            Level = levels[0];
        }
    }

    /// <summary>A factor's selectable levels: its own list for level factors, low/high otherwise.</summary>
    internal static List<string> LevelsOf(FactorRowViewModel row) =>
        row.Type is FactorType.Categorical or FactorType.Cardinal or FactorType.Ordinal
            ? row.LevelsText.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
            : new List<string> { ConstraintParser.LowKeyword, ConstraintParser.HighKeyword };

    /// <summary>Sync an ObservableCollection to the given values so bindings keep their selection.</summary>
    private static void Sync(ObservableCollection<string> target, IReadOnlyList<string> values)
    {
        // Leaves the collection alone when its contents are unchanged. Clearing it would make
        // bound dropdowns lose their selection.
        if (target.Count == values.Count && target.SequenceEqual(values, StringComparer.Ordinal))
        {
            return;
        }
        target.Clear();
        foreach (var v in values)
        {
            target.Add(v);
        }
    }

    partial void OnFactorChanged(string value)
    {
        // A new factor always resets Level to its first level, since the old level belongs to
        // another factor.
        FillLevels(keepCurrent: false);
        _changed();
    }

    /// <summary>
    /// The owner is notified after every change, even when the corner is still incomplete.
    /// </summary>
    partial void OnLevelChanged(string value) => _changed();
}
