using System.Globalization;

namespace Dortetro.DataTable.Arrow;

/// <summary>
/// Column of strings. A missing value is null; boxed input is converted to text with the invariant
/// culture.
/// </summary>
public sealed class CategoricalColumn : TypedColumn
{
    private readonly List<string?> _values;

    /// <param name="rowCount">Initial capacity; the column starts empty.</param>
    public CategoricalColumn(string name, int rowCount, ColumnMetadata? metadata = null)
        : base(name, metadata)
    {
        _values = new List<string?>(Math.Max(0, rowCount));
    }

    public IReadOnlyList<string?> Values => _values;

    public string? this[int index] => _values[index];

    public override int Count => _values.Count;
    public override Type ElementType => typeof(string);

    public void Add(string? value) => _values.Add(value);

    /// <summary>A copy of the values, exactly <see cref="Count"/> long.</summary>
    public string[] GetValues() => _values.ToArray()!;

    public override object? GetBoxed(int index) => _values[index];
    public override void SetBoxed(int index, object? value) => _values[index] = ToText(value);
    public override void AddBoxed(object? value) => _values.Add(ToText(value));
    public override void InsertAt(int index, object? value) => _values.Insert(index, ToText(value));
    public override void RemoveAt(int index) => _values.RemoveAt(index);
    public override void Clear() => _values.Clear();

    public override void PadTo(int rowCount)
    {
        string? fill = ToText(DefaultValue);
        while (_values.Count < rowCount) _values.Add(fill);
    }

    public override object?[] GetSnapshot() => _values.Select(v => (object?)v).ToArray();

    public override void RestoreSnapshot(object?[] snapshot)
    {
        _values.Clear();
        foreach (var v in snapshot) _values.Add(ToText(v));
    }

    public override TypedColumn CloneStructure() =>
        new CategoricalColumn(Name, 0, Metadata.Clone()) { IsHidden = IsHidden, DefaultValue = DefaultValue };

    private static string? ToText(object? value) => value switch
    {
        null => null,
        DBNull => null,
        string s => s,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture),
    };
}
