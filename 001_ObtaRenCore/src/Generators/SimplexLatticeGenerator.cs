/*
 * Generates a simplex-lattice mixture design by splitting the degree m into q non-negative integer
 * parts, scaling each part by 1/m, and classifying each resulting point. MixtureSupport validates
 * the components, augments the coded runs for the model that matches the degree, and supplies the
 * context that maps every run to real units before DesignAssembler.Assemble.
 */
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Scheffé simplex-lattice mixture designs. Design points have component proportions taking
/// the values 0, 1/m, …, 1 and are converted back to real component units.
/// Formula: C(m + q − 1, m) runs before augmentation.
/// </summary>
public sealed class SimplexLatticeGenerator : IDesignGenerator
{
    public DesignCapabilities Capabilities { get; } = DesignCapabilities.MixtureOnly;

    public string Family => "Simplex-Lattice";

    public DesignResult Generate(
        IReadOnlyList<Factor> components,
        SimplexLatticeOptions? options = null,
        ConstraintSet? constraints = null)
    {
        // A missing options object falls back to SimplexLatticeOptions defaults, so Degree and
        // Augmentation are always read from a non-null instance.
        options ??= new SimplexLatticeOptions();
        var context = MixtureSupport.Validate(components, Math.Max(options.Degree, 1), Family);
        // The run-count estimate is checked before compositions are enumerated. For q = 3 and m =
        // 2 the formula gives C(4, 2) = 6 runs.
        RunCountValidator.EnsureWithinHardLimit(RunCountValidator.EstimateSimplexLattice(components.Count, options.Degree));

        var compositions = new List<int[]>();
        MixtureSupport.Compositions(components.Count, options.Degree, compositions);

        var codedRuns = new List<double[]>(compositions.Count);
        var kinds = new List<RunKind>(compositions.Count);
        foreach (var composition in compositions)
        {
            var point = new double[components.Count];
            for (var i = 0; i < components.Count; i++)
            {
                // Dividing each integer part by m gives its proportion: with m = 2, the
                // composition (1, 1, 0) becomes (0.5, 0.5, 0).
                point[i] = (double)composition[i] / options.Degree;
            }

            codedRuns.Add(point);
            kinds.Add(MixtureSupport.Classify(point));
        }

        // The augmentation model follows the lattice degree, and augmentation works on coded
        // points before the mapping loop.
        MixtureSupport.Augment(codedRuns, kinds, options.Augmentation, components.Count,
            MixtureSupport.ModelForDegree(options.Degree));

        var realRuns = new List<double[]>(codedRuns.Count);
        foreach (var run in codedRuns)
        {
            realRuns.Add(context.MapToReal(run));
        }

        return DesignAssembler.Assemble(components, realRuns, kinds, constraints ?? ConstraintSet.Empty, context.Warnings);
    }
}
