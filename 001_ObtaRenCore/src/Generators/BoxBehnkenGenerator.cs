/*
 * Builds a Box-Behnken design in coded units. It splits the factors into continuous and
 * categorical axes and checks the continuous count and center-point count. It checks run-count
 * limits before building any points. It then lists every pair of continuous axes at the four ±1
 * combinations, appends center runs, and passes the points and their index-aligned run kinds to
 * DesignAssembler.AssembleCrossed.
 */
namespace ObtaRen.Core.Generators;

using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

/// <summary>
/// Generates Box-Behnken response-surface designs in the all-pairs form.
/// </summary>
public sealed class BoxBehnkenGenerator : IDesignGenerator
{
    public string Family => "Box-Behnken";

    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.ResponseSurfaceTypes,
        MinFactors = 3,
        MinContinuousAxes = 3,
    };

    public DesignResult Generate(
        IReadOnlyList<Factor> factors,
        BoxBehnkenOptions? options = null,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        options ??= new BoxBehnkenOptions();
        constraints ??= ConstraintSet.Empty;

        var (continuousIndices, categoricalIndices) = DesignAssembler.SplitAxisGroup(factors, Family);
        // Only continuous axes count toward k, so categorical factors cannot satisfy the
        // three-factor minimum.
        int k = continuousIndices.Count;
        if (k < 3)
        {
            throw new ArgumentException(
                "A Box-Behnken design needs at least three continuous factors.", nameof(factors));
        }
        if (options.CenterPoints < 0)
        {
            throw new ArgumentException("CenterPoints must be non-negative.", nameof(options));
        }

        // The full-form Box-Behnken (all edges) grows as 2k(k−1) edge runs; bound its
        // construction cost up front rather than materializing a huge list first.
        RunCountValidator.EnsureFactorCountWithinLimit(
            Family, k, RunCountValidator.MaxBoxBehnkenFactors);
        // The estimate includes center points, so a large CenterPoints value alone can trip the
        // hard limit.
        RunCountValidator.EnsureWithinHardLimit(
            RunCountValidator.EstimateBoxBehnken(k, options.CenterPoints));

        // Full-form Box-Behnken: every pair of factors at ±1 with all remaining
        // factors at 0, for every pair.
        var corners = new List<double[]>();
        // Stays index-aligned with corners, with one RunKind per point.
        var kinds = new List<RunKind>();
        for (int i = 0; i < k; i++)
        {
            for (int j = i + 1; j < k; j++)
            {
                foreach (double linkageI in new[] { -1.0, 1.0 })
                {
                    foreach (double linkageJ in new[] { -1.0, 1.0 })
                    {
                        // A fresh array is zero-filled, so every factor outside the pair sits at
                        // the coded center.
                        var point = new double[k];
                        point[i] = linkageI;
                        point[j] = linkageJ;
                        // For k=3 the pairs (0,1), (0,2) and (1,2) each give four points, which
                        // makes 12 edge runs.
                        corners.Add(point);
                        kinds.Add(RunKind.Edge);
                    }
                }
            }
        }

        for (int c = 0; c < options.CenterPoints; c++)
        {
            corners.Add(new double[k]);
            kinds.Add(RunKind.Center);
        }

        var warnings = new List<string>();
        if (k > 5)
        {
            // Subtracting CenterPoints leaves only edge runs, for example 2·6·5 = 60 at k=6.
            warnings.Add(
                $"Box-Behnken for k={k} uses the all-pairs form ({corners.Count - options.CenterPoints} " +
                "factorial runs); the classical minimal design has fewer runs and is a planned option.");
        }

        return DesignAssembler.AssembleCrossed(
            factors, continuousIndices, categoricalIndices, corners, kinds, constraints, warnings);
    }
}
