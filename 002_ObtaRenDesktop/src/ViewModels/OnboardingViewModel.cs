using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The short first-run tour: a few steps shown one after the other; finishing or skipping it raises
/// <see cref="Completed"/>, and <see cref="DontShowAgain"/> decides whether it comes back.
/// </summary>
public sealed partial class OnboardingViewModel : ObservableObject
{
    private static readonly string[] StepKeys = ["Onboarding.Step1", "Onboarding.Step2", "Onboarding.Step3"];

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private int _stepIndex;
    [ObservableProperty] private bool _dontShowAgain = true;

    public event EventHandler? Completed;

    public IReadOnlyList<string> Steps => StepKeys;

    public string CurrentText => Loc.T(StepKeys[StepIndex]);

    /// <summary>Starts the tour at its first step; a running tour is left as it is.</summary>
    public void Start()
    {
        if (IsActive) return;
        StepIndex = 0;
        IsActive = true;
        OnPropertyChanged(nameof(CurrentText));
    }

    [RelayCommand]
    private void Next()
    {
        if (!IsActive) return;
        if (StepIndex + 1 < StepKeys.Length)
        {
            StepIndex++;
            OnPropertyChanged(nameof(CurrentText));
        }
        else
        {
            Finish();
        }
    }

    [RelayCommand]
    private void Finish()
    {
        if (!IsActive) return;
        IsActive = false;
        Completed?.Invoke(this, EventArgs.Empty);
    }
}
