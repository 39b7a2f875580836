using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// One confirmation-run row: the operator runs a canvas design point, enters the observed
/// response, and the app compares it with the model's prediction and prediction interval.
/// </summary>
public sealed partial class ConfirmationRunVm : ObservableObject
{
    /// <summary>
    /// The coded settings list is kept as given, not copied; the caller must not mutate it
    /// afterwards.
    /// </summary>
    public ConfirmationRunVm(IReadOnlyList<double> coded, string response, double observed)
    {
        Coded = coded;
        Response = response;
        Observed = observed;
    }

    /// <summary>Coded setting of every factor at this run.</summary>
    public IReadOnlyList<double> Coded { get; }

    public string Response { get; }

    public double Observed { get; }

    [ObservableProperty] private string _settingsText = string.Empty;
    [ObservableProperty] private string _observedText = string.Empty;

    /// <summary>
    /// The result cells start as the same "—" placeholders that ClearResult restores, so a fresh
    /// row and a cleared row look identical.
    /// </summary>
    [ObservableProperty] private string _predictedText = "—";
    [ObservableProperty] private string _residualText = "—";
    [ObservableProperty] private string _piText = "—";
    [ObservableProperty] private string _tText = "—";
    [ObservableProperty] private string _pText = "—";
    [ObservableProperty] private string _verdictGlyph = string.Empty;
    [ObservableProperty] private bool _withinPi;

    /// <summary>Resets the result cells to their empty "not yet analysed" state.</summary>
    public void ClearResult()
    {
        PredictedText = "—";
        ResidualText = "—";
        PiText = "—";
        TText = "—";
        PText = "—";
        VerdictGlyph = string.Empty;
        // Clearing also drops the within-interval flag, so a stale verdict never outlives its
        // numbers.
        WithinPi = false;
    }
}
