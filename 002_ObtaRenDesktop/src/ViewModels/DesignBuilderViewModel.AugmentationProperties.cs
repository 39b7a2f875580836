using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObtaRen.Core.Augmentation;
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;
using ObtaRen.Desktop.Controls;
using Dortetro.DataTable;
using Dortetro.Output.Documents;

namespace ObtaRen.Desktop.ViewModels;

/// <summary>
/// The design builder &#8212; the GUI for augmenting and randomizing a completed
/// experiment. An imported datastore is held at the top; the augmentation tools
/// (axial / optimal / fold) and the randomization tool each read and write that
/// one shared store. Bound to by <c>DesignBuilderView.axaml</c>.
/// </summary>
public sealed partial class DesignBuilderViewModel : ObservableObject, IRunExclusionSource, IDisposable
{
    /// <summary>True when an overlay is available.</summary>
    [ObservableProperty] private bool _hasOverlay;

    /// <summary>The overlay axis options.</summary>
    [ObservableProperty] private IReadOnlyList<string> _overlayAxisOptions = [];

    /// <summary>The overlay X axis.</summary>
    [ObservableProperty]
    private string? _overlayXAxis;

    /// <summary>The overlay Y axis.</summary>
    [ObservableProperty]
    private string? _overlayYAxis;

    /// <summary>Current surface-chart X marker.</summary>
    [ObservableProperty] private double _overlayMarkerX;

    /// <summary>Current surface-chart Y marker.</summary>
    [ObservableProperty] private double _overlayMarkerY;

    /// <summary>The shared data store (imported or generated).</summary>
    [ObservableProperty]
    private IDataStore? _dataStore;

    /// <summary>True while a background design/augmentation run is in progress.</summary>
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>The busy message.</summary>
    [ObservableProperty]
    private string _busyMessage;

    /// <summary>The run to duplicate.</summary>
    [ObservableProperty] private int _runToDuplicate;

    /// <summary>The auto-randomization status shown in the header.</summary>
    [ObservableProperty]
    private string _randomizationStatus;

    /// <summary>
    /// True while the current sample order is a reshuffle.
    /// </summary>
    [ObservableProperty]
    private bool _randomizationReshuffled;

    /// <summary>The augmentation kind (none / axial / face-centered / center / optimal / fold-over).</summary>
    [ObservableProperty]
    private AugmentationKind _augmentKind = AugmentationKind.None;

    /// <summary>Fold-over mode &#8212; full or single-factor.</summary>
    [ObservableProperty] private FoldOverMode _augmentFoldMode = FoldOverMode.AllFactors;

    /// <summary>Single-factor fold count, 1..k.</summary>
    [ObservableProperty] private int _augmentFoldFactor = 1;

    /// <summary>Fold-over center points to add.</summary>
    [ObservableProperty] private int _augmentFoldCenterPoints;

    /// <summary>Axial placement — standard alpha or face-centered.</summary>
    [ObservableProperty] private AxialPlacement _augmentAxialPlacement = AxialPlacement.Rotatable;

    /// <summary>Axial alpha distance (read when placement is Standard).</summary>
    [ObservableProperty] private double _augmentAxialAlpha = 1.414d;

    /// <summary>Axial / center replicate count.</summary>
    [ObservableProperty] private int _augmentAxialCenterPoints = 1;

    /// <summary>Optimal target run count.</summary>
    [ObservableProperty] private int _augmentOptimalRuns;

    /// <summary>Optimal selection criterion.</summary>
    [ObservableProperty] private OptimalityCriterion _augmentOptimalCriterion = OptimalityCriterion.D;

    /// <summary>Optimal model — linear or full quadratic.</summary>
    [ObservableProperty] private RsmModelKind _augmentOptimalModel = RsmModelKind.MainEffects;

    /// <summary>Last augmentation report, shown in the report area.</summary>
    [ObservableProperty] private string _augmentReport;

    /// <summary>True when augmented runs are present.</summary>
    [ObservableProperty]
    private bool _hasAugmentedRuns;

    /// <summary>The observed confirmation response text.</summary>
    [ObservableProperty]
    private string _confirmationObservedText;

    /// <summary>The current model prediction at the recommended optimum point.</summary>
    [ObservableProperty]
    private string _confirmationPredictionText;

    /// <summary>The confirmation summary text.</summary>
    [ObservableProperty]
    private string _confirmationSummaryText;

    /// <summary>True while confirmation rows are loaded for export.</summary>
    [ObservableProperty]
    private bool _hasConfirmationRuns;

    /// <summary>The rendered confirmation table.</summary>
    [ObservableProperty]
    private string _confirmationTableText;

    /// <summary>Target detectable effect.</summary>
    [ObservableProperty]
    private double _powerDelta = 5.0;

    /// <summary>Significance level (type-I error rate).</summary>
    [ObservableProperty]
    private double _powerAlphaLevel = 0.05;

    /// <summary>Largest replicate count the curve searches up to.</summary>
    [ObservableProperty]
    private int _powerMaxReplicates = 200;

    /// <summary>True when the power analysis is read by effect size.</summary>
    [ObservableProperty]
    private bool _powerByEffectSize;

    /// <summary>The latest power document, for print and export.</summary>
    [ObservableProperty]
    private OutputDocument? _powerDocument;

    /// <summary>The power curve chart series.</summary>
    [ObservableProperty]
    private IReadOnlyList<LineSeries> _powerSeries = [];
}
