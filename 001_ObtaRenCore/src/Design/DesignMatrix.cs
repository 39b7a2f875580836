using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Design;

/// <summary>
/// A design: one row per run, one column per factor, held in coded units. Natural values come from
/// each factor's own <see cref="Factor.ToNatural"/>; every run carries its <see cref="RunKind"/> and,
/// for runs added later by augmentation, the time it was added.
/// </summary>
public sealed class DesignMatrix
{
    private readonly double[,] _coded;
    private double[,]? _natural;

    /// <param name="factors">The factors, one per column of <paramref name="coded"/>.</param>
    /// <param name="coded">Coded values, [run, factor]. The array is copied.</param>
    /// <param name="kinds">The role of each run, one per row.</param>
    /// <param name="addedAt">When each run was added (null entries for original runs), or null when
    /// no run carries a time.</param>
    public DesignMatrix(
        IReadOnlyList<Factor> factors,
        double[,] coded,
        IReadOnlyList<RunKind> kinds,
        IReadOnlyList<DateTimeOffset?>? addedAt = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(coded);
        ArgumentNullException.ThrowIfNull(kinds);
        int runs = coded.GetLength(0);
        if (coded.GetLength(1) != factors.Count)
            throw new ArgumentException(
                $"The matrix has {coded.GetLength(1)} columns but there are {factors.Count} factors.", nameof(coded));
        if (kinds.Count != runs)
            throw new ArgumentException($"The matrix has {runs} runs but {kinds.Count} run kinds.", nameof(kinds));
        if (addedAt is not null && addedAt.Count != runs)
            throw new ArgumentException($"The matrix has {runs} runs but {addedAt.Count} added-at entries.", nameof(addedAt));

        Factors = factors.ToArray();
        _coded = (double[,])coded.Clone();
        RunKinds = kinds.ToArray();
        RunAddedAt = addedAt?.ToArray();
    }

    public IReadOnlyList<Factor> Factors { get; }

    /// <summary>Coded values, [run, factor]. Callers must not change the array.</summary>
    public double[,] Coded => _coded;

    /// <summary>
    /// Natural values, [run, factor], as numbers. A factor whose natural value is not a number (a
    /// categorical level label) keeps its coded value, the level index.
    /// </summary>
    public double[,] Natural => _natural ??= BuildNatural();

    public IReadOnlyList<RunKind> RunKinds { get; }

    /// <summary>When each run was added, or null when the design carries no times.</summary>
    public IReadOnlyList<DateTimeOffset?>? RunAddedAt { get; }

    public int RunCount => _coded.GetLength(0);

    public int FactorCount => _coded.GetLength(1);

    /// <summary>The natural value of one cell: a number, or the level label of a categorical factor.</summary>
    public object NaturalValue(int run, int factor) => Factors[factor].ToNatural(_coded[run, factor]);

    private double[,] BuildNatural()
    {
        var natural = new double[RunCount, FactorCount];
        for (int r = 0; r < RunCount; r++)
        {
            for (int f = 0; f < FactorCount; f++)
            {
                natural[r, f] = NaturalValue(r, f) is double d ? d : _coded[r, f];
            }
        }
        return natural;
    }
}
