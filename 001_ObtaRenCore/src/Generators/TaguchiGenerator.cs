using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>Options for <see cref="TaguchiGenerator"/>.</summary>
public sealed record TaguchiOptions
{
    /// <summary>
    /// The Taguchi array to use: one of the <see cref="TaguchiArrayCatalog"/> names (e.g. <c>"L18"</c>).
    /// <see langword="null"/> (the default) selects the smallest catalog array that can host the
    /// factor list.
    /// </summary>
    public string? ArrayName { get; init; }

    /// <summary>
    /// How many levels a <see cref="FactorType.Continuous"/> factor is given: <c>2</c> (its low/high,
    /// the default), <c>3</c> (low/center/high) or <c>4</c> (its four equally spaced grid points).
    /// Lets a purely continuous factor list reach the 3-/4-level arrays.
    /// </summary>
    public int ContinuousLevels { get; init; } = 2;
}

/// <summary>
/// Taguchi orthogonal-array generator: every factor takes exactly its levels from the array — no
/// extra center or axial points.
///
/// <para>Factor-to-column assignment: each factor is placed in the first still-free column whose
/// level count equals the factor's own. <see cref="TaguchiOptions.ArrayName"/> forces a specific array
/// instead (factors that cannot fit are rejected with a clear error). By default the smallest hostable
/// array is chosen, so six two-level factors land on L8 rather than a larger array.</para>
/// </summary>
public sealed class TaguchiGenerator : IDesignGenerator
{
    /// <summary>Level-settable factor types, at least two factors.</summary>
    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.LevelSettableTypes,
        MinFactors = 2,
    };

    public string Family => "Taguchi";

    /// <summary>Produce the Taguchi array for <paramref name="factors"/> (every factor needs enough levels to be placed).</summary>
    /// <param name="options">Array choice (<see cref="TaguchiOptions"/>); defaults to automatic sizing.</param>
    /// <exception cref="ArgumentException"/>
    public DesignResult Generate(IReadOnlyList<Factor> factors, TaguchiOptions? options = null,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        // A null options object is treated as the defaults: automatic array choice and two
        // continuous levels.
        options ??= new TaguchiOptions();
        constraints ??= ConstraintSet.Empty;
        if (factors.Count < 2)
            throw new ArgumentException("A Taguchi design needs at least two factors.", nameof(factors));
        // The range is capped at 4 because the catalog holds only 2-, 3- and 4-level columns, so a
        // larger count could never be placed.
        if (options.ContinuousLevels is < 2 or > 4)
            throw new ArgumentException("ContinuousLevels must be 2, 3 or 4.", nameof(options));
        // Mixture factors are rejected before assignment so that the caller gets a specific
        // message rather than the generic "cannot host" error.
        foreach (var f in factors)
            if (f.Type == FactorType.Mixture)
                throw new ArgumentException($"Factor '{f.Name}': mixture components are not supported in Taguchi arrays.", nameof(factors));

        // A forced name that is not in the catalog throws from Get, and a forced array that is too
        // small throws from Assign; neither case falls back to another array.
        var assignment = options.ArrayName is { Length: > 0 } forced
            ? Assign(TaguchiArrayCatalog.Get(forced), factors, options.ContinuousLevels)
            : AssignSmallest(factors, options.ContinuousLevels);
        var array = assignment.Array;

        var runs = new List<double[]>(array.Runs);
        var kinds = new List<RunKind>(array.Runs);
        // Precompute the level set of each factor in *coded* terms, then map a column's 1-based level
        // index through the factor's own level list — which works for a continuous factor's discrete
        // levels (low/high, low/centre/high, or its four grid points) as well as a categorical's indices.
        var factorLevels = new double[factors.Count][];
        for (int f = 0; f < factors.Count; f++)
        {
            // This must use the same level count as Assign, so that each factor's level list is as
            // long as its column's level count and col - 1 below stays in range.
            int levels = FactorLevelCount(factors[f], options.ContinuousLevels);
            factorLevels[f] = factors[f].CandidateCodedLevels(levels).ToArray();   // one entry per level, in order
        }
        for (int run = 0; run < array.Runs; run++)
        {
            var row = new double[factors.Count];
            for (int f = 0; f < factors.Count; f++)
            {
                // The array stores 1-based levels, while factorLevels is 0-based, hence the
                // subtraction on the next line.
                int col = array.Level(run, assignment.ColumnOfFactor[f]);   // 1-based level index in this column
                row[f] = factorLevels[f][col - 1];
            }
            runs.Add(row);
            // Classification runs per row, on the coded values only.
            kinds.Add(DesignAssembler.Classify(row));
        }

        var notes = new List<string>();
        // Every factor takes exactly one column, so the spare count is never negative.
        int spare = array.Columns - factors.Count;
        if (spare > 0)
            notes.Add($"{array.Notation}: {spare} spare column(s) are unused — they can carry further factors " +
                      "or (on 2-level power arrays) selected interactions.");
        return DesignAssembler.Assemble(factors, runs, kinds, constraints, notes);
    }

    /// <summary>
    /// Map each factor to a free column of the right level count, taking columns in their original
    /// order. Exposed so the assignment can be unit-tested directly.
    /// </summary>
    /// <exception cref="ArgumentException">A factor has no free column of its level count.</exception>
    public static TaguchiAssignment Assign(TaguchiArraySpec array, IReadOnlyList<Factor> factors,
        int continuousLevels = 2)
    {
        ArgumentNullException.ThrowIfNull(array);
        ArgumentNullException.ThrowIfNull(factors);

        // Free columns per level count, in original column order.
        var free = new Queue<int>[7];   // levels 2..6
        // The array is sized 7 so it can be indexed directly by level count; slots 0 and 1 stay
        // null.
        for (int lv = 2; lv <= 6; lv++) free[lv] = new Queue<int>();
        // A column level outside 2..6 would index null or fall outside the array, so catalog
        // columns must stay within that range.
        for (int c = 0; c < array.Columns; c++)
            free[array.ColumnLevels[c]].Enqueue(c);

        var mapping = new int[factors.Count];
        for (int f = 0; f < factors.Count; f++)
        {
            int levels = FactorLevelCount(factors[f], continuousLevels);
            // A factor needing more than 6 levels is rejected before free[levels] is indexed.
            if (levels > 6 || free[levels].Count == 0)
                throw new ArgumentException(
                    $"{array.Notation} cannot host factor '{factors[f].Name}': no free {levels}-level column " +
                    $"(the array has {CountColumns(array, levels)} of them).");
            // Dequeue gives the lowest-numbered free column, so factors fill matching columns left
            // to right, in list order.
            mapping[f] = free[levels].Dequeue();
        }
        return new TaguchiAssignment(array, mapping);
    }

    /// <summary>The smallest catalog array (ordering L4 → L36) that can host all factors.</summary>
    /// <exception cref="ArgumentException">No catalog array can host the factor list.</exception>
    public static TaguchiAssignment AssignSmallest(IReadOnlyList<Factor> factors, int continuousLevels = 2)
    {
        // The first array that fits is returned; the catalog order (L4, L8, L9, L12 …) therefore
        // decides which array "smallest" means.
        foreach (var spec in TaguchiArrayCatalog.All)   // catalog is ordered smallest-first
        {
            // Only ArgumentException is swallowed, so the failure to fit one array moves the
            // search on to the next.
            try { return Assign(spec, factors, continuousLevels); }
            catch (ArgumentException) { /* factor level counts don't fit this array */ }
        }
        throw new ArgumentException(
            "No catalog Taguchi array can host this factor list; consider splitting the factors or using " +
            "a fractional factorial / optimal design.");
    }

    private static int CountColumns(TaguchiArraySpec array, int levels)
    {
        int n = 0;
        foreach (int l in array.ColumnLevels) if (l == levels) n++;
        return n;
    }

    /// <summary>
    /// How many levels a factor is laid to in the array. A continuous factor gets
    /// <paramref name="continuousLevels"/> (2, 3 or 4); any other factor uses the number of its
    /// candidate levels.
    /// </summary>
    private static int FactorLevelCount(Factor factor, int continuousLevels) =>
        factor.Type == FactorType.Continuous
            ? continuousLevels
            : factor.CandidateCodedLevels(0).Count;
}
