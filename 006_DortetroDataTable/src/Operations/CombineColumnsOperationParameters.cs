using System.Collections.Generic;

namespace Dortetro.DataTable.Operations;

/// <summary>
/// Settings for CombineColumnsOperation; the operation rejects any other parameter type, and the
/// label and data names must be non-blank and different.
/// </summary>
public sealed class CombineColumnsOperationParameters : ITableOperationParameters
{
    /// <summary>Columns whose values are stacked. Column names may be encoded column references.
    /// At least two are required — one column is a plain copy, which misses the point.</summary>
    public required IReadOnlyList<string> SourceColumns { get; init; }

    /// <summary>Name of the generated column holding the source column name.</summary>
    public string LabelColumnName { get; init; } = "Source";

    /// <summary>Name of the generated column holding the cell values.</summary>
    public string DataColumnName { get; init; } = "Value";

    /// <summary>If <c>true</c>, adds a 1-based <c>RowIndex</c> column tracking the original row.</summary>
    public bool IncludeRowIndex { get; init; }

    /// <summary>If <c>true</c>, every non-source column is carried onto each produced row.</summary>
    public bool IncludeNonSelected { get; init; }

    /// <summary>If <c>true</c>, cells that are empty (null, blank string, NaN) are skipped. On by default.</summary>
    public bool SkipEmpty { get; init; } = true;
}
