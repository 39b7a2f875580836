/*
 * Holds bindable state for the design builder's strategy comparison, simulator, grid simulation,
 * model selection, diagnostics and robust-design views. Each field marked ObservableProperty gets
 * a CommunityToolkit-generated public property, named without the underscore and with a capital
 * first letter. Its setter raises PropertyChanged only when the new value differs, so bound views
 * refresh.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Evaluation;
using Dortetro.Output.Documents;

namespace ObtaRen.Desktop.ViewModels;

public sealed partial class DesignBuilderViewModel : ObservableObject, IRunExclusionSource, IDisposable
{
    [ObservableProperty]
    private int _strategyActiveFactors;

    [ObservableProperty]
    private int _strategyFactorCount;

    [ObservableProperty]
    private ScreeningStrategyDesign? _strategyScreeningDesign;

    [ObservableProperty]
    private RsmStrategyDesign? _strategyRsmDesign;

    [ObservableProperty]
    private int _strategyValidationRuns;

    /// <summary>
    /// Nullable document fields like this one start as null, the language default, until a document
    /// is assigned.
    /// </summary>
    [ObservableProperty]
    private OutputDocument? _strategyComparisonDocument;

    [ObservableProperty]
    private bool _hasStrategyFactors;

    [ObservableProperty]
    private int _strategyMaxActive;

    [ObservableProperty]
    private int _strategyCenterPoints;

    [ObservableProperty]
    private OutputDocument? _screeningComparisonDocument;

    [ObservableProperty]
    private OutputDocument? _rsmComparisonDocument;

    [ObservableProperty]
    private IReadOnlyList<DesignEvaluationVariant>? _strategyScreeningVariants;

    [ObservableProperty]
    private IReadOnlyList<DesignEvaluationVariant>? _strategyRsmVariants;

    [ObservableProperty]
    private bool _powerCurveSaturated;

    [ObservableProperty]
    private string? _powerHighlight;

    /// <summary>
    /// Assigning a new collection raises this property's change notification, while adding or
    /// removing rows raises the collection's own CollectionChanged instead.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SimulatorFactorRow> _simulatorRows;

    /// <summary>
    /// Int fields such as this draw count start at 0 until assigned.
    /// </summary>
    [ObservableProperty]
    private int _simulatorDraws;

    [ObservableProperty]
    private OutputDocument? _simulatorDocument;

    [ObservableProperty]
    private IReadOnlyList<SimulatorPanel>? _simulatorPanels;

    [ObservableProperty]
    private bool _hasSimulatorResult;

    [ObservableProperty]
    private int _gridDrawsPerCell;

    [ObservableProperty]
    private OutputDocument? _gridSimulatorDocument;

    [ObservableProperty]
    private bool _hasGridResult;

    /// <summary>
    /// Like the simulator rows, item edits notify through CollectionChanged, not through this
    /// property.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<SimulatorResponseRow> _simulatorResponseRows;

    [ObservableProperty]
    private IReadOnlyList<SimulatorEffectPanel>? _simulatorEffectPanels;

    [ObservableProperty]
    private MixtureDirection _traceDirection;

    [ObservableProperty]
    private string _modelSelEmptyHint;

    [ObservableProperty]
    private OutputDocument? _combinedModelSelDocument;

    [ObservableProperty]
    private IReadOnlyList<DiagnosticPanel>? _diagnosticsPanels;

    [ObservableProperty]
    private OutputDocument? _robustDocument;

    [ObservableProperty]
    private bool _hasRobustResult;

    /// <summary>
    /// Both chart flags default to false and are separate properties, so either can be set without
    /// changing the other.
    /// </summary>
    [ObservableProperty]
    private bool _usePlotlyContour;

    [ObservableProperty]
    private bool _usePlotly3D;
}
