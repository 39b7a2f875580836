using System.Collections.Generic;

namespace Dortetro.Analysis.DescriptiveStatistics;

/// <summary>
/// Per-(column × group) snapshot of the frequency table on a nominal /
/// ordinal column — the categorical sibling of
/// <see cref="DescriptiveStatisticsEntry"/>.
/// </summary>
public class DescriptiveCategoricalEntry
{
    /// <summary>
    /// Column header name the snapshot describes.
    /// </summary>
    public string? ColumnName { get; set; }

    /// <summary>
    /// Name of the grouping level.
    /// </summary>
    public string? GroupName { get; set; }

    /// <summary>
    /// Complete-cases N — the denominator for the per-row percentages
    /// (<c>FrequencyRow.Pct</c> and <c>CumulativePct</c>).
    /// </summary>
    public int N { get; set; }

    /// <summary>
    /// Missing-value count on the column inside this group.
    /// </summary>
    public int NMissing { get; set; }

    /// <summary>
    /// Total cell count (<c>N</c> + <c>NMissing</c>) for the column
    /// inside this group.
    /// </summary>
    public int NTotal { get; set; }

    /// <summary>
    /// Distinct-level count.
    /// </summary>
    public int LevelCount { get; set; }

    /// <summary>
    /// Mode label(s) — multimodal columns carry every mode tied at the
    /// maximum frequency.
    /// </summary>
    public List<string> Modes { get; set; } = [];

    /// <summary>
    /// One row per distinct level on the column inside this group.
    /// </summary>
    public List<FrequencyRow> Rows { get; set; } = [];
}

/// <summary>
/// One row in a <see cref="DescriptiveCategoricalEntry.Rows"/> frequency
/// table. <see cref="RowIndices"/> names the dataset rows that hold this
/// level.
/// </summary>
public class FrequencyRow
{
    /// <summary>
    /// Level label for this row. Missing values are not counted toward N, so they do not appear as
    /// a level.
    /// </summary>
    public string? Level { get; set; }
    /// <summary>
    /// The count of complete cases at this level. Across all rows these counts add up to the
    /// entry's N.
    /// </summary>
    public int N { get; set; }
    /// <summary>
    /// The share of the entry's complete-case N, so missing values are left out. For example, 6 of
    /// N = 24 gives 25; it is stored as a percentage, not as the fraction 0.25.
    /// </summary>
    public double Pct { get; set; }

    /// <summary>
    /// Cumulative percentage up to and including this row.
    /// </summary>
    public double CumulativePct { get; set; }

    /// <summary>
    /// Zero-based dataset row indices on which this level appears.
    /// </summary>
    public int[]? RowIndices { get; set; }
}

/// <summary>
/// Two-way frequency table (cross-tab) between a row variable and a
/// column variable, with marginal totals and the axis labels.
/// </summary>
public class DescriptiveCrossTab
{
    /// <summary>
    /// Name of the row variable.
    /// </summary>
    public string? RowVariable { get; set; }

    /// <summary>
    /// Name of the column variable.
    /// </summary>
    public string? ColumnVariable { get; set; }

    /// <summary>
    /// 2D counts table — <c>CellCounts[rowIndex, colIndex]</c> is the
    /// joint frequency of <c>RowLevels[rowIndex]</c> × <c>ColumnLevels[colIndex]</c>.
    /// </summary>
    public int[,]? CellCounts { get; set; }

    /// <summary>
    /// Row-axis totals — <c>RowTotals[i]</c> is the sum of the i-th row
    /// of <see cref="CellCounts"/>.
    /// </summary>
    public int[]? RowTotals { get; set; }

    /// <summary>
    /// Column-axis totals — <c>ColumnTotals[j]</c> is the sum of the
    /// j-th column of <see cref="CellCounts"/>.
    /// </summary>
    public int[]? ColumnTotals { get; set; }

    /// <summary>
    /// Sum of all cells in <see cref="CellCounts"/>.
    /// </summary>
    public int GrandTotal { get; set; }

    /// <summary>
    /// Row axis category labels.
    /// </summary>
    public List<string> RowLevels { get; set; } = [];

    /// <summary>
    /// Column axis category labels.
    /// </summary>
    public List<string> ColumnLevels { get; set; } = [];
}
