namespace ObtaRen.Core.Import;

/// <summary>Outcome of an import. <paramref name="ImportedCount"/> are values written into the table;
/// <paramref name="ConflictCount"/> are excess replications from the new file landing as result
/// designations; <paramref name="SkippedConflicts"/> are excess values that found no designation to
/// land in; <paramref name="UnmatchedRows"/> are file rows whose level combination is not in the
/// run order at all.</summary>
/// <param name="WarningCells">Cells the user must double-check after the import, mapped to the
/// review's orange highlight: measured values and level cells that disagreed with the design. A
/// structural problem — file read error, unrecognized layout — raises <see cref="Issues"/>
/// instead.</param>
public sealed record MeasurementImportResult(
    int ImportedCount,
    int ConflictCount,
    int SkippedConflicts,
    int MatchedRows,
    int UnmatchedRows,
    bool Aborted,
    IReadOnlyList<ImportIssue> Issues,
    IReadOnlyList<CellRef> WarningCells)
{
    /// <summary>
    /// Shared result for when nothing was imported: every count is zero, it is not aborted, and
    /// both lists are empty arrays rather than null. So HasIssues is false, no banner shows, and
    /// callers can read Count without a null check.
    /// </summary>
    public static readonly MeasurementImportResult Empty = new(0, 0, 0, 0, 0, false, Array.Empty<ImportIssue>(), Array.Empty<CellRef>());

    /// <summary>True when the file could not be used as-is — the left-over banner, which is
    /// mapped to a dismissible review warning. Soft warnings stay color-coded, not banner'd.</summary>
    public bool HasIssues => Issues.Count > 0;
}
