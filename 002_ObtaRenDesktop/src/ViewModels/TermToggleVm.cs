using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Models;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One step-8 manual-switches cell: the checkbox plus the plain-text
/// effect and uncorrected p the cell carries.
/// </summary>
public sealed partial class TermToggleVm : ObservableObject
{
    private readonly Action _onToggle;

    /// <summary>
    /// <paramref name="term"/> is the term the checkbox controls, <paramref name="label"/> its printed label.
    /// </summary>
    public TermToggleVm(ModelTerm term, string label, bool included,
        string effectText, string pValueText, Action onToggle)
    {
        Term = term;
        Label = label;
        EffectText = effectText;
        PValueText = pValueText;
        // The backing field is set directly so building the cell does not fire the toggle
        // callback.
        _isIncluded = included;
        _onToggle = onToggle;
    }

    public ModelTerm Term { get; }
    public string Label { get; }

    /// <summary>Effect text shown in the cell.</summary>
    public string EffectText { get; }

    /// <summary>Uncorrected p text shown in the cell.</summary>
    public string PValueText { get; }

    [ObservableProperty]
    private bool _isIncluded;

    /// <summary>
    /// Runs only on a real change of the checkbox, since the generated setter skips equal values.
    /// </summary>
    partial void OnIsIncludedChanged(bool value) => _onToggle?.Invoke();
}
