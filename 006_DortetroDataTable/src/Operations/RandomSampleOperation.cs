/*
 * Picks rows at random from the non-excluded rows of one table and copies them, with all
 * non-hidden columns, into a new store in the order they were drawn. Execute fails on a negative
 * size or, without replacement, on a size larger than the eligible count. Otherwise it builds the
 * output schema before drawing, so even an empty sample returns a table with its columns.
 */
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Operations;

public sealed class RandomSampleOperationParameters : ITableOperationParameters
{
    public required int SampleSize { get; init; }
    /// <summary>
    /// With replacement, a row can be drawn more than once and SampleSize may exceed the number of
    /// eligible rows.
    /// </summary>
    public bool WithReplacement { get; init; } = false;
    /// <summary>
    /// When set, the Random is created from this seed, so the same seed over the same eligible rows
    /// repeats the draw; when null, an unseeded Random is used.
    /// </summary>
    public int? Seed { get; init; }
}

/// <summary>
/// Selects SampleSize random rows from the input table. Without-replacement mode partial-shuffles
/// the row-index array (Fisher-Yates); with-replacement mode samples uniformly independently.
/// Excluded rows are filtered out before sampling.
/// </summary>
public sealed class RandomSampleOperation : ITableOperation
{
    public const string Key = "RandomSample";
    public string OperationKey => Key;

    public static void RegisterDefault()
    {
        TableOperationFactory.Register(Key, () => new RandomSampleOperation());
    }

    public TableOperationResult<IDataStore> Execute(
        IReadOnlyList<IDataStore> inputs,
        ITableOperationParameters parameters)
    {
        if (inputs == null || inputs.Count != 1)
            return TableOperationResult<IDataStore>.Fail("RandomSample expects exactly one input table.");
        if (parameters is not RandomSampleOperationParameters p)
            return TableOperationResult<IDataStore>.Fail("Parameters must be RandomSampleOperationParameters.");
        var input = inputs[0];
        if (input == null)
            return TableOperationResult<IDataStore>.Fail("Input table is null.");
        if (p.SampleSize < 0)
            return TableOperationResult<IDataStore>.Fail("SampleSize must be >= 0.");

        var eligible = new List<int>(input.RowCount);
        for (int r = 0; r < input.RowCount; r++)
            if (!input.IsRowExcluded(r))
                eligible.Add(r);

        if (!p.WithReplacement && p.SampleSize > eligible.Count)
            return TableOperationResult<IDataStore>.Fail(
                $"SampleSize {p.SampleSize} exceeds non-excluded row count {eligible.Count} without replacement.");

        var result = new ArrowDataTableStore();
        var outputColumnNames = new List<string>();
        for (int i = 0; i < input.ColumnCount; i++)
        {
            if (input.IsColumnHidden(i)) continue;
            var name = input.GetColumnName(i);
            outputColumnNames.Add(name);
            var meta = input.GetColumnMetadata(i);
            result.AddColumn(name, input.GetColumnClrType(i),
                new ColumnMetadata { DataType = meta?.DataType ?? ColumnDataTypes.Categorical }, true);
        }

        // This also keeps rng.Next(eligible.Count) from being called with 0 when every row is
        // excluded but WithReplacement asks for a non-zero sample.
        if (p.SampleSize == 0 || eligible.Count == 0)
            return TableOperationResult<IDataStore>.Ok(result);

        var rng = p.Seed.HasValue ? new Random(p.Seed.Value) : new Random();
        var chosen = new List<int>(p.SampleSize);
        if (p.WithReplacement)
        {
            for (int i = 0; i < p.SampleSize; i++)
                chosen.Add(eligible[rng.Next(eligible.Count)]);
        }
        else
        {
            var pool = eligible.ToArray();
            for (int i = 0; i < p.SampleSize; i++)
            {
                // j is drawn from i to pool.Length − 1, so the swap moves a not-yet-chosen row
                // index into slot i. Example: pool [5, 7, 9, 11], i 0, and rng.Next(4) returns 2:
                // j is 2, pool becomes [9, 7, 5, 11] and row 9 is chosen.
                int j = i + rng.Next(pool.Length - i);
                (pool[i], pool[j]) = (pool[j], pool[i]);
                chosen.Add(pool[i]);
            }
        }

        // The output follows draw order, not input order; null and DBNull cells stay unset.
        foreach (var r in chosen)
        {
            int newRow = result.AddRow();
            foreach (var name in outputColumnNames)
            {
                var value = input.GetValue(r, name);
                if (value is not null && value is not DBNull)
                    result.SetValue(newRow, name, value);
            }
        }

        return TableOperationResult<IDataStore>.Ok(result);
    }
}
