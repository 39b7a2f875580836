/*
 * Holds the design builder's bindable state as private fields marked [ObservableProperty], which
 * the CommunityToolkit generator turns into public properties that raise change notifications, so
 * the class must be partial. No logic runs here; values are set and read elsewhere through the
 * generated properties.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Models;
using Dortetro.Output.Documents;

namespace ObtaRen.Desktop.ViewModels;

public sealed partial class DesignBuilderViewModel : ObservableObject, IRunExclusionSource, IDisposable
{
    /// <summary>
    /// The generated property drops the underscore and capitalises, so _ccdAlpha becomes CcdAlpha;
    /// only writes through that property raise PropertyChanged, while assigning the field directly
    /// does not.
    /// </summary>
    [ObservableProperty]
    private double _ccdAlpha;

    [ObservableProperty]
    private bool _ccdFractional;

    /// <summary>
    /// No field has an initializer, so numbers start at 0 and bools at false until set.
    /// </summary>
    [ObservableProperty]
    private int _blocks;

    [ObservableProperty]
    private bool _powerBasedReplications;

    [ObservableProperty]
    private double _powerAlpha;

    [ObservableProperty]
    private double _powerTarget;

    [ObservableProperty]
    private double _powerEffectF2;

    /// <summary>
    /// Strings start null rather than empty.
    /// </summary>
    [ObservableProperty]
    private string _powerInfo;

    [ObservableProperty]
    private RandomizeScope _randomizeScope;

    [ObservableProperty]
    private bool _designModelCustomised;

    [ObservableProperty]
    private string _designModelHierarchyWarning;

    [ObservableProperty]
    private string _statusMessage;

    [ObservableProperty]
    private bool _statusIsError;

    [ObservableProperty]
    private string _summary;

    [ObservableProperty]
    private string _warningsText;

    [ObservableProperty]
    private string _aliasText;

    [ObservableProperty]
    private bool _hasDesign;

    [ObservableProperty]
    private TransformChoice _selectedTransform;

    [ObservableProperty]
    private ModelSelectionMethod _selectionMethod;

    [ObservableProperty]
    private double _selectionAlpha;

    /// <summary>
    /// Document fields stay null until something assigns them.
    /// </summary>
    [ObservableProperty]
    private OutputDocument _modelSelDocument;

    [ObservableProperty]
    private OutputDocument _diagnosticsDocument;

    [ObservableProperty]
    private OutputDocument _evaluationDocument;

    [ObservableProperty]
    private double _effectSignalToNoise;

    [ObservableProperty]
    private double _effectPowerAlpha;

    /// <summary>
    /// The generated setter compares with default equality, which is reference equality for arrays,
    /// so editing cells in place or reassigning the same array raises no notification.
    /// </summary>
    [ObservableProperty]
    private double[,] _evaluationCorrelation;

    /// <summary>
    /// The same holds for this list: only a new reference notifies.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> _evaluationCorrelationLabels;

    [ObservableProperty]
    private int _variantAdditional;

    [ObservableProperty]
    private int _variantLackOfFit;

    [ObservableProperty]
    private int _variantReplicates;

    [ObservableProperty]
    private int _variantCenter;

    [ObservableProperty]
    private bool _variantBusy;

    [ObservableProperty]
    private string _variantStatus;

    [ObservableProperty]
    private string _evalResultsText;

    [ObservableProperty]
    private OutputDocument _evalDocument;

    [ObservableProperty]
    private string _evalRobustnessText;
}
