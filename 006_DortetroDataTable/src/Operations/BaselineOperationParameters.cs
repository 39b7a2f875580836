using System.Collections.Generic;

namespace Dortetro.DataTable.Operations;

/// <summary>
/// Settings for BaselineOperation; the operation rejects any other parameter type.
/// </summary>
public sealed class BaselineOperationParameters : ITableOperationParameters
{
    /// <summary>Columns to transform. Column names may be encoded column references.</summary>
    public required IReadOnlyList<string> Columns { get; init; }

    /// <summary>Baseline evaluation method.</summary>
    public BaselineMethod Method { get; init; }

    /// <summary>Custom baseline value, used by <see cref="BaselineMethod.SubtractCustom"/>.</summary>
    public double CustomValue { get; init; }

    /// <summary>Window size, used by <see cref="BaselineMethod.SubtractMeanFirstN"/>. Minimum 1.</summary>
    public int NRows { get; init; } = 3;
}
