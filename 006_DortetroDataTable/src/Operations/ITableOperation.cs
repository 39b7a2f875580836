using System.Collections.Generic;

namespace Dortetro.DataTable.Operations;

/// <summary>An operation that builds a new table from one or more input tables.</summary>
public interface ITableOperation
{
    /// <summary>Key under which the operation is registered in <see cref="TableOperationFactory"/>.</summary>
    string OperationKey { get; }

    TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters);
}
