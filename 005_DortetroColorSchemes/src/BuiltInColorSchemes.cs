/*
 * Holds a fixed catalogue of seventeen complete color schemes, built once when the class is first
 * used and exposed as a read-only list. Every entry sets every property of ColorSchemeDefinition,
 * so none of that type's defaults leak through. Within each entry the X and Y values are equal for
 * the axis, label, header, grid line and minor grid line. ColorSchemeRepository takes such a list
 * in its constructor and records its Ids so stored custom schemes cannot shadow them. It lists
 * these entries ahead of custom ones in GetAll and falls back to the first of them when GetById
 * finds nothing.
 */
using System.Collections.Generic;

namespace Dortetro.ColorSchemes
{
    /// <summary>
    /// Has no instance state, only the catalogue. Colors are written as '#' plus eight hex digits,
    /// the same form as the ColorSchemeDefinition defaults and the schemes the repository
    /// generates. Several entries repeat the same palette: the three Plotly entries and Simple
    /// White share one list of ten, the seven ggplot2 entries share one list of eight, and Default
    /// and Nordic Blue share another ten. Each `new()` still builds a separate List instance. Every
    /// series list has eight or ten entries, so none of them triggers the five-color fallback in
    /// Duplicate or ImportAsCustomCopy.
    /// </summary>
    public static class BuiltInColorSchemes
    {
        /// <summary>
        /// The list is created once and shared by every caller. The IReadOnlyList type hides Add
        /// and Remove, but the ColorSchemeDefinition objects inside are live instances, and
        /// SeriesHex is a mutable List with a public setter. Changing a color list reached through
        /// All therefore changes it for every later reader, including any repository built from
        /// this list. ColorSchemeRepository.Duplicate copies SeriesHex with ToList, which gives an
        /// editable scheme derived from one of these. Order matters: GetAll keeps this order, and
        /// the first element is GetById's fallback.
        /// </summary>
        public static IReadOnlyList<ColorSchemeDefinition> All { get; } =
            new List<ColorSchemeDefinition>
            {
                new()
                {
                    // Ids here must be unique. ColorSchemeRepository puts them in a HashSet, where
                    // a repeated Id would collapse into one, and GetById would only ever return
                    // its first match. None of these Ids starts with the 'custom-' prefix the
                    // repository gives to new, duplicated and imported schemes, which keeps the
                    // two sets of Ids apart. This first entry's colors equal both the
                    // ColorSchemeDefinition property defaults and the values CreateNew starts
                    // from. Only its Name and its ten-color series differ from those defaults,
                    // whose SeriesHex is an empty list.
                    Id = "default",
                    Name = "Default (Light)",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF000000",
                    YAxisLabelHex = "#FF000000",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#FF000000",
                    YAxisHex = "#FF000000",
                    XAxisGridLineHex = "#22000000",
                    YAxisGridLineHex = "#22000000",
                    XAxisMinorGridLineHex = "#11000000",
                    YAxisMinorGridLineHex = "#11000000",
                    SeriesHex = new()
                    {
                        "#FF1D4ED8", "#FF0EA5E9", "#FF14B8A6", "#FF22C55E",
                        "#FFF59E0B", "#FFEF4444", "#FF8B5CF6", "#FF64748B", "#FF06B6D4", "#FF84CC16"
                    }
                },
                new()
                {
                    Id = "dark",
                    Name = "Dark",
                    PaneHex = "#FF1E1E1E",
                    HeaderHex = "#FFF0F0F0",
                    XAxisLabelHex = "#FFF0F0F0",
                    YAxisLabelHex = "#FFF0F0F0",
                    XAxisHeaderHex = "#FFF0F0F0",
                    YAxisHeaderHex = "#FFF0F0F0",
                    LegendHex = "#FFF0F0F0",
                    XAxisHex = "#FFF0F0F0",
                    YAxisHex = "#FFF0F0F0",
                    XAxisGridLineHex = "#33FFFFFF",
                    YAxisGridLineHex = "#33FFFFFF",
                    XAxisMinorGridLineHex = "#1FFFFFFF",
                    YAxisMinorGridLineHex = "#1FFFFFFF",
                    SeriesHex = new()
                    {
                        "#FF4FC3F7", "#FFFFB74D", "#FF81C784", "#FFE57373",
                        "#FFBA68C8", "#FFA1887F", "#FF90A4AE", "#FFAED581"
                    }
                },
                new()
                {
                    Id = "nordic",
                    Name = "Nordic Blue",
                    PaneHex = "#FFF7FAFC",
                    HeaderHex = "#FF102A43",
                    XAxisLabelHex = "#FF102A43",
                    YAxisLabelHex = "#FF102A43",
                    XAxisHeaderHex = "#FF102A43",
                    YAxisHeaderHex = "#FF102A43",
                    LegendHex = "#FF102A43",
                    XAxisHex = "#FF243B53",
                    YAxisHex = "#FF243B53",
                    XAxisGridLineHex = "#220F2A43",
                    YAxisGridLineHex = "#220F2A43",
                    XAxisMinorGridLineHex = "#110F2A43",
                    YAxisMinorGridLineHex = "#110F2A43",
                    SeriesHex = new()
                    {
                        "#FF1D4ED8", "#FF0EA5E9", "#FF14B8A6", "#FF22C55E",
                        "#FFF59E0B", "#FFEF4444", "#FF8B5CF6", "#FF64748B", "#FF06B6D4", "#FF84CC16"
                    }
                },
                new()
                {
                    Id = "solar",
                    Name = "Solar Warm",
                    PaneHex = "#FFFDF6E3",
                    HeaderHex = "#FF073642",
                    XAxisLabelHex = "#FF073642",
                    YAxisLabelHex = "#FF073642",
                    XAxisHeaderHex = "#FF073642",
                    YAxisHeaderHex = "#FF073642",
                    LegendHex = "#FF073642",
                    XAxisHex = "#FF586E75",
                    YAxisHex = "#FF586E75",
                    XAxisGridLineHex = "#2A586E75",
                    YAxisGridLineHex = "#2A586E75",
                    XAxisMinorGridLineHex = "#14586E75",
                    YAxisMinorGridLineHex = "#14586E75",
                    SeriesHex = new()
                    {
                        "#FF268BD2", "#FF2AA198", "#FF859900", "#FFB58900",
                        "#FFCB4B16", "#FFDC322F", "#FF6C71C4", "#FF839496", "#FF0EA5E9", "#FF16A34A"
                    }
                },
                new()
                {
                    Id = "monoaccent",
                    Name = "Mono + Accent",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF111827",
                    XAxisLabelHex = "#FF111827",
                    YAxisLabelHex = "#FF111827",
                    XAxisHeaderHex = "#FF111827",
                    YAxisHeaderHex = "#FF111827",
                    LegendHex = "#FF111827",
                    XAxisHex = "#FF374151",
                    YAxisHex = "#FF374151",
                    XAxisGridLineHex = "#1F111827",
                    YAxisGridLineHex = "#1F111827",
                    XAxisMinorGridLineHex = "#0F111827",
                    YAxisMinorGridLineHex = "#0F111827",
                    SeriesHex = new()
                    {
                        "#FF2563EB", "#FF111827", "#FF374151", "#FF6B7280", "#FF9CA3AF",
                        "#FFD1D5DB", "#FFEF4444", "#FF10B981", "#FFF59E0B", "#FF8B5CF6"
                    }
                },
                new()
                {
                    Id = "plotly",
                    Name = "Plotly",
                    PaneHex = "#FFE5ECF6",
                    HeaderHex = "#FF2A3F5F",
                    XAxisLabelHex = "#FF2A3F5F",
                    YAxisLabelHex = "#FF2A3F5F",
                    XAxisHeaderHex = "#FF2A3F5F",
                    YAxisHeaderHex = "#FF2A3F5F",
                    LegendHex = "#FF2A3F5F",
                    XAxisHex = "#FF2A3F5F",
                    YAxisHex = "#FF2A3F5F",
                    XAxisGridLineHex = "#FFEBF0F8",
                    YAxisGridLineHex = "#FFEBF0F8",
                    XAxisMinorGridLineHex = "#44EBF0F8",
                    YAxisMinorGridLineHex = "#44EBF0F8",
                    SeriesHex = new()
                    {
                        "#FF636EFA", "#FFEF553B", "#FF00CC96", "#FFAB63FA", "#FFFFA15A",
                        "#FF19D3F3", "#FFFF6692", "#FFB6E880", "#FFFF97FF", "#FFFECB52"
                    }
                },
                new()
                {
                    Id = "plotly_white",
                    Name = "Plotly White",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF2A3F5F",
                    XAxisLabelHex = "#FF2A3F5F",
                    YAxisLabelHex = "#FF2A3F5F",
                    XAxisHeaderHex = "#FF2A3F5F",
                    YAxisHeaderHex = "#FF2A3F5F",
                    LegendHex = "#FF2A3F5F",
                    XAxisHex = "#FF2A3F5F",
                    YAxisHex = "#FF2A3F5F",
                    XAxisGridLineHex = "#FFEBF0F8",
                    YAxisGridLineHex = "#FFEBF0F8",
                    XAxisMinorGridLineHex = "#44EBF0F8",
                    YAxisMinorGridLineHex = "#44EBF0F8",
                    SeriesHex = new()
                    {
                        "#FF636EFA", "#FFEF553B", "#FF00CC96", "#FFAB63FA", "#FFFFA15A",
                        "#FF19D3F3", "#FFFF6692", "#FFB6E880", "#FFFF97FF", "#FFFECB52"
                    }
                },
                new()
                {
                    Id = "plotly_dark",
                    Name = "Plotly Dark",
                    PaneHex = "#FF111111",
                    HeaderHex = "#FFF2F5FA",
                    XAxisLabelHex = "#FFF2F5FA",
                    YAxisLabelHex = "#FFF2F5FA",
                    XAxisHeaderHex = "#FFF2F5FA",
                    YAxisHeaderHex = "#FFF2F5FA",
                    LegendHex = "#FFF2F5FA",
                    XAxisHex = "#FF506784",
                    YAxisHex = "#FF506784",
                    XAxisGridLineHex = "#FF283442",
                    YAxisGridLineHex = "#FF283442",
                    XAxisMinorGridLineHex = "#1F506784",
                    YAxisMinorGridLineHex = "#1F506784",
                    SeriesHex = new()
                    {
                        "#FF636EFA", "#FFEF553B", "#FF00CC96", "#FFAB63FA", "#FFFFA15A",
                        "#FF19D3F3", "#FFFF6692", "#FFB6E880", "#FFFF97FF", "#FFFECB52"
                    }
                },
                new()
                {
                    Id = "ggplot2",
                    Name = "ggplot2 theme_gray",
                    PaneHex = "#FFE5E5E5",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF4D4D4D",
                    YAxisLabelHex = "#FF4D4D4D",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#FF4D4D4D",
                    YAxisHex = "#FF4D4D4D",
                    XAxisGridLineHex = "#FFFFFFFF",
                    YAxisGridLineHex = "#FFFFFFFF",
                    XAxisMinorGridLineHex = "#88FFFFFF",
                    YAxisMinorGridLineHex = "#88FFFFFF",
                    SeriesHex = new()
                    {
                        "#FFF8766D", "#FFCD9600", "#FF7CAE00", "#FF00BE67",
                        "#FF00BFC4", "#FF00A9FF", "#FFC77CFF", "#FFFF61CC"
                    }
                },
                new()
                {
                    Id = "ggplot2_bw",
                    Name = "ggplot2 theme_bw",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF4D4D4D",
                    YAxisLabelHex = "#FF4D4D4D",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#FF000000",
                    YAxisHex = "#FF000000",
                    XAxisGridLineHex = "#FFD9D9D9",
                    YAxisGridLineHex = "#FFD9D9D9",
                    XAxisMinorGridLineHex = "#FFEDEDED",
                    YAxisMinorGridLineHex = "#FFEDEDED",
                    SeriesHex = new()
                    {
                        "#FFF8766D", "#FFCD9600", "#FF7CAE00", "#FF00BE67",
                        "#FF00BFC4", "#FF00A9FF", "#FFC77CFF", "#FFFF61CC"
                    }
                },
                new()
                {
                    Id = "ggplot2_linedraw",
                    Name = "ggplot2 theme_linedraw",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF000000",
                    YAxisLabelHex = "#FF000000",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#FF000000",
                    YAxisHex = "#FF000000",
                    XAxisGridLineHex = "#FF7F7F7F",
                    YAxisGridLineHex = "#FF7F7F7F",
                    XAxisMinorGridLineHex = "#FFBFBFBF",
                    YAxisMinorGridLineHex = "#FFBFBFBF",
                    SeriesHex = new()
                    {
                        "#FFF8766D", "#FFCD9600", "#FF7CAE00", "#FF00BE67",
                        "#FF00BFC4", "#FF00A9FF", "#FFC77CFF", "#FFFF61CC"
                    }
                },
                new()
                {
                    Id = "ggplot2_light",
                    Name = "ggplot2 theme_light",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF4D4D4D",
                    XAxisLabelHex = "#FF4D4D4D",
                    YAxisLabelHex = "#FF4D4D4D",
                    XAxisHeaderHex = "#FF4D4D4D",
                    YAxisHeaderHex = "#FF4D4D4D",
                    LegendHex = "#FF4D4D4D",
                    XAxisHex = "#FFB3B3B3",
                    YAxisHex = "#FFB3B3B3",
                    XAxisGridLineHex = "#FFD9D9D9",
                    YAxisGridLineHex = "#FFD9D9D9",
                    XAxisMinorGridLineHex = "#FFEDEDED",
                    YAxisMinorGridLineHex = "#FFEDEDED",
                    SeriesHex = new()
                    {
                        "#FFF8766D", "#FFCD9600", "#FF7CAE00", "#FF00BE67",
                        "#FF00BFC4", "#FF00A9FF", "#FFC77CFF", "#FFFF61CC"
                    }
                },
                new()
                {
                    Id = "ggplot2_dark",
                    Name = "ggplot2 theme_dark",
                    PaneHex = "#FF2D2D2D",
                    HeaderHex = "#FFB3B3B3",
                    XAxisLabelHex = "#FFB3B3B3",
                    YAxisLabelHex = "#FFB3B3B3",
                    XAxisHeaderHex = "#FFB3B3B3",
                    YAxisHeaderHex = "#FFB3B3B3",
                    LegendHex = "#FFB3B3B3",
                    XAxisHex = "#FF666666",
                    YAxisHex = "#FF666666",
                    XAxisGridLineHex = "#FF4D4D4D",
                    YAxisGridLineHex = "#FF4D4D4D",
                    XAxisMinorGridLineHex = "#FF3D3D3D",
                    YAxisMinorGridLineHex = "#FF3D3D3D",
                    SeriesHex = new()
                    {
                        "#FFF8766D", "#FFCD9600", "#FF7CAE00", "#FF00BE67",
                        "#FF00BFC4", "#FF00A9FF", "#FFC77CFF", "#FFFF61CC"
                    }
                },
                new()
                {
                    Id = "ggplot2_minimal",
                    Name = "ggplot2 theme_minimal",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF4D4D4D",
                    YAxisLabelHex = "#FF4D4D4D",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#00000000",
                    YAxisHex = "#00000000",
                    XAxisGridLineHex = "#FFD9D9D9",
                    YAxisGridLineHex = "#FFD9D9D9",
                    XAxisMinorGridLineHex = "#FFEDEDED",
                    YAxisMinorGridLineHex = "#FFEDEDED",
                    SeriesHex = new()
                    {
                        "#FFF8766D", "#FFCD9600", "#FF7CAE00", "#FF00BE67",
                        "#FF00BFC4", "#FF00A9FF", "#FFC77CFF", "#FFFF61CC"
                    }
                },
                new()
                {
                    Id = "ggplot2_classic",
                    Name = "ggplot2 theme_classic",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF4D4D4D",
                    YAxisLabelHex = "#FF4D4D4D",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#FF000000",
                    YAxisHex = "#FF000000",
                    XAxisGridLineHex = "#00000000",
                    YAxisGridLineHex = "#00000000",
                    XAxisMinorGridLineHex = "#00000000",
                    YAxisMinorGridLineHex = "#00000000",
                    SeriesHex = new()
                    {
                        "#FFF8766D", "#FFCD9600", "#FF7CAE00", "#FF00BE67",
                        "#FF00BFC4", "#FF00A9FF", "#FFC77CFF", "#FFFF61CC"
                    }
                },
                new()
                {
                    Id = "seaborn",
                    Name = "Seaborn",
                    PaneHex = "#FFEAEAF2",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF4D4D4D",
                    YAxisLabelHex = "#FF4D4D4D",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#FF4D4D4D",
                    YAxisHex = "#FF4D4D4D",
                    XAxisGridLineHex = "#FFFFFFFF",
                    YAxisGridLineHex = "#FFFFFFFF",
                    XAxisMinorGridLineHex = "#88FFFFFF",
                    YAxisMinorGridLineHex = "#88FFFFFF",
                    SeriesHex = new()
                    {
                        "#FF4C72B0", "#FFDD8452", "#FF55A868", "#FFC44E52", "#FF8172B3",
                        "#FF937860", "#FFDA8BC3", "#FF8C8C8C", "#FFCCB974", "#FF64B5CD"
                    }
                },
                new()
                {
                    Id = "simple_white",
                    Name = "Simple White",
                    PaneHex = "#FFFFFFFF",
                    HeaderHex = "#FF000000",
                    XAxisLabelHex = "#FF000000",
                    YAxisLabelHex = "#FF000000",
                    XAxisHeaderHex = "#FF000000",
                    YAxisHeaderHex = "#FF000000",
                    LegendHex = "#FF000000",
                    XAxisHex = "#FF000000",
                    YAxisHex = "#FF000000",
                    XAxisGridLineHex = "#00000000",
                    YAxisGridLineHex = "#00000000",
                    XAxisMinorGridLineHex = "#00000000",
                    YAxisMinorGridLineHex = "#00000000",
                    SeriesHex = new()
                    {
                        "#FF636EFA", "#FFEF553B", "#FF00CC96", "#FFAB63FA", "#FFFFA15A",
                        "#FF19D3F3", "#FFFF6692", "#FFB6E880", "#FFFF97FF", "#FFFECB52"
                    }
                }
            };
    }
}
