namespace ObtaRen.Core.Import;

/// <summary>A problem found while importing measurements. UnparsableValue and DuplicateSetting are the desktop's names.</summary>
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
    UnparsableValue = NotParsable,
    DuplicateSetting = DuplicateRunId,
}
