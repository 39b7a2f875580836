/*
 * Enumerates nine scatterplot diagnostic measures as the explicit values 0 through 8.
 */
namespace Dortetro.GraphicPlots.Plotting.Scagnostics;

/// <summary>
/// Scatterplot diagnostic measures.
/// </summary>
public enum ScagnosticsMeasure
{
    Outlying = 0,
    Skewed = 1,
    Sparse = 2,
    Clumpy = 3,
    Striated = 4,
    Monotonic = 5,
    Stringy = 6,
    Convex = 7,
    Skinny = 8,
}
