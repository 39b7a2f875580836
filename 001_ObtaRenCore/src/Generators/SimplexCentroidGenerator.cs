/*
 * Builds a simplex-centroid mixture design by enumerating every nonempty subset of the q
 * components as a bitmask and blending the chosen components in equal shares. MixtureSupport
 * validates the components and returns a context that later maps each coded blend to real units.
 * Augment receives the coded runs first; every run is then mapped and passed to
 * DesignAssembler.Assemble along with the context's warnings.
 */
using System.Numerics;

using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Simplex-centroid design: the equal-proportion blends of each of the 2^q − 1 nonempty
/// component subsets, from the vertices up to the overall centroid. Augmentation targets
/// the special-cubic model.
/// </summary>
public sealed class SimplexCentroidGenerator : IDesignGenerator
{
    public DesignCapabilities Capabilities { get; } = DesignCapabilities.MixtureOnly;

    public string Family => "Simplex-Centroid";

    public DesignResult Generate(
        IReadOnlyList<Factor> components,
        ConstraintSet? constraints = null,
        SimplexCentroidOptions? options = null)
    {
        var context = MixtureSupport.Validate(components, 1, Family);
        var q = components.Count;
        // 1 << 31 would overflow a signed int, so masks are limited to 30 bits.
        if (q > 30)
        {
            throw new ArgumentException(
                $"A simplex-centroid design supports at most 30 components ({q} requested); " +
                "the 2^q−1 blend enumeration beyond that overflows the 32-bit mask limit.",
                nameof(components));
        }

        // The run-count estimate is checked before any run is built.
        RunCountValidator.EnsureWithinHardLimit(RunCountValidator.EstimateSimplexCentroid(q));

        var codedRuns = new List<double[]>();
        var kinds = new List<RunKind>();
        var blendCount = (1 << q) - 1;
        for (var mask = 1; mask <= blendCount; mask++)
        {
            // Bit i of the mask selects component i. For q = 3, mask 5 (binary 101) has size 2 and
            // gives the point (0.5, 0, 0.5).
            var size = BitOperations.PopCount((uint)mask);
            var point = new double[q];
            for (var i = 0; i < q; i++)
            {
                point[i] = (mask & (1 << i)) != 0 ? 1.0 / size : 0.0;
            }

            codedRuns.Add(point);
            // Single components are vertices and the all-component blend is the centre. With q = 1
            // the only run is labelled Vertex because that test comes first.
            kinds.Add(size == 1 ? RunKind.Vertex : size == q ? RunKind.Center : RunKind.Blend);
        }

        // Augment receives the coded lists before the mapping loop, so the mapping covers whatever
        // the lists hold afterward.
        MixtureSupport.Augment(codedRuns, kinds, options?.Augmentation, q, MixtureModel.SpecialCubic);

        var realRuns = new List<double[]>(codedRuns.Count);
        foreach (var run in codedRuns)
        {
            realRuns.Add(context.MapToReal(run));
        }

        return DesignAssembler.Assemble(components, realRuns, kinds, constraints ?? ConstraintSet.Empty, context.Warnings);
    }
}
