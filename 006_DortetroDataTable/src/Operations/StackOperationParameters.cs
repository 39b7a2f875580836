using System.Collections.Generic;

namespace Dortetro.DataTable.Operations
{
    /// <summary>Parameters for the UNPIVOT / MELT registry operation.</summary>
    public sealed class StackOperationParameters : ITableOperationParameters
    {
        /// <summary>Source columns to melt into rows, in the order they appear in the output. Each entry may be a plain name or an S[name] reference.</summary>
        public required IReadOnlyList<string> SourceColumns { get; init; }

        /// <summary>Name of the output column that receives the source column name for each melted row.</summary>
        public string LabelColumnName { get; init; } = "Label";

        /// <summary>Name of the output column that receives the source value for each melted row.</summary>
        public string ValueColumnName { get; init; } = "Value";

        /// <summary>When true (default), excluded source rows and cells are dropped from the long output.</summary>
        public bool DropExcludedRows { get; init; } = true;
    }
}
