using ObtaRen.Core.Analysis;

namespace ObtaRen.Core.Persistence;

/// <summary>
/// The caption set of the PDF report and the Excel export. Every string the report writes
/// itself lives here — section titles, column captions and the run/strategy captions — so a
/// caller can hand <see cref="ReportPdfBuilder"/> and <see cref="ExcelReportBuilder"/> a
/// translated or branded artifact end to end.
/// </summary>
public sealed record DoeReportLabels
{
    /// <summary>Document title — <c>"ObtaRen — Design of Experiments Report"</c>.</summary>
    public string Title { get; init; } = "ObtaRen — Design of Experiments Report";

    /// <summary>Section caption — <c>"Responses"</c>.</summary>
    public string ResponsesSection { get; init; } = "Responses";

    /// <summary>Section caption — <c>"Factors"</c>.</summary>
    public string FactorsSection { get; init; } = "Factors";

    /// <summary>Section caption — <c>"Design"</c>.</summary>
    public string DesignSection { get; init; } = "Design";

    /// <summary>Section caption — <c>"Evaluation"</c>.</summary>
    public string EvaluationSection { get; init; } = "Evaluation";

    /// <summary>Section caption — <c>"Optimization"</c>.</summary>
    public string OptimizationSection { get; init; } = "Optimization";

    /// <summary>Section caption — <c>"Excluded runs"</c>.</summary>
    public string ExclusionsSection { get; init; } = "Excluded runs";

    /// <summary>Column caption — <c>"Name"</c>.</summary>
    public string ColName { get; init; } = "Name";

    /// <summary>Column caption — <c>"Goal"</c>.</summary>
    public string ColGoal { get; init; } = "Goal";

    /// <summary>Column caption — <c>"Target"</c>.</summary>
    public string ColTarget { get; init; } = "Target";

    /// <summary>Column caption — <c>"Lower"</c>.</summary>
    public string ColLower { get; init; } = "Lower";

    /// <summary>Column caption — <c>"Upper"</c>.</summary>
    public string ColUpper { get; init; } = "Upper";

    /// <summary>Column caption — <c>"Importance"</c>.</summary>
    public string ColImportance { get; init; } = "Importance";

    /// <summary>Column caption — <c>"Type"</c>.</summary>
    public string ColType { get; init; } = "Type";

    /// <summary>Column caption — <c>"Min / levels"</c>, the factor lower bound or level list.</summary>
    public string ColLevels { get; init; } = "Min / levels";

    /// <summary>Column caption — <c>"Max"</c>.</summary>
    public string ColMax { get; init; } = "Max";

    /// <summary>Column caption — <c>"Run"</c>.</summary>
    public string RunLabel { get; init; } = "Run";

    /// <summary>Column caption — <c>"Type"</c>, the run's design kind.</summary>
    public string TypeLabel { get; init; } = "Type";

    /// <summary>Column caption — <c>"Strategy / model"</c>.</summary>
    public string StrategyModelLabel { get; init; } = "Strategy / model";

    /// <summary>Column caption — <c>"Runs"</c>, the design's run count.</summary>
    public string RunsLabel { get; init; } = "Runs";

    /// <summary>Column caption — <c>"Reason"</c>.</summary>
    public string ColReason { get; init; } = "Reason";

    /// <summary>Column caption — <c>"Excluded at (UTC)"</c>.</summary>
    public string ColExcludedAt { get; init; } = "Excluded at (UTC)";

    /// <summary>Lead-in under the Excluded-runs heading.</summary>
    public string ExclusionsNote { get; init; } = "These runs are kept in the data table but left out of every model fit.";

    /// <summary>
    /// Renders any enum the builders write — <see cref="DesignKind"/>,
    /// <see cref="FactorReductionStrategy"/>, <see cref="ModelTerm"/>, <see cref="Goal"/>,
    /// <see cref="FactorType"/>; the default renders each value's <c>ToString()</c> text,
    /// or an empty string for <c>null</c>.
    /// </summary>
    public System.Func<object, string> LocalizeEnum { get; init; } = v => v?.ToString() ?? string.Empty;

    /// <summary>
    /// English captions with each enum rendered as its enum name.
    /// </summary>
    public static DoeReportLabels Default { get; } = new();
}
