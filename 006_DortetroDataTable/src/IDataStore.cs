using System;
using System.Collections.Generic;
using Dortetro.DataTable.Arrow;

namespace Dortetro.DataTable;

/// <summary>
/// A column-oriented data table: columns with metadata, rows of cells, exclusions and computed
/// columns. Implemented by <see cref="ArrowDataTableStore"/>.
/// </summary>
public interface IDataStore
{
    int RowCount { get; }
    int ColumnCount { get; }

    object GetValue(int rowIndex, int colIndex);
    object GetValue(int rowIndex, string columnName);
    void SetValue(int rowIndex, int colIndex, object value);
    void SetValue(int rowIndex, string columnName, object value);

    string GetColumnName(int colIndex);
    int GetColumnIndex(string columnName);
    bool ContainsColumn(string columnName);
    TypedColumn GetColumn(string columnName);
    ColumnMetadata GetColumnMetadata(int colIndex);
    ColumnMetadata GetColumnMetadata(string columnName);
    void SetColumnMetadata(int colIndex, ColumnMetadata metadata);
    Type GetColumnClrType(int colIndex);
    void RenameColumn(string oldName, string newName);
    void SetColumnType(int colIndex, string type);
    void SetColumnUnit(int colIndex, string unit);

    double[] GetNumericVector(string columnName);
    string[] GetCategoricalVector(string columnName);
    IReadOnlyList<string> GetVisibleColumnNames();
    bool IsColumnHidden(int colIndex);
    bool IsRowExcluded(int rowIndex);
    bool IsCellExcluded(int rowIndex, string columnName);

    int AddColumn(string name, Type clrType, bool allowDBNull = true);
    int AddColumn(string name, Type clrType, ColumnMetadata metadata, bool allowDBNull = true);
    int AddRow();
    int AddRow(object[] values);
    int AddComputedColumn(string name, string formula);

    void BeginBulkLoad();
    void EndBulkLoad();
}
