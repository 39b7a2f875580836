using System.Collections.Generic;

namespace Dortetro.DataTable.Operations
{
    /// <summary>Naming strategy applied to the generated wide-table column headers.</summary>
    public enum SplitNamingStrategy
    {
        /// <summary>Full concatenation of split-column values separated by <see cref="SplitOperationParameters.KeySeparator"/>.</summary>
        Full,

        /// <summary>Per-column abbreviated tokens (starting at <see cref="SplitOperationParameters.MinAbbreviationLength"/> characters), as long as they remain unique.</summary>
        Abbreviated,

        /// <summary>User-provided mapping from the full tuple key to a short column name; falls back to <see cref="Full"/> for missing entries.</summary>
        Custom,
    }

    /// <summary>Parameters for the UNSTACK (Long → Wide) registry operation.</summary>
    public sealed class SplitOperationParameters : ITableOperationParameters
    {
        /// <summary>1..3 split columns whose values together identify an output column (e.g. <c>["Phase"]</c> or <c>["Phase", "Replicate"]</c>).</summary>
        public required IReadOnlyList<string> SplitColumns { get; init; }

        /// <summary>One or more value columns whose cells fill the generated output columns.</summary>
        public required IReadOnlyList<string> ValueColumns { get; init; }

        /// <summary>Columns that are NOT split; their value combinations identify the output rows and are copied into the output. Defaults to empty.</summary>
        public IReadOnlyList<string> CarryAlongColumns { get; init; } = new List<string>();

        /// <summary>Output naming convention applied to the unique split-column tuples.</summary>
        public SplitNamingStrategy NamingStrategy { get; init; }

        /// <summary>Separator between segments of the rendered column name. Defaults to <c>"__"</c>.</summary>
        public string KeySeparator { get; init; } = "__";

        /// <summary>Per-tuple custom name used when <see cref="NamingStrategy"/> is <see cref="SplitNamingStrategy.Custom"/>. Keys are the <see cref="KeySeparator"/>-joined split-column values; missing keys fall back to <see cref="SplitNamingStrategy.Full"/>.</summary>
        public IReadOnlyDictionary<string, string> CustomNameMap { get; init; } = new Dictionary<string, string>();

        /// <summary>Maximum length of the rendered column name under <see cref="SplitNamingStrategy.Full"/>; when any rendered name exceeds this, all names fall back to abbreviation.</summary>
        public int FullContentMaxLength { get; init; } = 40;

        /// <summary>Minimum length of each segment under <see cref="SplitNamingStrategy.Abbreviated"/>; the operation will progressively grow this (up to 32) until every split-column value has a unique abbreviation across the whole table.</summary>
        public int MinAbbreviationLength { get; init; } = 3;
    }
}
