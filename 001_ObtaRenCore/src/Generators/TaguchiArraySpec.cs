using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// One Taguchi orthogonal array: its name, notation, per-column level counts and the
/// run-by-column level table parsed from rows of digits.
/// </summary>
public sealed class TaguchiArraySpec
{
    private readonly int[,] _levels;

    internal TaguchiArraySpec(string name, string notation, IReadOnlyList<int> columnLevels, string[] rows)
    {
        Name = name;
        Notation = notation;
        ColumnLevels = columnLevels;
        Runs = rows.Length;
        _levels = new int[rows.Length, columnLevels.Count];
        for (int r = 0; r < rows.Length; r++)
        {
            // Each row string must hold one character per column; a row of the wrong width stops
            // construction.
            if (rows[r].Length != columnLevels.Count)
                throw new InvalidOperationException($"{name}: row {r + 1} has {rows[r].Length} entries, expected {columnLevels.Count}.");
            for (int c = 0; c < columnLevels.Count; c++)
                _levels[r, c] = rows[r][c] - '0';
        }
    }

    public string Name { get; }
    public string Notation { get; }
    public int Runs { get; }
    public IReadOnlyList<int> ColumnLevels { get; }
    public int Columns => ColumnLevels.Count;
    public int Level(int run, int column) => _levels[run, column];

    /// <summary>Whether the classical two-factor interaction table applies (all columns two-level, N = C + 1 and N a power of two).</summary>
    public bool HasInteractionTable => Runs == Columns + 1 && ColumnLevels.All(l => l == 2) && (Runs & (Runs - 1)) == 0;
}
