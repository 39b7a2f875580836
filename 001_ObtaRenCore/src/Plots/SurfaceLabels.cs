/*
 * Immutable record with value equality, carrying the names for two axes and a response.
 */
namespace ObtaRen.Core.Plots;

public sealed record SurfaceLabels(
    string XName, string YName, string ResponseName);
