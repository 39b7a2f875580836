/*
 * Describes one chart color scheme as plain strings: an Id that keys lookups and storage, a
 * display Name, one color per chart element and an ordered series palette, all read and written by
 * System.Text.Json.
 */
using System.Collections.Generic;

namespace Dortetro.ColorSchemes
{
    public sealed class ColorSchemeDefinition
    {
        public string Id { get; init; } = "default";
        public string Name { get; init; } = "Default";

        public string HeaderHex { get; init; } = "#FF000000";
        public string XAxisLabelHex { get; init; } = "#FF000000";
        public string YAxisLabelHex { get; init; } = "#FF000000";
        public string XAxisHeaderHex { get; init; } = "#FF000000";
        public string YAxisHeaderHex { get; init; } = "#FF000000";
        public string LegendHex { get; init; } = "#FF000000";

        public string XAxisHex { get; init; } = "#FF000000";
        public string XAxisGridLineHex { get; init; } = "#22000000";
        public string XAxisMinorGridLineHex { get; init; } = "#11000000";

        public string YAxisHex { get; init; } = "#FF000000";
        public string YAxisGridLineHex { get; init; } = "#22000000";
        public string YAxisMinorGridLineHex { get; init; } = "#11000000";

        public string PaneHex { get; init; } = "#FFFFFFFF";

        /// <summary>
        /// Settable after construction, unlike the init-only properties, and empty by default.
        /// </summary>
        public List<string> SeriesHex { get; set; } = new();
    }
}
