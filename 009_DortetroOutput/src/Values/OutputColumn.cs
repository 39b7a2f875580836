namespace Dortetro.Output.Values;

/// <summary>
/// One table column: Name, Tag and Kind describe it, and Values holds its cells.
/// </summary>
public sealed class OutputColumn
{
    public string Name { get; set; } = string.Empty;
    public string Tag { get; set; } = string.Empty;
    public ColumnKind Kind { get; set; }
    public List<OutputValue> Values { get; set; } = new();

    /// <summary>Column-level formatting hint; applies only to Double columns. Null inherits global.</summary>
    public string? NumericFormat { get; set; }

    /// <summary>Optional Help-registry topic id. Null → header click does nothing.</summary>
    public string? HelpId { get; set; }
}
