using System;
using System.Collections.Generic;
using System.Linq;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;

namespace ObtaRen.Core.Optimal;

/// <summary>
/// The feasible region a component blend has to come from, exposed as both its candidate
/// points (for seeding the search) and the polytope itself (for generating fresh,
/// feasible blends on demand).
/// </summary>
internal sealed class MixtureDesignSpace
{
    private const int ThinningSteps = 8;

    private readonly ConstrainedMixtureRegion _region;
    private readonly int[] _componentIndices;
    private readonly double[] _lower;
    private readonly double _lowerSpan;
    private readonly bool _exactSimplex;
    private double[] _walk;

    private MixtureDesignSpace(ConstrainedMixtureRegion region, int[] componentIndices, IReadOnlyList<double[]> blends)
    {
        _region = region;
        _componentIndices = componentIndices;
        Blends = blends;
        _lower = region.Components.Select(c => c.Lower).ToArray();
        _lowerSpan = 1.0 - _lower.Sum();
        // The Dirichlet shortcut is only exact when the bounds leave positive room above the lower
        // corner.
        _exactSimplex = region.IsLowerBoundSimplex && _lowerSpan > 0;
        // Hit-and-run starts from the overall centroid, and the walk persists across calls, so
        // successive blends are correlated.
        _walk = (double[])region.OverallCentroid.Clone();
    }

    public IReadOnlyList<int> ComponentIndices => _componentIndices;

    public IReadOnlyList<double[]> Blends { get; }

    public double[] Centroid => _region.OverallCentroid;

    public ConstrainedMixtureRegion Region => _region;

    /// <summary>
    /// Null when the system is not a mixture at all. Throws when only a single factor is a
    /// mixture component, since its proportion would always be 1.
    /// </summary>
    public static MixtureDesignSpace? TryCreate(
        IReadOnlyList<Factor> factors, ConstraintSet constraints, int faceCentroidDimension)
    {
        var componentIndices = new List<int>();
        for (int i = 0; i < factors.Count; i++)
            if (factors[i].Type == FactorType.Mixture) componentIndices.Add(i);

        if (componentIndices.Count == 0) return null;

        var components = componentIndices.Select(i => factors[i]).ToList();
        if (components.Count < 2)
        {
            throw new ArgumentException(
                $"'{components[0].Name}' is the only mixture component; a mixture needs at least two, otherwise its proportion is always 1.",
                nameof(factors));
        }

        // Only the linear constraints whose non-zero coefficients all refer to these
        // components shape the region in component space.
        var componentNames = new HashSet<string>(components.Select(c => c.Name), StringComparer.Ordinal);
        var regionOptions = new ExtremeVerticesOptions
        {
            MaxFaceCentroidDimension = faceCentroidDimension,
            IncludeOverallCentroid = true,
            AdditionalConstraints = constraints.Constraints.OfType<LinearExpressionConstraint>()
                .Where(c => c.Coefficients.Count > 0 &&
                            c.Coefficients.Where(kv => kv.Value != 0.0).All(kv => componentNames.Contains(kv.Key)))
                .ToList(),
        };

        var region = ConstrainedMixtureRegion.Build(components, regionOptions);
        var blends = region.CandidatePoints(regionOptions).Select(p => p.Coordinates).ToList();

        return new MixtureDesignSpace(region, componentIndices.ToArray(), blends);
    }

    public void WriteBlend(double[] row, IReadOnlyList<double> blend)
    {
        for (int i = 0; i < _componentIndices.Length; i++) row[_componentIndices[i]] = blend[i];
    }

    public bool IsFeasible(IReadOnlyList<double> row, double tolerance = 1e-9) =>
        _region.IsFeasible(Extract(row), tolerance);

    public double[] Extract(IReadOnlyList<double> row)
    {
        var blend = new double[_componentIndices.Length];
        for (int i = 0; i < _componentIndices.Length; i++) blend[i] = row[_componentIndices[i]];
        return blend;
    }

    /// <summary>
    /// A feasible blend somewhere in the region. When the region is the simplex shifted by
    /// the lower bounds, this is a plain Dirichlet draw (a uniform sample from that
    /// simplex); otherwise it falls back on hit-and-run to stay inside an arbitrary polytope.
    /// </summary>
    public double[] RandomBlend(Random rng)
    {
        // A zero-dimensional region is a single point, so every draw returns copies of that
        // vertex.
        if (_region.Dimension == 0) return (double[])_region.Vertices[0].Clone();
        return _exactSimplex ? DirichletBlend(rng) : HitAndRunBlend(rng);
    }

    private double[] DirichletBlend(Random rng)
    {
        int q = _lower.Length;
        var e = new double[q];
        double total = 0;
        for (int i = 0; i < q; i++)
        {
            // Standard exponential draw. Normalising q of them gives a uniform point on the
            // simplex; 1 − NextDouble avoids log(0).
            double x = -Math.Log(1.0 - rng.NextDouble());
            e[i] = x;
            total += x;
        }

        // Guards the case where every exponential draw is zero, which would otherwise divide by
        // zero.
        if (total <= 0)
            return (double[])_region.OverallCentroid.Clone();

        // Maps the unit simplex onto the one shifted by the lower bounds: each component gets its
        // lower bound plus a share of the remaining 1 − Σlower.
        for (int i = 0; i < q; i++) e[i] = _lower[i] + (_lowerSpan * e[i] / total);
        return e;
    }

    private double[] HitAndRunBlend(Random rng)
    {
        int q = _lower.Length;

        // Several steps between returned blends thin out the correlation with the previous draw.
        for (int step = 0; step < ThinningSteps; step++)
        {
            var direction = HyperplaneDirection(q, rng);
            // A degenerate direction simply skips this step rather than failing the draw.
            if (direction is null) continue;

            var (lowerStep, upperStep) = _region.ChordRange(_walk, direction);
            // A chord that is empty or has near-zero length gives nowhere to move, so the walk
            // stays put.
            if (upperStep - lowerStep <= 1e-12) continue;

            double stepSize = lowerStep + ((upperStep - lowerStep) * rng.NextDouble());
            var candidate = new double[q];
            double sum = 0;
            for (int i = 0; i < q; i++)
            {
                candidate[i] = _walk[i] + (stepSize * direction[i]);
                sum += candidate[i];
            }

            // The direction sums to zero, so the blend still sums to one in exact
            // arithmetic; any rounding drift is spread evenly back onto the hyperplane.
            double drift = (sum - 1.0) / q;
            for (int i = 0; i < q; i++) candidate[i] -= drift;

            // A candidate that drifts outside the tolerance is discarded, leaving the walk at its
            // last feasible point.
            if (_region.IsFeasible(candidate, 1e-8)) _walk = candidate;
        }

        return (double[])_walk.Clone();
    }

    /// <summary>
    /// A uniformly random unit vector parallel to the sum-to-one hyperplane: i.i.d. normal
    /// draws, centred (which removes their component along the all-ones direction), then
    /// renormalised.
    /// </summary>
    private static double[]? HyperplaneDirection(int q, Random rng)
    {
        var v = new double[q];
        double sum = 0;
        for (int i = 0; i < q; i++)
        {
            // 1 − NextDouble lies in (0, 1], so the Box–Muller log stays finite.
            double u1 = 1.0 - rng.NextDouble();
            double u2 = rng.NextDouble();
            double z = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
            v[i] = z;
            sum += z;
        }

        double mean = sum / q;
        double norm2 = 0;
        for (int i = 0; i < q; i++)
        {
            v[i] -= mean;
            norm2 += v[i] * v[i];
        }

        // Centring can leave a near-zero vector (always when q = 1), which cannot be normalised.
        if (norm2 < 1e-24) return null;
        double norm = Math.Sqrt(norm2);
        for (int i = 0; i < q; i++) v[i] /= norm;
        return v;
    }
}
