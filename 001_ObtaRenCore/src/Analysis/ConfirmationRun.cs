namespace ObtaRen.Core.Analysis;

/// <summary>
/// One user-entered confirmation run for model verification. The coded
/// point is the run's settings in experimental-factor space; the observed
/// value is the user's measurement at that point.
/// </summary>
public sealed record ConfirmationRun(IReadOnlyList<double> CodedPoint, double Observed);

/// <summary>
/// Per-run result of the confirmation test: the model prediction at the run's
/// coded point, its prediction interval, and the run's test statistics.
/// </summary>
public sealed record ConfirmationRunResult(
    ConfirmationRun Run,
    double Predicted,
    double PiLower,
    double PiUpper,
    double Residual,
    double StandardError,
    double TStatistic,
    double PValue,
    bool WithinInterval,
    bool IncludedInJointTest);

/// <summary>
/// Joint-F test result over all confirmation runs, together with the per-run results.
/// </summary>
public sealed record ConfirmationResult(
    IReadOnlyList<ConfirmationRunResult> Runs,
    double FStatistic,
    int DfNumerator,
    int DfDenominator,
    double PValue,
    bool ModelConfirmed);
