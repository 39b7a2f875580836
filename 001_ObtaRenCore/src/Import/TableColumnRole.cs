namespace ObtaRen.Core.Import;

/// <summary>The role of a table column when a design is built from a table.</summary>
public enum TableColumnRole
{
    Ignore,
    Factor,
    Response,
    /// <summary>The name the import's role picker gives <see cref="Ignore"/>.</summary>
    Empty = Ignore,
}
