/*
 * Immutable ridgeline settings with defaults for ridge scale, fill opacity, line thickness and KDE
 * point count.
 */
namespace Dortetro.GraphicPlots.Plotting
{
    public sealed record RidgelineOptions(double RidgeScale = 1.5, double FillOpacity = 0.6, double LineThickness = 1.5, int KdePointCount = 200);
}
