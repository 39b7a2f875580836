/*
 * Supplies five built-in plot themes. Each one gives a single hex colour to the pane, the header,
 * the legend, both axes, their labels and headers, and the major and minor grid lines of each
 * axis. The list is built once and read through All, and DefaultThemeId selects the first entry by
 * Id. In every theme the X and Y variants of a field share one value, and all four grid-line
 * fields share one value, so a theme really varies only the pane, text, axis-line and grid
 * colours. default-light and minimal differ only in grid colour, and plotly is the only theme
 * whose axis lines differ from its text colour.
 */
using System.Collections.Generic;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.BuiltIn
{
    /// <summary>
    /// Static and stateless, so all callers share the same theme objects. Their positional members
    /// are init-only, so a variant is made by copying with a with-expression rather than by editing
    /// an entry in place.
    /// </summary>
    public static class BuiltInPlotThemes
    {
        /// <summary>
        /// Matches the Id of the first entry in All. As a const it is compiled into the assemblies
        /// that use it, so they see a new value only after they are rebuilt, and renaming
        /// default-light alone would leave this matching no theme. minimal shares the pane and text
        /// colours of default-light, so switching the default between those two changes only the
        /// grid colour, from #E0E0E0 to #FFFFFF.
        /// </summary>
        public const string DefaultThemeId = "default-light";

        /// <summary>
        /// Every theme gives text and lines a colour distinct from PaneHex. "minimal" sets its grid
        /// lines to the same white as its pane.
        /// </summary>
        public static IReadOnlyList<PlotTheme> All { get; } =
            new List<PlotTheme>
            {
                new PlotTheme(
                    Id:     "default-light",
                    Name:   "Default Light",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PaneHex:                    "#FFFFFF",
                    HeaderHex:                  "#000000",
                    LegendHex:                  "#000000",
                    XAxisHex:                   "#000000",
                    YAxisHex:                   "#000000",
                    XAxisLabelHex:              "#000000",
                    YAxisLabelHex:              "#000000",
                    XAxisHeaderHex:             "#000000",
                    YAxisHeaderHex:             "#000000",
                    XGridLineHex:               "#E0E0E0",
                    YGridLineHex:               "#E0E0E0",
                    XMinorGridLineHex:          "#E0E0E0",
                    YMinorGridLineHex:          "#E0E0E0"),

                new PlotTheme(
                    Id:     "default-dark",
                    Name:   "Default Dark",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PaneHex:                    "#1E1E1E",
                    HeaderHex:                  "#F0F0F0",
                    LegendHex:                  "#F0F0F0",
                    XAxisHex:                   "#F0F0F0",
                    YAxisHex:                   "#F0F0F0",
                    XAxisLabelHex:              "#F0F0F0",
                    YAxisLabelHex:              "#F0F0F0",
                    XAxisHeaderHex:             "#F0F0F0",
                    YAxisHeaderHex:             "#F0F0F0",
                    XGridLineHex:               "#3A3A3A",
                    YGridLineHex:               "#3A3A3A",
                    XMinorGridLineHex:          "#3A3A3A",
                    YMinorGridLineHex:          "#3A3A3A"),

                new PlotTheme(
                    Id:     "plotly",
                    Name:   "Plotly",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PaneHex:                    "#E5ECF6",
                    HeaderHex:                  "#2A3F5F",
                    LegendHex:                  "#2A3F5F",
                    XAxisHex:                   "#506784",
                    YAxisHex:                   "#506784",
                    XAxisLabelHex:              "#2A3F5F",
                    YAxisLabelHex:              "#2A3F5F",
                    XAxisHeaderHex:             "#2A3F5F",
                    YAxisHeaderHex:             "#2A3F5F",
                    XGridLineHex:               "#FFFFFF",
                    YGridLineHex:               "#FFFFFF",
                    XMinorGridLineHex:          "#FFFFFF",
                    YMinorGridLineHex:          "#FFFFFF"),

                new PlotTheme(
                    Id:     "ggplot2-gray",
                    Name:   "ggplot2 theme_gray",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PaneHex:                    "#EBEBEB",
                    HeaderHex:                  "#2C2C2C",
                    LegendHex:                  "#2C2C2C",
                    XAxisHex:                   "#2C2C2C",
                    YAxisHex:                   "#2C2C2C",
                    XAxisLabelHex:              "#2C2C2C",
                    YAxisLabelHex:              "#2C2C2C",
                    XAxisHeaderHex:             "#2C2C2C",
                    YAxisHeaderHex:             "#2C2C2C",
                    XGridLineHex:               "#FFFFFF",
                    YGridLineHex:               "#FFFFFF",
                    XMinorGridLineHex:          "#FFFFFF",
                    YMinorGridLineHex:          "#FFFFFF"),

                new PlotTheme(
                    Id:     "minimal",
                    Name:   "Minimal",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PaneHex:                    "#FFFFFF",
                    HeaderHex:                  "#000000",
                    LegendHex:                  "#000000",
                    XAxisHex:                   "#000000",
                    YAxisHex:                   "#000000",
                    XAxisLabelHex:              "#000000",
                    YAxisLabelHex:              "#000000",
                    XAxisHeaderHex:             "#000000",
                    YAxisHeaderHex:             "#000000",
                    XGridLineHex:               "#FFFFFF",
                    YGridLineHex:               "#FFFFFF",
                    XMinorGridLineHex:          "#FFFFFF",
                    YMinorGridLineHex:          "#FFFFFF"),
            };
    }
}
