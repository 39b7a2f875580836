using System.Globalization;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Simulation;
using Dortetro.DataTable;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Enums;

namespace ObtaRen.Core.DataTable;

/// <summary>
/// Shared builder: turns the design + optional simulated values into the
/// persistent grid data (factor columns, optional role/added-at/group
/// columns, response columns).
/// Used by both the data sheet wiring and .doe extraction.
/// </summary>
public static class DesignDataStore
{
    /// <summary>
    /// Builds the grid data store from design + optional simulation (+ optional
    /// block).
    /// </summary>
    /// <param name="design">Design; must not be null.</param>
    /// <param name="simulation">Optional simulated values; null = empty response columns.</param>
    /// <param name="blocks">
    /// Optional block column (one entry per run, see
    /// <see cref="DoeDocument.Blocks"/>); names the column <paramref
    /// name="groupColumnName"/>.
    /// </param>
    /// <param name="groupColumnName">
    /// Display name of the group column (default "Block").
    /// </param>
    /// <param name="blocks2">Optional second grouping dimension (split-plot subplots), numeric column "Subplot"; one entry per run.</param>
    /// <param name="group2ColumnName">Display name of the optional second group column (default "Subplot").</param>
    /// <param name="responseNames">
    /// Response column names; used when no simulation supplies them.
    /// </param>
    /// <returns>
    /// The populated <see cref="ArrowDataTableStore"/> (columns are dense:
    /// factors, roles?, addedAt?, blocks?, blocks2?, responses).
    /// </returns>
    public static ArrowDataTableStore Build(DesignMatrix design,
        SimulatedData? simulation = null, IReadOnlyList<int>? blocks = null,
        string groupColumnName = "Block", IReadOnlyList<int>? blocks2 = null,
        string group2ColumnName = "Subplot",
        IReadOnlyList<string>? responseNames = null,
        IReadOnlyList<string>? runRoles = null,
        string roleColumnName = "Rolle",
        IReadOnlyList<string>? runAddedAt = null,
        string addedAtColumnName = "Ergänzt am")
    {
        ArgumentNullException.ThrowIfNull(design);

        var store = new ArrowDataTableStore();
        store.BeginBulkLoad();
        // This records which factors are categorical, so the row loop stores them as text and the
        // others as double in the same column order.
        var categorical = new bool[design.FactorCount];
        for (int c = 0; c < design.FactorCount; c++)
        {
            Factor factor = design.Factors[c];
            categorical[c] = factor.Type == FactorType.Categorical;
            var meta = new ColumnMetadata
            {
                DataType = categorical[c] ? ColumnDataTypes.Text
                    : ColumnDataTypes.Numerical,
            };
            store.AddColumn(factor.Name,
                categorical[c] ? typeof(string) : typeof(double), meta,
                true);
        }

        // The column tests here must match the rowWidth sum and the row-filling order below;
        // otherwise values shift into the wrong columns.
        if (runRoles is { Count: > 0 })   // warum: Spalte nur mit Rollen — Übernahmestapel ohne Rollen bleibt unverändert
        {
            store.AddColumn(roleColumnName, typeof(string),
                new ColumnMetadata { DataType = ColumnDataTypes.Text }, true);
        }
        // A list that is all null or empty counts as absent, so no blank column is added for it.
        bool hasAddedAt = runAddedAt is { Count: > 0 }
            && runAddedAt.Any(static s => !string.IsNullOrEmpty(s));   // warum: alte .doe ohne Zeitstempel bekommen keine leere Extra-Spalte
        if (hasAddedAt)
        {
            store.AddColumn(addedAtColumnName, typeof(string),
                new ColumnMetadata { DataType = ColumnDataTypes.Text }, true);
        }

        if (blocks is { Count: > 0 })
        {
            // Block numbers are stored as double values although the metadata says text.
            store.AddColumn(groupColumnName, typeof(double),
                new ColumnMetadata
                {
                    DataType = ColumnDataTypes.Text,
                }, true);
        }

        if (blocks2 is { Count: > 0 })   // second grouping dimension (split-plot subplots), stored like Block
        {
            store.AddColumn(group2ColumnName, typeof(double),
                new ColumnMetadata { DataType = ColumnDataTypes.Text },
                true);
        }

        // warum: simulation is the self-describing source (enum path); the
        // explicit list is the fallback for loaded designs (PLN-017).
        IReadOnlyList<string> names = simulation?.ResponseNames
            ?? responseNames ?? [];
        int responseCount = names.Count;
        for (int r = 0; r < responseCount; r++)
        {
            store.AddColumn(names[r], typeof(double),
                new ColumnMetadata
                {
                    DataType = ColumnDataTypes.Numerical,
                }, true);
        }

        // Dense physical layout: factors [, Rolle] [, addedAt] [, blocks] [, blocks2] responses.
        int rowWidth = design.FactorCount + (runRoles is { Count: > 0 } ? 1 : 0)
            + (hasAddedAt ? 1 : 0)
            + (blocks is { Count: > 0 } ? 1 : 0) + (blocks2 is { Count: > 0 } ? 1 : 0) + responseCount;
        for (int run = 0; run < design.RunCount; run++)
        {
            var row = new object[rowWidth];
            for (int c = 0; c < design.FactorCount; c++)
            {
                object? natural = design.NaturalValue(run, c);
                row[c] = categorical[c] ? (natural?.ToString() ?? string.Empty)
                    : ToDouble(natural);
            }

            int p = design.FactorCount;
            if (runRoles is { Count: > 0 })   // warum: column je nach Erzeugung — Quelle/Duplikat/Konstante/Block
            {
                // Shorter role and timestamp lists are padded with empty strings; blocks and
                // blocks2 are indexed directly and must have an entry for every run.
                row[p++] = run < runRoles.Count ? runRoles[run] : string.Empty;
            }
            if (hasAddedAt)
            {
                row[p++] = (run < runAddedAt!.Count ? runAddedAt[run] : null) ?? string.Empty;
            }
            if (blocks is { Count: > 0 })
            {
                row[p++] = (double)blocks[run];   // rein numerisch; Anzeige via DisplayFormat
            }
            if (blocks2 is { Count: > 0 })
            {
                row[p++] = (double)blocks2[run];   // second grouping dimension (subplots) as number
            }

            for (int r = 0; r < responseCount; r++)
            {
                // Without a simulation, response cells start as NaN, which is empty in the grid.
                row[p + r] = simulation is null ? double.NaN : simulation.Values[run, r];
            }
            store.AddRow(row);
        }

        // EndBulkLoad is not reached if an exception occurs before it; the store is created here
        // and never returned in that case.
        store.EndBulkLoad();
        return store;
    }

    /// <summary>
    /// Converts any boxed numeric value to double.
    /// </summary>
    /// <param name="value">Source value (double or IConvertible).</param>
    /// <returns>
    /// The double value; NaN when null or non-convertible.
    /// </returns>
    private static double ToDouble(object? value)
    {
        return value switch
        {
            double d => d,
            IConvertible conv => Convert.ToDouble(conv, CultureInfo.InvariantCulture),
            _ => double.NaN,
        };
    }
}
