using Dortetro.Output.Media;

namespace Dortetro.GraphicPlots.Plotting.Regression
{
    /// <summary>
    /// User-editable parameters for the least-squares curve drawn on an X-Y scatter plot.
    /// </summary>
    /// <param name="Kind">
    /// <c>"None"</c> (default) – no curve.
    /// <c>"Linear"</c> – ordinary least-squares line.
    /// <c>"Polynomial"</c> – polynomial of degree <see cref="PolynomialDegree"/>; degree 1 is a straight line,
    /// degree 2 a parabola, degree 3 a cubic, etc.
    /// </param>
    /// <param name="PolynomialDegree">Degree of the fitted polynomial.</param>
    /// <param name="LineColor">Colour of the fitted curve.</param>
    /// <param name="LineThickness">Line width in pixels.</param>
    /// <param name="ShowEquationRSquared">If <see langword="true"/>, shows the fitted equation and R-squared.</param>
    /// <param name="ShowConfidenceBand">
    /// If <see langword="true"/>, a confidence band around the curve is requested.
    /// </param>
    public sealed record ScatterRegressionOptions(
        string Kind,
        int PolynomialDegree,
        RgbColor LineColor,
        double LineThickness,
        bool ShowEquationRSquared,
        bool ShowConfidenceBand)
    {
        /// <summary>A ready-to-use options value with regression disabled.</summary>
        public static ScatterRegressionOptions None { get; } = new(
            Kind: "None",
            PolynomialDegree: 2,
            LineColor: RgbColor.FromRgb(0, 0, 0),
            LineThickness: 2.0,
            ShowEquationRSquared: false,
            ShowConfidenceBand: false);

        /// <summary>
        /// Whether any curve should be rendered.
        /// Accepted kinds: <c>"Linear"</c> and <c>"Polynomial"</c> (case-sensitive).
        /// Any other value (including <c>"None"</c> or an empty string) disables the renderer.
        /// </summary>
        public bool IsActive => !string.IsNullOrEmpty(Kind) && Kind != "None" && (Kind == "Linear" || Kind == "Polynomial");
    }
}
