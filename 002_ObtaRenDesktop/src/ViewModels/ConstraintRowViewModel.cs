using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One infeasible-region constraint row, bindable against a row of a spreadsheet grid.
/// Editing the expression immediately fills the parsed meaning (or the parse error),
/// which a view can surface in a tooltip.
/// </summary>
public sealed partial class ConstraintRowViewModel : ObservableObject
{
    private readonly Func<IReadOnlyList<Factor>>? _factors;
    private readonly Action? _changed;

    /// <param name="factors">Lazy source of the current study's factors; called once per parse.</param>
    /// <param name="changed">Raised after every edit of the expression.</param>
    public ConstraintRowViewModel(Func<IReadOnlyList<Factor>>? factors = null, Action? changed = null)
    {
        _factors = factors;
        _changed = changed;
    }

    /// <summary>Editable constraint expression (e.g. <c>A + B &lt;= 1.2</c>).</summary>
    [ObservableProperty] private string _expression = string.Empty;

    /// <summary>Parsed meaning, or the parse error; empty when blank or no factors exist.</summary>
    [ObservableProperty] private string _meaning = string.Empty;

    [ObservableProperty] private bool _hasError;

    /// <summary>True when <see cref="Meaning"/> holds any text.</summary>
    public bool HasMeaning => !string.IsNullOrEmpty(Meaning);

    partial void OnExpressionChanged(string value)
    {
        // Meaning is refreshed before the change callback runs, so listeners see the row already
        // reparsed.
        Refresh();
        _changed?.Invoke();
    }

    /// <summary>
    /// HasMeaning is derived, so it has to be announced by hand whenever Meaning changes.
    /// </summary>
    partial void OnMeaningChanged(string value) => OnPropertyChanged(nameof(HasMeaning));

    /// <summary>
    /// Reparses <see cref="Expression"/> into <see cref="Meaning"/> and <see cref="HasError"/>.
    /// </summary>
    public void Refresh()
    {
        // Blank or whitespace-only text is treated as no constraint at all, never as an error.
        if (string.IsNullOrWhiteSpace(Expression))
        {
            Meaning = string.Empty;
            HasError = false;
            return;
        }

        List<Factor> factors;
        try
        {
            // The factor source is read fresh on every parse, so a row picks up factors added or
            // renamed since it was typed.
            factors = new List<Factor>(_factors?.Invoke() ?? Array.Empty<Factor>());
        }
        catch (Exception)
        {
            // A misbehaving factor source must not crash the grid; leave the row quiet.
            Meaning = string.Empty;
            HasError = false;
            return;
        }

        // Without factors no name can resolve, so the row stays quiet instead of flagging every
        // expression as an error.
        if (factors.Count == 0)
        {
            Meaning = string.Empty;
            HasError = false;
            return;
        }

        if (ConstraintParser.TryParse(Expression, factors, out var parsed, out var error))
        {
            Meaning = parsed!.Display;
            HasError = false;
        }
        else
        {
            // A failed parse always sets HasError, even when the parser gives no message.
            Meaning = error ?? string.Empty;
            HasError = true;
        }
    }
}
