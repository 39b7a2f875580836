namespace ObtaRen.Core.Import;

/// <summary>How imported measurements are matched to design runs.</summary>
public enum ImportMatchMode
{
    RunId,
    RowOrder,
}
