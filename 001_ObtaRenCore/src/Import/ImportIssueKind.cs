namespace ObtaRen.Core.Import;

/// <summary>A problem found while importing measurements.</summary>
public enum ImportIssueKind
{
    NoMatchingRun,
    DuplicateRunId,
    RowOutOfRange,
    NotParsable,
    DateNotNumeric,
    ConflictSkipped,
    DateUnparsable,
    DateParsedWithProbableSwap,
    DateOutsideBatchWindow,
}
