using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;

namespace ObtaRen.Core.Analysis;

/// <summary>
/// Describes a model term with its p-value and hierarchy requirements.
/// </summary>
/// <param name="Label">The term label (e.g., "A", "A:B", "A2").</param>
/// <param name="PValue">The p-value for this term.</param>
/// <param name="HierarchyRequired">Whether this term should be kept due to hierarchy (e.g., parent of a significant interaction).</param>
public sealed record ModelTermInfo(string Label, double PValue, bool HierarchyRequired);
