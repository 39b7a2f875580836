namespace ObtaRen.Core.Import;

/// <summary>How imported measurements are matched to design runs. ByRunId and ByRowOrder are the desktop's names.</summary>
public enum ImportMatchMode
{
    RunId,
    RowOrder,
    ByRunId = RunId,
    ByRowOrder = RowOrder,
}
