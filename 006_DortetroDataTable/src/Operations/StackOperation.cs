using System;
using System.Collections.Generic;
using System.Globalization;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations
{
    /// <summary>
    /// UNPIVOT / MELT operation: converts a wide table into a long table.
    /// One output column holds the source column name; the other holds the value
    /// from each source column for the same row.
    /// </summary>
    public sealed class StackOperation : ITableOperation
    {
        /// <summary>Stable registry key for this operation.</summary>
        public const string Key = "Stack";

        /// <inheritdoc />
        public string OperationKey => Key;

        /// <summary>Registers the default Stack/Unpivot factory in <see cref="TableOperationFactory"/>.</summary>
        public static void RegisterDefault()
        {
            TableOperationFactory.Register(Key, () => new StackOperation());
        }

        /// <inheritdoc />
        public TableOperationResult<IDataStore> Execute(
            IReadOnlyList<IDataStore> inputs,
            ITableOperationParameters parameters)
        {
            if (inputs == null || inputs.Count != 1)
            {
                return TableOperationResult<IDataStore>.Fail(
                    "Stack expects exactly one input table.");
            }

            var input = inputs[0];
            if (input == null)
            {
                return TableOperationResult<IDataStore>.Fail("Input table is null.");
            }

            if (!(parameters is StackOperationParameters p))
            {
                return TableOperationResult<IDataStore>.Fail(
                    "Parameters must be StackOperationParameters.");
            }

            // Fewer than two source columns fails, including a null list.
            if (p.SourceColumns == null || p.SourceColumns.Count < 2)
            {
                return TableOperationResult<IDataStore>.Fail(
                    "Stack requires at least two source columns.");
            }

            // Resolve and validate source column names against the input store.
            var resolved = new List<string>(p.SourceColumns.Count);
            foreach (var raw in p.SourceColumns)
            {
                // Blank names are rejected before reference extraction.
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return TableOperationResult<IDataStore>.Fail("Empty source column name.");
                }

                string name = ColumnReference.ExtractColumnName(raw);
                if (!input.ContainsColumn(name))
                {
                    return TableOperationResult<IDataStore>.Fail(
                        $"Column '{name}' not found in input table.");
                }

                resolved.Add(name);
            }

            // Decide the value column type. We only treat it as Numerical when EVERY
            // source column is Numerical; otherwise we fall back to Categorical (string)
            // so heterogeneous inputs (numbers + labels) still round-trip.
            bool allNumeric = true;
            foreach (var name in resolved)
            {
                var meta = input.GetColumnMetadata(name);
                // A column without metadata counts as non-numeric, so the value column becomes
                // string.
                if (meta == null || meta.DataType != ColumnDataTypes.Numerical)
                {
                    allNumeric = false;
                    break;
                }
            }

            // Build the output store.
            var output = new ArrowDataTableStore();
            output.AddColumn(
                p.LabelColumnName,
                typeof(string),
                new ColumnMetadata { DataType = ColumnDataTypes.Categorical },
                true);

            if (allNumeric)
            {
                output.AddColumn(
                    p.ValueColumnName,
                    typeof(double),
                    new ColumnMetadata { DataType = ColumnDataTypes.Numerical },
                    true);
            }
            else
            {
                output.AddColumn(
                    p.ValueColumnName,
                    typeof(string),
                    new ColumnMetadata { DataType = ColumnDataTypes.Categorical },
                    true);
            }

            // Emit one output row per (sourceColumn, sourceRow) pair.
            int labelCol = 0;
            // Label is added first and value second, so they are columns 0 and 1.
            int valueCol = 1;
            int sourceRows = input.RowCount;

            // Output is ordered by source column, then source row. At most rows × sources rows are
            // produced.
            foreach (var sourceName in resolved)
            {
                for (int sourceRow = 0; sourceRow < sourceRows; sourceRow++)
                {
                    // When DropExcludedRows is false, excluded rows and cells are melted like any
                    // other.
                    if (p.DropExcludedRows && (input.IsRowExcluded(sourceRow) ||
                                               input.IsCellExcluded(sourceRow, sourceName)))
                    {
                        continue;
                    }

                    object value = input.GetValue(sourceRow, sourceName);
                    // Null values produce no row at all, unlike unparsable values in a numeric
                    // column.
                    if (value == null || value is DBNull)
                    {
                        continue;
                    }

                    int outRow = output.AddRow();
                    output.SetValue(outRow, labelCol, sourceName);

                    if (allNumeric)
                    {
                        if (TryToDouble(value, out double d))
                        {
                            output.SetValue(outRow, valueCol, d);
                        }
                        // Non-numeric source values land as null in a numeric column; preserve
                        // the row (so the count of output rows is predictable) but with no value.
                    }
                    else
                    {
                        output.SetValue(
                            outRow,
                            valueCol,
                            Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                    }
                }
            }

            return TableOperationResult<IDataStore>.Ok(output);
        }

        private static bool TryToDouble(object value, out double result)
        {
            switch (value)
            {
                case double d:
                    result = d;
                    return true;
                case float f:
                    result = f;
                    return true;
                case int i:
                    result = i;
                    return true;
                case long l:
                    result = l;
                    return true;
                case decimal m:
                    result = (double)m;
                    return true;
                case string s when RobustDoubleParser.TryParse(s, out double parsed):
                    result = parsed;
                    return true;
                default:
                    result = double.NaN;
                    return false;
            }
        }
    }
}
