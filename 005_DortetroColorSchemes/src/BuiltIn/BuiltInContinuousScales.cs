/*
 * Defines the eight built-in continuous colour scales as ordered ColorStop lists, created once and
 * shared through one read-only list. Five are sequential (IsDiverging false) with nine stops
 * spaced 0.125 apart. Three are diverging (IsDiverging true) and each has a stop at exactly 0.5:
 * two have eleven stops spaced 0.1 apart, and one has only three stops. In every scale the
 * positions rise strictly from 0.0 to 1.0, so the first and last stops mark the ends of the range.
 * Every colour uses the six-digit "#RRGGBB" form, even though ColorStop also allows an alpha form.
 */
using System.Collections.Generic;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.BuiltIn
{
    /// <summary>
    /// Static holder with no instance state; once the type initializer has run, every caller shares
    /// the same scale objects.
    /// </summary>
    public static class BuiltInContinuousScales
    {
        /// <summary>
        /// Matches the Id of the first entry in All. Being a const, it is inlined into the
        /// assemblies that reference it, so they pick up a changed value only after a rebuild.
        /// Renaming the viridis entry alone would leave this constant matching no scale.
        /// </summary>
        public const string DefaultScaleId = "viridis";

        /// <summary>
        /// The list is built once and the same instance is returned on each read, in the order
        /// written. In a nine-stop sequential scale, stop k sits at k/8 (k = 3 gives 0.375), which
        /// divides the range into eight equal intervals. In the eleven-stop diverging scales, stop
        /// k sits at k/10, and index 5 is the 0.5 centre with five stops on each side.
        /// blue-gray-red has only one stop on each side of its centre. A new scale stays in line
        /// with every existing entry if its positions ascend from 0.0 to 1.0, and a diverging one
        /// should also keep a stop at 0.5.
        /// </summary>
        public static IReadOnlyList<ContinuousColorScale> All { get; } =
            new List<ContinuousColorScale>
            {
                new ContinuousColorScale(
                    Id: "viridis",
                    Name: "Viridis",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0,  "#440154"),
                        new ColorStop(0.125,"#472D7B"),
                        new ColorStop(0.25, "#3B528B"),
                        new ColorStop(0.375,"#2C728E"),
                        new ColorStop(0.5,  "#21908C"),
                        new ColorStop(0.625,"#27AD81"),
                        new ColorStop(0.75, "#5DC863"),
                        new ColorStop(0.875,"#AADC32"),
                        new ColorStop(1.0,  "#FDE725"),
                    },
                    IsDiverging: false),

                new ContinuousColorScale(
                    Id: "cividis",
                    Name: "Cividis",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0,  "#00224E"),
                        new ColorStop(0.125,"#123570"),
                        new ColorStop(0.25, "#3B496C"),
                        new ColorStop(0.375,"#575C6D"),
                        new ColorStop(0.5,  "#707173"),
                        new ColorStop(0.625,"#8A8678"),
                        new ColorStop(0.75, "#A69D75"),
                        new ColorStop(0.875,"#C3B56C"),
                        new ColorStop(1.0,  "#FEE838"),
                    },
                    IsDiverging: false),

                new ContinuousColorScale(
                    Id: "plasma",
                    Name: "Plasma",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0,  "#0D0887"),
                        new ColorStop(0.125,"#4C02A1"),
                        new ColorStop(0.25, "#7E03A8"),
                        new ColorStop(0.375,"#A92395"),
                        new ColorStop(0.5,  "#CC4678"),
                        new ColorStop(0.625,"#E56B5D"),
                        new ColorStop(0.75, "#F89441"),
                        new ColorStop(0.875,"#FDC328"),
                        new ColorStop(1.0,  "#F0F921"),
                    },
                    IsDiverging: false),

                new ContinuousColorScale(
                    Id: "blues",
                    Name: "Blues",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0,  "#F7FBFF"),
                        new ColorStop(0.125,"#DEEBF7"),
                        new ColorStop(0.25, "#C6DBEF"),
                        new ColorStop(0.375,"#9ECAE1"),
                        new ColorStop(0.5,  "#6BAED6"),
                        new ColorStop(0.625,"#4292C6"),
                        new ColorStop(0.75, "#2171B5"),
                        new ColorStop(0.875,"#08519C"),
                        new ColorStop(1.0,  "#08306B"),
                    },
                    IsDiverging: false),

                new ContinuousColorScale(
                    Id: "greys",
                    Name: "Greys",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0,  "#FFFFFF"),
                        new ColorStop(0.125,"#F0F0F0"),
                        new ColorStop(0.25, "#D9D9D9"),
                        new ColorStop(0.375,"#BDBDBD"),
                        new ColorStop(0.5,  "#969696"),
                        new ColorStop(0.625,"#737373"),
                        new ColorStop(0.75, "#525252"),
                        new ColorStop(0.875,"#252525"),
                        new ColorStop(1.0,  "#000000"),
                    },
                    IsDiverging: false),

                // Diverging examples (center at 0.5)
                new ContinuousColorScale(
                    Id: "rd-bu",
                    Name: "Blue–Red (Diverging)",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0,  "#053061"),
                        new ColorStop(0.1,  "#2166AC"),
                        new ColorStop(0.2,  "#4393C3"),
                        new ColorStop(0.3,  "#92C5DE"),
                        new ColorStop(0.4,  "#D1E5F0"),
                        new ColorStop(0.5,  "#F7F7F7"),
                        new ColorStop(0.6,  "#FDDBC7"),
                        new ColorStop(0.7,  "#F4A582"),
                        new ColorStop(0.8,  "#D6604D"),
                        new ColorStop(0.9,  "#B2182B"),
                        new ColorStop(1.0,  "#67001F"),
                    },
                    IsDiverging: true),

                new ContinuousColorScale(
                    Id: "rd-yl-bu",
                    Name: "Blue–Yellow–Red (Diverging)",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0,  "#313695"),
                        new ColorStop(0.1,  "#4575B4"),
                        new ColorStop(0.2,  "#74ADD1"),
                        new ColorStop(0.3,  "#ABD9E9"),
                        new ColorStop(0.4,  "#E0F3F8"),
                        new ColorStop(0.5,  "#FFFFBF"),
                        new ColorStop(0.6,  "#FEE090"),
                        new ColorStop(0.7,  "#FDAE61"),
                        new ColorStop(0.8,  "#F46D43"),
                        new ColorStop(0.9,  "#D73027"),
                        new ColorStop(1.0,  "#A50026"),
                    },
                    IsDiverging: true),

                new ContinuousColorScale(
                    Id: "blue-gray-red",
                    Name: "Blue–Gray–Red (Diverging)",
                    Origin: ColorSchemeOrigin.BuiltIn,
                    Stops: new[]
                    {
                        new ColorStop(0.0, "#1F4E79"),
                        new ColorStop(0.5, "#9E9E9E"),
                        new ColorStop(1.0, "#C00000"),
                    },
                    IsDiverging: true),
            };
    }
}
