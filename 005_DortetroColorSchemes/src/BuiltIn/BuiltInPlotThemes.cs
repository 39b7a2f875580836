using System.Collections.Generic;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.BuiltIn
{
    /// <summary>
    /// Built-in plot themes, each of which sets every colour field explicitly.
    /// </summary>
    public static class BuiltInPlotThemes
    {
        /// <summary>
        /// Must match the Id of an entry in All, or no theme has this Id.
        /// </summary>
        public const string DefaultThemeId = "default-light";

        /// <summary>
        /// Every theme gives text and lines a colour distinct from PlotBackgroundColor. "minimal"
        /// sets its grid lines, legend background and legend keys to the same white as its plot
        /// background.
        /// </summary>
        public static IReadOnlyList<PlotTheme> All { get; } =
            new List<PlotTheme>
            {
                new PlotTheme(
                    Id:     "default-light",
                    Name:   "Default Light",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PlotBackgroundColor:        "#FFFFFF",
                    AxesTitlesColor:            "#000000",
                    AxesLabelsColor:            "#000000",
                    AxesLinesColor:             "#000000",
                    AxesTicksColor:             "#000000",
                    LegendTextColor:            "#000000",
                    LegendTitlesColor:          "#000000",
                    TitlesColor:                "#000000",
                    SubtitlesColor:             "#000000",
                    GridLinesMajorColor:        "#E0E0E0",
                    GridLinesMinorColor:        "#E0E0E0",
                    LegendBackgroundColor:      "#F0F0F0",
                    LegendKeysColor:            "#F0F0F0"),

                new PlotTheme(
                    Id:     "default-dark",
                    Name:   "Default Dark",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PlotBackgroundColor:        "#1E1E1E",
                    AxesTitlesColor:            "#F0F0F0",
                    AxesLabelsColor:            "#F0F0F0",
                    AxesLinesColor:             "#F0F0F0",
                    AxesTicksColor:             "#F0F0F0",
                    LegendTextColor:            "#F0F0F0",
                    LegendTitlesColor:          "#F0F0F0",
                    TitlesColor:                "#F0F0F0",
                    SubtitlesColor:             "#F0F0F0",
                    GridLinesMajorColor:        "#3A3A3A",
                    GridLinesMinorColor:        "#3A3A3A",
                    LegendBackgroundColor:      "#2A2A2A",
                    LegendKeysColor:            "#2A2A2A"),

                new PlotTheme(
                    Id:     "plotly",
                    Name:   "Plotly",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PlotBackgroundColor:        "#E5ECF6",
                    AxesTitlesColor:            "#2A3F5F",
                    AxesLabelsColor:            "#2A3F5F",
                    AxesLinesColor:             "#506784",
                    AxesTicksColor:             "#506784",
                    LegendTextColor:            "#2A3F5F",
                    LegendTitlesColor:          "#2A3F5F",
                    TitlesColor:                "#2A3F5F",
                    SubtitlesColor:             "#2A3F5F",
                    GridLinesMajorColor:        "#FFFFFF",
                    GridLinesMinorColor:        "#FFFFFF",
                    LegendBackgroundColor:      "#F0F4FA",
                    LegendKeysColor:            "#F0F4FA"),

                new PlotTheme(
                    Id:     "ggplot2-gray",
                    Name:   "ggplot2 theme_gray",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PlotBackgroundColor:        "#EBEBEB",
                    AxesTitlesColor:            "#2C2C2C",
                    AxesLabelsColor:            "#2C2C2C",
                    AxesLinesColor:             "#2C2C2C",
                    AxesTicksColor:             "#2C2C2C",
                    LegendTextColor:            "#2C2C2C",
                    LegendTitlesColor:          "#2C2C2C",
                    TitlesColor:                "#2C2C2C",
                    SubtitlesColor:             "#2C2C2C",
                    GridLinesMajorColor:        "#FFFFFF",
                    GridLinesMinorColor:        "#FFFFFF",
                    LegendBackgroundColor:      "#F5F5F5",
                    LegendKeysColor:            "#F5F5F5"),

                new PlotTheme(
                    Id:     "minimal",
                    Name:   "Minimal",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    PlotBackgroundColor:        "#FFFFFF",
                    AxesTitlesColor:            "#000000",
                    AxesLabelsColor:            "#000000",
                    AxesLinesColor:             "#000000",
                    AxesTicksColor:             "#000000",
                    LegendTextColor:            "#000000",
                    LegendTitlesColor:          "#000000",
                    TitlesColor:                "#000000",
                    SubtitlesColor:             "#000000",
                    GridLinesMajorColor:        "#FFFFFF",
                    GridLinesMinorColor:        "#FFFFFF",
                    LegendBackgroundColor:      "#FFFFFF",
                    LegendKeysColor:            "#FFFFFF"),
            };
    }
}
