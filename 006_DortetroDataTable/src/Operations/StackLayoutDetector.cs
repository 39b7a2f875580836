using System;
using System.Collections.Generic;

namespace Dortetro.DataTable.Operations
{
    /// <summary>Auto-detects common stacked / wide column layouts and produces a
    /// <see cref="NormalizeOperationParameters"/> specification.</summary>
    /// <remarks>
    /// <para>Two layouts are supported in v1:</para>
    /// <list type="bullet">
    ///   <item>
    ///     <term>BLOCKS</term>
    ///     <description>1+ leading "carry" columns followed by <c>k</c> contiguous runs of
    ///     <c>m</c> columns each (e.g. replicate stacks: T5-1A, T5-2A, T5-3A, T10-1A, …).</description>
    ///   </item>
    ///   <item>
    ///     <term>STRIDE</term>
    ///     <description>1+ leading carry columns followed by <c>m</c> interleaved series
    ///     striding through the rest with step <c>n</c> (e.g. Aquit_H_CFraction_acetate /
    ///     Aquit_H_CFraction_benzoate).</description>
    ///   </item>
    /// </list>
    /// </remarks>
    public static class StackLayoutDetector
    {
        /// <summary>Result of a detection attempt.</summary>
        public sealed class DetectionResult
        {
            /// <summary>The detected series to preselect in the NORMALIZE parameters.</summary>
            public required IReadOnlyList<StackSeriesSpec> Series { get; init; }

            /// <summary>Columns assigned to Carry-Along.</summary>
            public required IReadOnlyList<string> CarryAlongColumns { get; init; }

            /// <summary>True iff at least one series was detected.</summary>
            public bool Success => Series.Count > 0;

            /// <summary>Optional human-readable note about how the columns were partitioned.</summary>
            public string Note { get; init; } = string.Empty;
        }

        /// <summary>Tries to detect BLOCKS layout (<c>k</c> contiguous runs of <c>m</c> columns).</summary>
        /// <remarks>
        /// The block size <c>m</c> is the column count <c>N</c> divided by
        /// <paramref name="seriesCount"/>. The LAST <c>seriesCount * m</c> columns form the
        /// body and any remaining leading columns are assigned to Carry-Along.
        /// </remarks>
        public static DetectionResult DetectBlocks(IReadOnlyList<string> columns, int seriesCount)
        {
            // Invalid input returns an empty result with Success false instead of throwing.
            if (columns == null || columns.Count == 0 || seriesCount < 1)
            {
                return Empty("No columns / invalid seriesCount.");
            }

            int n = columns.Count;

            // This is integer division. For example, 10 columns and 3 series give m=3, a body of 9
            // and 1 carry column.
            int m = n / seriesCount;
            // Each series needs at least two columns.
            if (m < 2)
            {
                return Empty(
                    $"Need at least {2 * seriesCount} columns for {seriesCount} blocks; got {n}.");
            }

            int bodyCols = m * seriesCount;
            int carryAlongCols = n - bodyCols;

            var carry = new List<string>();
            for (int c = 0; c < carryAlongCols; c++)
            {
                carry.Add(columns[c]);
            }

            var series = new List<StackSeriesSpec>(seriesCount);
            for (int s = 0; s < seriesCount; s++)
            {
                var sources = new List<string>(m);
                for (int j = 0; j < m; j++)
                {
                    // Block s covers the consecutive columns starting at carryAlongCols + s*m.
                    sources.Add(columns[carryAlongCols + s * m + j]);
                }

                // The first source column names the series.
                series.Add(new StackSeriesSpec
                {
                    OutputColumnName = sources[0],
                    SourceColumns = sources,
                });
            }

            return new DetectionResult
            {
                Series = series,
                CarryAlongColumns = carry,
                Note = carryAlongCols > 0
                    ? $"{carryAlongCols} leading columns assigned to Carry-Along."
                    : string.Empty,
            };
        }

        /// <summary>Tries to detect STRIDE layout (<c>m</c> interleaved series with step <c>n</c>).</summary>
        public static DetectionResult DetectStride(IReadOnlyList<string> columns, int seriesCount)
        {
            if (columns == null || columns.Count == 0 || seriesCount < 1)
            {
                return Empty("No columns / invalid seriesCount.");
            }

            int n = columns.Count;
            // Remainder columns go to Carry-Along, giving the same split as DetectBlocks because n
            // - n%k equals (n/k)*k.
            int carryAlongCols = n % seriesCount;
            int m = (n - carryAlongCols) / seriesCount;
            if (m < 2)
            {
                return Empty($"Need at least {2 * seriesCount} columns for stride; got {n}.");
            }

            var carry = new List<string>();
            for (int c = 0; c < carryAlongCols; c++)
            {
                carry.Add(columns[c]);
            }

            var series = new List<StackSeriesSpec>(seriesCount);
            for (int s = 0; s < seriesCount; s++)
            {
                var sources = new List<string>(m);
                for (int i = 0; i < m; i++)
                {
                    // Series s takes every seriesCount-th column from offset s. For example, with
                    // 1 carry column and 2 series of 3, series 0 gets columns 1, 3, 5 and series 1
                    // gets 2, 4, 6.
                    sources.Add(columns[carryAlongCols + i * seriesCount + s]);
                }

                series.Add(new StackSeriesSpec
                {
                    OutputColumnName = sources[0],
                    SourceColumns = sources,
                });
            }

            return new DetectionResult
            {
                Series = series,
                CarryAlongColumns = carry,
                Note = carryAlongCols > 0
                    ? $"{carryAlongCols} leading columns assigned to Carry-Along."
                    : string.Empty,
            };
        }

        /// <summary>
        /// An empty Series list makes Success false, and the note gives the reason.
        /// </summary>
        private static DetectionResult Empty(string note) =>
            new DetectionResult
            {
                Series = Array.Empty<StackSeriesSpec>(),
                CarryAlongColumns = Array.Empty<string>(),
                Note = note,
            };
    }
}
