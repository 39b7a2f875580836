namespace ObtaRen.Core.Import;

/// <summary>What one column of an imported table holds, and the role proposed for it.</summary>
/// <param name="Index">The column's index in the table.</param>
/// <param name="Name">The column header.</param>
/// <param name="IsNumeric">Every non-empty cell is a number.</param>
/// <param name="DistinctValues">The number of distinct cell texts.</param>
/// <param name="Min">The smallest number, or NaN.</param>
/// <param name="Max">The largest number, or NaN.</param>
/// <param name="Levels">The distinct cell texts, in order of first appearance.</param>
/// <param name="MissingCount">The number of empty cells.</param>
/// <param name="IsFreeVarying">A numeric column with too many distinct values to be a level list.</param>
/// <param name="Role">The role assigned to the column.</param>
public sealed record TableColumnProfile(
    int Index,
    string Name,
    bool IsNumeric,
    int DistinctValues,
    double Min,
    double Max,
    IReadOnlyList<string> Levels,
    int MissingCount,
    bool IsFreeVarying,
    TableColumnRole Role)
{
    /// <summary>No cell holds a value.</summary>
    public bool IsEmpty => DistinctValues == 0;

    /// <summary>Every non-empty cell holds the same value.</summary>
    public bool IsConstant => DistinctValues == 1;
}
