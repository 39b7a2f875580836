namespace Dortetro.DataTable.Operations;

public sealed class JoinOperationParameters : ITableOperationParameters
{
    public JoinType JoinType { get; init; }
    public required IReadOnlyList<JoinKeyPair> KeyPairs { get; init; }
    public JoinColumnSelection LeftSelection { get; init; }  = new();
    public JoinColumnSelection RightSelection { get; init; } = new();
    /// <summary>
    /// A name on both sides gets these suffixes; if the result still clashes it gets _2, _3 and so
    /// on.
    /// </summary>
    public string SuffixLeft  { get; init; } = "_x";
    public string SuffixRight { get; init; } = "_y";
    /// <summary>
    /// Treated by the operation as numerically equal when <c>|a - b| &lt;= FloatEpsilon</c>
    /// for key matching. Joins match by value; <see cref="Enums.ColumnDataTypes"/> isn't
    /// considered.
    /// </summary>
    public double FloatEpsilon { get; init; } = 1e-9;
}
