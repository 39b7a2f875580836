using CommunityToolkit.Mvvm.ComponentModel;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Desirability;

namespace ObtaRen.Desktop.ViewModels;

public sealed partial class DesignBuilderViewModel : ObservableObject, IRunExclusionSource, IDisposable
{
    // ── Eval Surface ──────────────────────────────────────────
    [ObservableProperty] private double[,]? _evalSurface;
    /// <summary>
    /// Nothing ties this flag to EvalSurface; code that assigns the surface must set it too, since
    /// each generated setter notifies only its own property.
    /// </summary>
    [ObservableProperty] private bool _hasEvalResult;
    [ObservableProperty] private bool _show3D;

    // ── Prediction Profiler ──────────────────────────────────
    [ObservableProperty] private PredictionProfiler? _profiler;
    [ObservableProperty] private IReadOnlyList<string>? _profilerFactorNames;
    /// <summary>
    /// Shown as the response label until a name is assigned.
    /// </summary>
    [ObservableProperty] private string _profilerResponseName = "Response";

    // ── Cartesian slice view ─────────────────────────────────
    [ObservableProperty] private string _cartesianXName;
    [ObservableProperty] private string _cartesianYName;

    // ── Diagnostics ──────────────────────────────────────────
    [ObservableProperty] private double[]? _residVsFitX;
    /// <summary>
    /// The generated setter notifies only when the field is reassigned, so editing an existing
    /// array in place leaves bound plots stale; assign a new array instead.
    /// </summary>
    [ObservableProperty] private double[]? _residVsFitY;
    [ObservableProperty] private double[]? _residOrderX;
    [ObservableProperty] private double[]? _residOrderY;
    /// <summary>
    /// The generated property drops the underscore and capitalizes the first letter, so bindings
    /// use QQTheoretical.
    /// </summary>
    [ObservableProperty] private double[]? _qQTheoretical;
    [ObservableProperty] private double[]? _qQSample;
    [ObservableProperty] private double[]? _residHistogram;

    // ── Desirability & Custom Design ─────────────────────────
    [ObservableProperty] private IReadOnlyList<DesirabilityTrace>? _desirabilityTraces;

    // ── Graphics / Power tab ─────────────────────────────────
    /// <summary>
    /// Number of columns in the Graphics Overview grid (default 2).
    /// Set by user via the cols spinbox in DesignBuilderView.
    /// </summary>
    [ObservableProperty] private int _graphicColumns = 2;

    /// <summary>
    /// Height in pixels for each plot cell.
    /// Set by user via the cell-height spinbox in DesignBuilderView.
    /// </summary>
    [ObservableProperty] private double _graphicPanelHeight = 340;

    /// <summary>
    /// Width in pixels for each plot cell.
    /// Set by user via the cell-width spinbox in DesignBuilderView.
    /// </summary>
    [ObservableProperty] private double _graphicPanelWidth = 450;

    // ── Explorer panel visibility ─────────────────────────────────────────────
    /// <summary>True when the Explorer panel is expanded.</summary>
    [ObservableProperty] private bool _isExplorerVisible = true;

    // ── Tri-Surface (3-component mixture) ────────────────────────────────────
    /// <summary>Ternary barycentric surface data. Non-null for 3-component mixture designs.</summary>
    [ObservableProperty] private TernarySurfaceData? _ternary;

    /// <summary>Component names for the 3 ternary axes (e.g. ["A", "B", "C"]).</summary>
    [ObservableProperty] private IReadOnlyList<string>? _ternaryComponentNames;

    /// <summary>True = show pseudocomponent view.</summary>
    [ObservableProperty] private bool _ternaryPseudo;

    /// <summary>Label placement policy: show every Nth axis tick (default 1 = every tick).</summary>
    [ObservableProperty] private int _ternaryLabelEveryNth = 1;

    // ── Optimize Results (post Run Optimize) ─────────────────────────────────
    [ObservableProperty] private string _optimizeResultsText = string.Empty;
    /// <summary>
    /// Not derived from OptimizeResultsText; emptying the text leaves this flag unchanged.
    /// </summary>
    [ObservableProperty] private bool _hasOptimizeResult;

    /// <summary>
    /// When true, the Run Optimize handler uses robust optimization.
    /// </summary>
    [ObservableProperty] private bool _robustOptimize;

    /// <summary>
    /// Spread used by robust optimization.
    /// </summary>
    [ObservableProperty] private double _robustOptSpread;

    // ── validation panel ─────────────────────────────────
    [ObservableProperty] private string _validationText = string.Empty;
    /// <summary>
    /// Kept separately from ValidationText and must be updated with it.
    /// </summary>
    [ObservableProperty] private bool _hasValidation;

    // ── Pareto front ─────────────────────────────────────
    [ObservableProperty] private IReadOnlyList<ParetoSolutionRow>? _paretoRows;
    /// <summary>
    /// Assigning the row already selected raises no notification, because the generated setter
    /// skips equal values.
    /// </summary>
    [ObservableProperty] private ParetoSolutionRow? _selectedParetoRow;
    /// <summary>
    /// Not computed from ParetoRows; set it whenever the rows are replaced or cleared.
    /// </summary>
    [ObservableProperty] private bool _hasPareto;

    // ── sensitivity / operating window ───────────────────
    [ObservableProperty] private string _sensitivityText = string.Empty;
    [ObservableProperty] private bool _hasSensitivity;

    // ── Optimization chart data ───────────────────────────────────
    [ObservableProperty] private OverlaySliceResult? _overlaySliceData;
}
