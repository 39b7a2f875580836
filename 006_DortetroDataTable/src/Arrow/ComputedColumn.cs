using Dortetro.Analysis.Formulas;

namespace Dortetro.DataTable.Arrow;

/// <summary>
/// Column whose values come from a formula over other columns (see
/// <see cref="VectorFormulaEngine"/>). The values are cached until <see cref="Invalidate"/>;
/// cell writes and row edits only mark the cache dirty.
/// </summary>
public sealed class ComputedColumn : TypedColumn
{
    private double[] _values = Array.Empty<double>();

    public ComputedColumn(string name, string formula)
        : this(name, formula, new ColumnMetadata())
    {
    }

    public ComputedColumn(string name, string formula, ColumnMetadata metadata)
        : base(name, metadata)
    {
        Formula = formula ?? string.Empty;
        Dependencies = ReadDependencies(Formula);
    }

    public string Formula { get; }

    /// <summary>Names of the columns the formula references.</summary>
    public IReadOnlyList<string> Dependencies { get; }

    /// <summary>True until the formula has been evaluated since the last change.</summary>
    public bool IsDirty { get; private set; } = true;

    public void Invalidate() => IsDirty = true;

    /// <summary>
    /// Evaluates the formula when dirty and returns the values. A formula that fails to parse or
    /// evaluate gives NaN in every row.
    /// </summary>
    public double[] GetComputedValues(IColumnContext context)
    {
        if (!IsDirty && _values.Length == context.RowCount) return _values;
        double[] result;
        try
        {
            result = VectorFormulaEngine.Evaluate(Formula, context).AsNumeric();
        }
        catch (Exception ex) when (ex is FormulaParseException or FormulaEvalException
                                       or Dortetro.MathExpressions.ExpressionSyntaxException)
        {
            result = Array.Empty<double>();
        }
        if (result.Length != context.RowCount)
        {
            var sized = new double[context.RowCount];
            for (int i = 0; i < sized.Length; i++)
                sized[i] = i < result.Length ? result[i] : double.NaN;
            result = sized;
        }
        _values = result;
        IsDirty = false;
        return _values;
    }

    public override int Count => _values.Length;
    public override Type ElementType => typeof(double);

    public override object? GetBoxed(int index) => index < _values.Length ? _values[index] : double.NaN;
    public override void SetBoxed(int index, object? value) => Invalidate();
    public override void AddBoxed(object? value) => Invalidate();
    public override void InsertAt(int index, object? value) => Invalidate();
    public override void RemoveAt(int index) => Invalidate();
    public override void PadTo(int rowCount) => Invalidate();

    public override void Clear()
    {
        _values = Array.Empty<double>();
        Invalidate();
    }

    public override object?[] GetSnapshot() => _values.Select(v => (object?)v).ToArray();
    public override void RestoreSnapshot(object?[] snapshot) => Invalidate();

    public override TypedColumn CloneStructure() =>
        new ComputedColumn(Name, Formula, Metadata.Clone()) { IsHidden = IsHidden, DefaultValue = DefaultValue };

    private static IReadOnlyList<string> ReadDependencies(string formula)
    {
        if (string.IsNullOrWhiteSpace(formula)) return Array.Empty<string>();
        try { return VectorFormulaEngine.GetReferencedColumns(formula); }
        catch (Dortetro.MathExpressions.ExpressionSyntaxException) { return Array.Empty<string>(); }
    }
}
