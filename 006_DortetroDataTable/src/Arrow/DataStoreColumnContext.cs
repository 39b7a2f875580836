using Dortetro.Analysis.Formulas;

namespace Dortetro.DataTable.Arrow;

/// <summary>
/// Adapts an IDataStore to the IColumnContext interface for formula evaluation.
/// Delegates computed column evaluation to ComputedColumn.GetComputedValues(this).
/// </summary>
public class DataStoreColumnContext : IColumnContext
{
    private readonly IDataStore _store;

    public DataStoreColumnContext(IDataStore store)
    {
        _store = store;
    }

    public int RowCount => _store.RowCount;

    public bool HasNumericColumn(string name)
    {
        // Checking existence first lets an unknown name return false without calling GetColumn.
        if (!_store.ContainsColumn(name))
            return false;
        var col = _store.GetColumn(name);
        // Computed columns count as numeric so that formulas can reference other formula columns,
        // which GetNumericValues then evaluates.
        return col is NumericColumn || col is ComputedColumn;
    }

    public bool HasCategoricalColumn(string name)
    {
        if (!_store.ContainsColumn(name))
            return false;
        return _store.GetColumn(name) is CategoricalColumn;
    }

    public bool HasColumn(string name) => _store.ContainsColumn(name);

    /// <summary>
    /// Computed columns are evaluated again on each call with this context, so their formulas can
    /// read other columns; nothing is cached here.
    /// </summary>
    public double[] GetNumericValues(string name)
    {
        var col = _store.GetColumn(name);

        // ComputedColumn — delegate to existing formula evaluator
        if (col is ComputedColumn computed)
            return computed.GetComputedValues(this);

        // NumericColumn — extract typed values
        if (col is NumericColumn numeric)
            return numeric.GetValues();

        // Fallback to raw vector for any other storage type
        return _store.GetNumericVector(name);
    }

    public string[] GetCategoricalValues(string name)
    {
        var col = _store.GetColumn(name);
        if (col is CategoricalColumn cat)
            return cat.GetValues();

        return _store.GetCategoricalVector(name);
    }
}
