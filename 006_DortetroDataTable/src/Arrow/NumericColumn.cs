using System.Globalization;

namespace Dortetro.DataTable.Arrow;

/// <summary>
/// Column of doubles. A missing value is NaN; boxed input is converted to double
/// (text through <see cref="RobustDoubleParser"/>).
/// </summary>
public sealed class NumericColumn : TypedColumn
{
    private readonly List<double> _values;

    /// <param name="rowCount">Initial capacity; the column starts empty.</param>
    public NumericColumn(string name, int rowCount, ColumnMetadata? metadata = null)
        : base(name, metadata)
    {
        _values = new List<double>(Math.Max(0, rowCount));
    }

    public IReadOnlyList<double> Values => _values;

    public double this[int index] => _values[index];

    public override int Count => _values.Count;
    public override Type ElementType => typeof(double);

    public void Add(double value) => _values.Add(value);

    /// <summary>A copy of the values, exactly <see cref="Count"/> long.</summary>
    public double[] GetValues() => _values.ToArray();

    public override object? GetBoxed(int index) => _values[index];
    public override void SetBoxed(int index, object? value) => _values[index] = ToDouble(value);
    public override void AddBoxed(object? value) => _values.Add(ToDouble(value));
    public override void InsertAt(int index, object? value) => _values.Insert(index, ToDouble(value));
    public override void RemoveAt(int index) => _values.RemoveAt(index);
    public override void Clear() => _values.Clear();

    public override void PadTo(int rowCount)
    {
        double fill = ToDouble(DefaultValue);
        while (_values.Count < rowCount) _values.Add(fill);
    }

    public override object?[] GetSnapshot() => _values.Select(v => (object?)v).ToArray();

    public override void RestoreSnapshot(object?[] snapshot)
    {
        _values.Clear();
        foreach (var v in snapshot) _values.Add(ToDouble(v));
    }

    public override TypedColumn CloneStructure() =>
        new NumericColumn(Name, 0, Metadata.Clone()) { IsHidden = IsHidden, DefaultValue = DefaultValue };

    private static double ToDouble(object? value) => value switch
    {
        null => double.NaN,
        DBNull => double.NaN,
        double d => d,
        string s => RobustDoubleParser.ParseOrNaN(s),
        IConvertible c => Convert.ToDouble(c, CultureInfo.InvariantCulture),
        _ => double.NaN,
    };
}
