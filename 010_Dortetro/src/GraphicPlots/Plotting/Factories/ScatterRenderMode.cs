namespace Dortetro.GraphicPlots.Plotting.Factories;

/// <summary>
/// The marker-trace type per-row points render with: SVG <c>scatter</c> for small and error-bar traces;
/// above the threshold, WebGL <c>scattergl</c>. Stateless pure computation.
/// </summary>
public static class ScatterRenderMode
{
    /// <summary>From this many point-rows on, render markers as WebGL (<c>scattergl</c>).</summary>
    public const int WebGlPointThreshold = 5000;

    /// <summary>Marker-trace <c>type</c>: <c>scatter</c> below the threshold (or whenever the
    /// series carries error bars, which <c>scattergl</c> can't draw); <c>scattergl</c> otherwise.</summary>
    public static string MarkerTraceType(int pointCount, bool hasErrorBars)
        => pointCount < WebGlPointThreshold || hasErrorBars ? "scatter" : "scattergl";
}
