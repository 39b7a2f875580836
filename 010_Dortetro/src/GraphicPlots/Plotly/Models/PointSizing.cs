using System;

namespace Dortetro.GraphicPlots.Plotly.Models
{
    /// <summary>
    /// Threshold-driven marker-size policy for scatter / SPLOM traces.
    /// Marks the dataset as "dense" once it crosses a per-kind threshold;
    /// in dense mode the resolver shrinks marker size and applies a
    /// faded unselected-trace style so the GPU rendering path doesn't
    /// drown in per-point state.
    /// </summary>
    public static class PointSizing
    {
        // ---- Thresholds --------------------------------------------

        /// <summary>
        /// Above this many points the resolver flips the scatter trace
        /// into dense mode.
        /// </summary>
        public const int ScatterDenseThreshold = 500;

        /// <summary>
        /// SPLOM matrices multiply point count by the number of subplots
        /// (n² for an n-column matrix), so the dense threshold is much
        /// lower than a plain scatter trace.
        /// </summary>
        public const int SplomDenseThreshold = 100;

        /// <summary>
        /// Above this many points the resolver drops to the smallest
        /// marker size, regardless of the plot kind.
        /// </summary>
        public const int VeryDenseThreshold = 1000;

        // ---- Resolution --------------------------------------------

        /// <summary>
        /// Resolves the marker sizing for a point-based trace based on
        /// the dataset size and the user's chosen default. Density
        /// reductions only kick in once the dataset is past the
        /// per-<paramref name="kind"/> threshold.
        /// </summary>
        public static MarkerSizes Resolve(int pointCount, PointPlotKind kind, double defaultBase)
        {
            // Zero or negative bases fall back to 6. The check does not catch NaN, so NaN passes
            // through to the normal size.
            if (defaultBase <= 0) defaultBase = 6;

            // For truly huge datasets (>1000), drop to the tiniest
            // marker so the GPU boundary stays efficient.
            if (pointCount > VeryDenseThreshold)
                return new MarkerSizes(
                    Base: 1,
                    Selected: 2,
                    LineWidth: 0,
                    IsDensityReduced: true);

            // The very-dense cutoff above applies before this, so a kind-specific threshold only
            // matters between 101 and 1000 points.
            var threshold = kind == PointPlotKind.Splom
                ? SplomDenseThreshold
                : ScatterDenseThreshold;

            // The check is strictly greater than, so exactly 100 SPLOM points or exactly 500
            // scatter points still get the user's default size. Any kind other than Splom uses the
            // scatter threshold.
            if (pointCount > threshold)
            {
                // Slightly larger than the ‘very dense’ floor — SPLOM uses
                // 1.5 units; scatter gets 2 units.
                var dense = kind == PointPlotKind.Splom ? 1.5 : 2;
                // Selected is one unit over the dense size: 2.5 for SPLOM and 3 for scatter.
                return new MarkerSizes(
                    Base: dense,
                    Selected: dense + 1,
                    LineWidth: 0,
                    IsDensityReduced: true);
            }

            // With the default base 6, selected is max(10, 10) = 10. With base 8, selected is 12.
            return new MarkerSizes(
                Base: defaultBase,
                // Selected: bump above the floor; never below it.
                Selected: Math.Max(defaultBase + 4, 10),
                // Unselected: subtle fade so a rubber-band shows the hit count.
                LineWidth: 0.5,
                IsDensityReduced: false);
        }

        /// <summary>
        /// Stamps the density-aware unselected style onto a trace's
        /// <c>selected</c> / <c>unselected</c> configuration. Only applies
        /// when the sizes were density-reduced.
        /// </summary>
        public static void ApplyDensityAwareSelectionStyle(PlotlyTrace trace, MarkerSizes sizes)
        {
            if (trace == null) return;
            // Non-reduced sizes leave any existing Selected/Unselected settings on the trace
            // untouched.
            if (!sizes.IsDensityReduced) return;

            // Assigning new objects replaces any prior selection styling on the trace as a whole.
            trace.Selected = new PlotlySelection
            {
                Marker = new PlotlySelectedMarker
                {
                    Size = sizes.Selected,
                    Opacity = 1,
                }
            };
            // Unselected sets no size, so unselected points keep their normal dense size and only
            // fade to 0.15 opacity.
            trace.Unselected = new PlotlySelection
            {
                Marker = new PlotlySelectedMarker
                {
                    Opacity = 0.15,
                }
            };
        }
    }
}
