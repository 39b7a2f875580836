namespace ObtaRen.Core.Import;

/// <summary>A cell position.</summary>
/// <param name="Row">Row index.</param>
/// <param name="Column">Column index.</param>
public readonly record struct CellRef(int Row, int Column);

/// <summary>One rejected piece of source data.</summary>
/// <param name="Kind">What was wrong with it.</param>
/// <param name="SourceLine">Line of the source.</param>
/// <param name="SourceColumn">Source column of the offending value.</param>
/// <param name="TargetColumn">Target column the value was destined for.</param>
/// <param name="RawText">The offending text.</param>
public sealed record ImportIssue(
    ImportIssueKind Kind,
    int SourceLine,
    string SourceColumn,
    string TargetColumn,
    string RawText);

/// <summary>
/// One instruction: put this source column into this target column, under this name.
/// </summary>
/// <param name="TargetColumn">Target column index.</param>
/// <param name="TargetName">Name to give the target column.</param>
/// <param name="SourceColumn">Source column index.</param>
public sealed record MeasurementMapping(int TargetColumn, string TargetName, int SourceColumn);

/// <summary>
/// What the importer will do with the source columns. Plain data, no UI.
/// </summary>
/// <remarks>
/// <see cref="RunIdSourceColumn"/> selects the source column to match runs against.
/// </remarks>
public sealed record MeasurementImportPlan
{
    public ImportMatchMode MatchMode { get; init; }

    /// <summary>
    /// Defaults to -1, which is not a valid column index, so a plan that never sets this has no
    /// run-id column.
    /// </summary>
    public int RunIdSourceColumn { get; init; } = -1;

    /// <summary>
    /// Defaults to an empty list rather than null, so callers can enumerate the mappings without a
    /// null check.
    /// </summary>
    public IReadOnlyList<MeasurementMapping> Mappings { get; init; } = Array.Empty<MeasurementMapping>();

    public ImportConflictPolicy Conflict { get; init; }

    /// <summary>
    /// Defaults to true, so a plan built with an initializer must set this to false explicitly.
    /// </summary>
    public bool OnlyMatchingRuns { get; init; } = true;
}
