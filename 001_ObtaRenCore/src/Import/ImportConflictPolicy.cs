namespace ObtaRen.Core.Import;

/// <summary>What an import does with a cell that already holds a value. FillEmpty is the desktop's name for FillEmptyOnly.</summary>
public enum ImportConflictPolicy
{
    Abort,
    FillEmptyOnly,
    Overwrite,
}
