/*
 * Holds the twelve categorical palettes offered as built-ins, each created once when the class is
 * first used and shared through one read-only list. Every entry is a CategoricalColorPalette
 * tagged ColorSchemeOrigin.BuiltIn, with an Id, a display name and an ordered array of hex
 * strings. Palette sizes run from three to twenty colours. DefaultPaletteId names one entry by its
 * Id, and no code links the two, so the constant and the list must be kept in agreement by hand.
 */
using System.Collections.Generic;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.BuiltIn
{
    /// <summary>
    /// Static holder with no instance state, so every caller sees the same palette objects once the
    /// type initializer has run.
    /// </summary>
    public static class BuiltInCategoricalPalettes
    {
        /// <summary>
        /// Matches the Id of the first entry in All. As a const its value is compiled into every
        /// assembly that reads it, so a change here reaches those callers only after they are
        /// rebuilt. Renaming the tableau-10 entry without changing this string would leave the
        /// constant matching no palette.
        /// </summary>
        public const string DefaultPaletteId = "tableau-10";

        /// <summary>
        /// The get-only property with an initializer builds the list once and returns that same
        /// instance on every read, in the order written, with the default palette at index 0. All
        /// twelve Ids are distinct. Colours per Id: tableau-10 10, tableau-20 20, set1 9, set2 8,
        /// set3 12, paired 12, dark2 8, ggplot2-default 3, seaborn-deep 10, plotly-default 10,
        /// solarized 8, nordic 8. Code that picks a colour by series index has to decide what
        /// happens past the end, for example at the fourth series under ggplot2-default.
        /// </summary>
        public static IReadOnlyList<CategoricalColorPalette> All { get; } =
            new List<CategoricalColorPalette>
            {
                // Tableau 10 (default)
                new CategoricalColorPalette(
                    Id: "tableau-10",
                    Name: "Tableau 10",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#4C78A8", "#F58518", "#E45756", "#72B7B2", "#54A24B",
                        "#EECA3B", "#B279A2", "#FF9DA6", "#9D755D", "#BAB0AC"
                    }),

                // Tableau 20 (canonical ordering)
                new CategoricalColorPalette(
                    Id: "tableau-20",
                    Name: "Tableau 20",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#4E79A7", "#A0CBE8", "#F28E2B", "#FFBE7D", "#59A14F",
                        "#8CD17D", "#B6992D", "#F1CE63", "#499894", "#86BCB6",
                        "#E15759", "#FF9D9A", "#79706E", "#BAB0AC", "#D37295",
                        "#FABFD2", "#B07AA1", "#D4A6C8", "#9D7660", "#D7B5A6"
                    }),

                // ColorBrewer Set1
                new CategoricalColorPalette(
                    Id: "set1",
                    Name: "ColorBrewer Set1",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#E41A1C", "#377EB8", "#4DAF4A", "#984EA3", "#FF7F00",
                        "#FFFF33", "#A65628", "#F781BF", "#999999"
                    }),

                // ColorBrewer Set2
                new CategoricalColorPalette(
                    Id: "set2",
                    Name: "ColorBrewer Set2",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#66C2A5", "#FC8D62", "#8DA0CB", "#E78AC3", "#A6D854",
                        "#FFD92F", "#E5C494", "#B3B3B3"
                    }),

                // ColorBrewer Set3
                new CategoricalColorPalette(
                    Id: "set3",
                    Name: "ColorBrewer Set3",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#8DD3C7", "#FFFFB3", "#BEBADA", "#FB8072", "#80B1D3",
                        "#FDB462", "#B3DE69", "#FCCDE5", "#D9D9D9", "#BC80BD",
                        "#CCEBC5", "#FFED6F"
                    }),

                // ColorBrewer Paired
                new CategoricalColorPalette(
                    Id: "paired",
                    Name: "ColorBrewer Paired",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#A6CEE3", "#1F78B4", "#B2DF8A", "#33A02C", "#FB9A99",
                        "#E31A1C", "#FDBF6F", "#FF7F00", "#CAB2D6", "#6A3D9A",
                        "#FFFF99", "#B15928"
                    }),

                // ColorBrewer Dark2
                new CategoricalColorPalette(
                    Id: "dark2",
                    Name: "ColorBrewer Dark2",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#1B9E77", "#D95F02", "#7570B3", "#E7298A", "#66A61E",
                        "#E6AB02", "#A6761D", "#666666"
                    }),

                // ggplot2 default (hue_pal convention at 3 colors)
                new CategoricalColorPalette(
                    Id: "ggplot2-default",
                    Name: "ggplot2 Default",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#F8766D", "#00BA38", "#619CFF"
                    }),

                // Seaborn Deep
                new CategoricalColorPalette(
                    Id: "seaborn-deep",
                    Name: "Seaborn Deep",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#4C72B0", "#DD8452", "#55A868", "#C44E52", "#8172B3",
                        "#937860", "#DA8BC3", "#8C8C8C", "#CCB974", "#64B5CD"
                    }),

                // Plotly default
                new CategoricalColorPalette(
                    Id: "plotly-default",
                    Name: "Plotly Default",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#636EFA", "#EF553B", "#00CC96", "#AB63FA", "#FFA15A",
                        "#19D3F3", "#FF6692", "#B6E880", "#FF97FF", "#FECB52"
                    }),

                // Solarized accents
                new CategoricalColorPalette(
                    Id: "solarized",
                    Name: "Solarized",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#268BD2", "#2AA198", "#859900", "#B58900", "#CB4B16",
                        "#DC322F", "#D33682", "#6C71C4"
                    }),

                // Nordic blue/yellow
                new CategoricalColorPalette(
                    Id: "nordic",
                    Name: "Nordic Blue",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    ColorsHex: new[]
                    {
                        "#5E81AC", "#81A1C1", "#88C0D0", "#8FBCBB", "#A3BE8C",
                        "#B48EAD", "#D08770", "#EBCB8B"
                    })
            };
    }
}
