using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Constrained mixture design for an irregular region.
///
/// Unlike the lattice and axial designs — which assume the simplex is
/// the whole mixture space — this generator builds the bounds-restricted
/// mixture region and emits its candidate points, each classified by the
/// dimension of the face it lies on.
/// </summary>
public sealed class ExtremeVerticesGenerator : IDesignGenerator
{
    public DesignCapabilities Capabilities { get; } = DesignCapabilities.MixtureOnly;

    public string Family => "Extreme-Vertices";

    public DesignResult Generate(
        IReadOnlyList<Factor> components,
        ExtremeVerticesOptions? options = null,
        ConstraintSet? constraints = null)
    {
        options ??= new ExtremeVerticesOptions();
        var region = ConstrainedMixtureRegion.Build(components, options);

        var points = region.CandidatePoints(options);
        // The hard limit is checked before any rows are built, so an oversized candidate set fails
        // early.
        RunCountValidator.EnsureWithinHardLimit(points.Count);

        var rows = points.Select(p => p.Coordinates).ToList();
        var kinds = points.Select(p => Classify(p, region.Dimension)).ToList();

        return DesignAssembler.Assemble(
            components, rows, kinds, constraints ?? ConstraintSet.Empty);
    }

    /// <summary>
    /// The generator's own point classification, set at emission time from
    /// the face dimension of each point.
    /// </summary>
    private static RunKind Classify(MixtureRegionPoint point, int regionDimension)
    {
        // Face dimension 0 means the point is a vertex of the constrained region.
        if (point.FaceDimension == 0)
        {
            return RunKind.Corner;
        }

        // Points on a face of lower dimension than the region are edge
        // points; full-dimensional ones are centers.
        return point.FaceDimension < regionDimension ? RunKind.Edge : RunKind.Center;
    }
}
