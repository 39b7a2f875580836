/*
 * Sorts table rows by an ordered list of column entries, each carrying a column name, a numeric
 * flag and a direction. SortColumnEntry raises property-change notifications and an
 * AscendingChanged event when its direction flips. SortComparer reads the entries in list order,
 * so the first entry is the primary key and later ones only break ties. Rows are paired with their
 * input index, so equal rows keep their input order and the caller can also get the permutation
 * that was applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dortetro.DataTable.DataTableTransformation;

public class SortColumnEntry : ObservableObject
{
    public string FormattedHeader { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public bool IsNumeric { get; set; }

    private bool _ascending = true;
    public bool Ascending
    {
        get => _ascending;
        set
        {
            // Returning early when the value is unchanged keeps a repeated set from raising
            // notifications or AscendingChanged.
            if (_ascending == value) return;
            _ascending = value;
            OnPropertyChanged(nameof(Ascending));
            // OrderIcon, OrderTooltip and DisplayName are computed from Ascending, so each must be
            // announced here or bound views would keep showing the old text.
            OnPropertyChanged(nameof(OrderIcon));
            OnPropertyChanged(nameof(OrderTooltip));
            OnPropertyChanged(nameof(DisplayName));
            AscendingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public string OrderIcon    => Ascending ? "▲" : "▼";
    public string OrderTooltip => Ascending ? "Ascending – click to toggle" : "Descending – click to toggle";
    public string DisplayName  => ColumnName + "  (" + (Ascending ? "Ascending" : "Descending") + ")";

    public event EventHandler? AscendingChanged;
}

public static class SortComparer
{
    /// <summary>
    /// Null ranks after any value, so nulls land last in an ascending sort and first once a
    /// descending entry negates the result.
    /// </summary>
    public static int CompareValues(object? a, object? b, bool isNumeric)
    {
        if (a is null && b is null) return 0;
        if (a is null) return 1;
        if (b is null) return -1;

        if (isNumeric)
        {
            // Only boxed doubles count as numbers; any other type, such as a boxed int or a
            // string, becomes NaN and sorts after real numbers.
            double da = a is double dv ? dv : double.NaN;
            double db = b is double dd ? dd : double.NaN;
            if (double.IsNaN(da) && double.IsNaN(db)) return 0;
            if (double.IsNaN(da)) return 1;
            if (double.IsNaN(db)) return -1;
            return da.CompareTo(db);
        }

        return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    public static List<object[]> StableSort(object[][] rows,
        IList<SortColumnEntry> entries,
        Dictionary<string, int> colNameToIdx)
        => StableSortWithPermutation(rows, entries, colNameToIdx).sortedRows;

    public static (List<object[]> sortedRows, int[] permutation) StableSortWithPermutation(
        object[][] rows,
        IList<SortColumnEntry> entries,
        Dictionary<string, int> colNameToIdx)
    {
        // Pairing each row with its input index gives a final tie-breaker, since List.Sort alone
        // does not keep equal elements in their original order.
        var indexed = rows.Select((row, i) => (row, i)).ToList();

        indexed.Sort((a, b) =>
        {
            foreach (var entry in entries)
            {
                // An entry whose column is not in the map is skipped rather than causing a
                // failure.
                if (!colNameToIdx.TryGetValue(entry.ColumnName, out int idx)) continue;
                int cmp = CompareValues(a.row[idx], b.row[idx], entry.IsNumeric);
                if (!entry.Ascending) cmp = -cmp;
                if (cmp != 0) return cmp;
            }
            return a.i.CompareTo(b.i);
        });

        var sortedRows   = indexed.Select(x => x.row).ToList();
        // permutation[k] is the original index of the row now at position k; for values 3, 1, 2
        // sorted ascending it is 1, 2, 0.
        int[] permutation = indexed.Select(x => x.i).ToArray();
        return (sortedRows, permutation);
    }
}
