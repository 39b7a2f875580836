using System.Globalization;
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Extreme vertices of the mixture region <c>A ≤ x ≤ B, Σx = 1, Cx ≤ d</c> (Piepel’s algorithm) for a
/// non-orthogonal region as well as for one spanned by lower bounds.
/// </summary>
/// <remarks>
/// <para>
/// Input is a system of linear <em>inequality</em> half-spaces. Lower and upper bounds as well as the
/// combination constraints all become half-spaces of one pool. Extreme vertices are then all
/// feasible points that are intersections of <c>q-1</c> half-spaces with the simplex
/// equation; faces arise as intersections of the vertex sets of the facets.
/// </para>
/// <para>
/// Procedure is <strong>exhaustive with a hard cap</strong> – better to refuse a design than to
/// silently deliver a wrong one.
/// </para>
/// </remarks>
public sealed class ConstrainedMixtureRegion
{
    /// <summary>
    /// Hard limit on the number of combinations we consider as vertex candidates. Above this
    /// number we refuse the design as <see cref="DesignTooLargeException"/>.
    /// </summary>
    public const long MaxVertexCandidates = 1_000_000L;

    /// <summary>
    /// Hard limit on the number of faces of one dimension. This is not about memory but about
    /// <em>complete answers</em> – partial extreme vertices would lead to a design that violates
    /// the region’s constraints.
    /// </summary>
    public const long MaxFacesPerDimension = 200_000L;

    /// <summary>
    /// Vertices are indices into the region's vertex array, and Dimension is the affine dimension
    /// of those points.
    /// </summary>
    private sealed record Face(int[] Vertices, int Dimension);

    private readonly IReadOnlyList<MixtureComponent> _components;
    private readonly IReadOnlyList<HalfSpace> _pool;
    private readonly double[][] _vertices;
    private readonly bool[][] _active;
    private readonly double _tolerance;

    private ConstrainedMixtureRegion(
        IReadOnlyList<MixtureComponent> components,
        IReadOnlyList<HalfSpace> pool,
        double[][] vertices,
        bool[][] active,
        int dimension,
        double tolerance)
    {
        _components = components;
        _pool = pool;
        _vertices = vertices;
        _active = active;
        _tolerance = tolerance;
        Dimension = dimension;
    }

    /// <summary>Components along their order in the factor list.</summary>
    public IReadOnlyList<MixtureComponent> Components => _components;

    /// <summary>Dimensionality of the region – the affine dimension spanned by the extreme vertices.</summary>
    public int Dimension { get; }

    /// <summary>Extreme vertices, each in <see cref="Components"/> order.</summary>
    public IReadOnlyList<double[]> Vertices => _vertices;

    /// <summary>Centroid of all extreme vertices.</summary>
    public double[] OverallCentroid => Mean(_vertices);

    /// <summary>
    /// <see langword="true"/> when the bounds alone are the entire system – the region is a
    /// full simplex in the shifted coordinates (or a single point).
    /// </summary>
    public bool IsLowerBoundSimplex =>
        _pool.Count <= 2 * _components.Count &&
        _components.Sum(component => component.Lower) is var lowerSum &&
        _components.All(component => component.Upper >= component.Lower + (1.0 - lowerSum) - _tolerance);

    /// <summary>
    /// Computes the extreme vertices of the mixture region.
    /// </summary>
    /// <param name="components">Mixture components in the order of the coordinates.</param>
    /// <param name="options">
    /// Region options. <see langword="null"/> stands for the defaults. Validation of the
    /// combination constraints against the component names occurs before this, in
    /// <see cref="Factors.FactorSpace"/>.
    /// </param>
    /// <exception cref="CoreUserException">
    /// The region is empty or the sum of bounds does not admit an equation within tolerance.
    /// </exception>
    /// <exception cref="DesignTooLargeException">
    /// The candidate combinations or the number of faces exceed the cap.
    /// </exception>
    public static ConstrainedMixtureRegion Build(
        IReadOnlyList<Factor> components,
        ExtremeVerticesOptions? options = null)
    {
        options ??= new ExtremeVerticesOptions();
        var region = MixtureSupport.RequireMixtureComponents(components, "Extreme-Vertices");

        // A non-positive tolerance from the options falls back to 1e-9.
        var tolerance = options.Tolerance > 0 ? options.Tolerance : 1e-9;
        var q = region.Count;
        var lowerSum = region.Sum(component => component.Lower);
        var upperSum = region.Sum(component => component.Upper);
        var names = string.Join(", ", region.Select(component => component.Name));

        // If the lower bounds already exceed 1, no blend can meet them. If the upper bounds fall
        // short of 1, no blend can reach the simplex. Both cases are reported before any
        // enumeration.
        if (lowerSum > 1.0 + tolerance)
        {
            throw new CoreUserException("Mixture.LowerSumAboveOne", Number(lowerSum), names);
        }

        if (upperSum < 1.0 - tolerance)
        {
            throw new CoreUserException("Mixture.UpperSumBelowOne", Number(upperSum), names);
        }

        var pool = BuildPool(region, options.AdditionalConstraints);
        // Every entry past the first 2·q is a user restriction. An equality adds two entries and
        // so counts twice in this estimate.
        EnsureEnumerationFeasible(q, pool.Count - (2 * q));

        var vertices = Enumerate(pool, q, tolerance);
        if (vertices.Count == 0)
        {
            // Bounds alone always leave a region here, so an empty result is reported against the
            // number of user restrictions.
            throw new CoreUserException("Mixture.RegionEmpty", options.AdditionalConstraints?.Count ?? 0);
        }

        // The active flags are stored per vertex in pool order. Facets and ActiveRestrictions read
        // them by pool index.
        var active = vertices
            .Select(vertex => pool.Select(half => half.IsActive(vertex, tolerance)).ToArray())
            .ToArray();

        return new ConstrainedMixtureRegion(
            region,
            pool,
            vertices.ToArray(),
            active,
            dimension: AffineDimension(vertices, tolerance),
            tolerance);
    }

    /// <summary>
    /// Candidate points for augmentation: extreme vertices, centroids of faces of dimension
    /// 1..<paramref name="maxFaceCentroidDimension"/> and optionally the overall centroid.
    /// </summary>
    public IReadOnlyList<MixtureRegionPoint> CandidatePoints(
        int maxFaceCentroidDimension = 1,
        bool includeOverallCentroid = true)
    {
        var candidates = new List<MixtureRegionPoint>(_vertices.Length);
        var known = new List<double[]>(_vertices.Length);

        foreach (var vertex in _vertices)
        {
            candidates.Add(new MixtureRegionPoint(vertex, 0));
            known.Add(vertex);
        }

        // Faces of the full Dimension are the region itself, which the overall centroid covers.
        // For this reason face centroids stop at Dimension − 1, and negative requests clamp to 0.
        var top = Math.Min(Math.Max(0, maxFaceCentroidDimension), Dimension - 1);
        if (top >= 1)
        {
            foreach (var face in FacesUpTo(top))
            {
                var centroid = Mean(face.Vertices.Select(index => _vertices[index]).ToArray());
                // Centroids that coincide with a vertex or an earlier centroid within tolerance
                // are skipped.
                if (!Contains(known, centroid))
                {
                    candidates.Add(new MixtureRegionPoint(centroid, face.Dimension));
                    known.Add(centroid);
                }
            }
        }

        if (includeOverallCentroid && Dimension >= 1)
        {
            var overall = OverallCentroid;
            if (!Contains(known, overall))
            {
                candidates.Add(new MixtureRegionPoint(overall, Dimension));
            }
        }

        // Ordering by face dimension and then lexicographically gives a stable candidate order for
        // equal inputs.
        return candidates.OrderBy(point => point.FaceDimension).ThenBy(point => point.Coordinates, LexicographicComparer.Instance).ToList();
    }

    /// <inheritdoc cref="CandidatePoints(int,bool)"/>
    public IReadOnlyList<MixtureRegionPoint> CandidatePoints(ExtremeVerticesOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return CandidatePoints(options.MaxFaceCentroidDimension, options.IncludeOverallCentroid);
    }

    // ------------------------------------------------------------------
    // Utilities for the generator (feasibility testing, chord)
    // ------------------------------------------------------------------

    /// <summary>Is the point within bounds, on the simplex, and within all combination constraints.</summary>
    public bool IsFeasible(IReadOnlyList<double> point, double? tolerance = null)
    {
        ArgumentNullException.ThrowIfNull(point);

        var tol = tolerance ?? _tolerance;
        if (point.Count != _components.Count || Math.Abs(point.Sum() - 1.0) > tol)
        {
            return false;
        }

        var x = point as double[] ?? point.ToArray();
        return _pool.All(half => half.IsSatisfied(x, tol));
    }

    /// <summary>
    /// Range of the parameter <c>t</c> for which <c>point + t·direction</c> stays within the region.
    /// The direction must satisfy <c>Σ d = 0</c> (a move on the simplex such as a coordinate
    /// exchange or moving along a face).
    /// </summary>
    public (double Lower, double Upper) ChordRange(IReadOnlyList<double> point, IReadOnlyList<double> direction)
    {
        ArgumentNullException.ThrowIfNull(point);
        ArgumentNullException.ThrowIfNull(direction);

        var q = _components.Count;
        if (point.Count != q || direction.Count != q)
        {
            throw new ArgumentException("Point and direction must have one entry per component.", nameof(direction));
        }

        var start = point as double[] ?? point.ToArray();
        var d = direction as double[] ?? direction.ToArray();

        // This check uses a fixed 1e-9 rather than the region tolerance.
        if (Math.Abs(d.Sum()) > 1e-9)
        {
            throw new ArgumentException("A mixture direction must satisfy Σdᵢ = 0.", nameof(direction));
        }

        var lower = double.NegativeInfinity;
        var upper = double.PositiveInfinity;

        foreach (var half in _pool)
        {
            var slack = half.Slack(start);
            var rate = Dot(half.Normal, d);

            // A positive rate runs into the boundary as t grows, so t ≤ slack/rate. For example,
            // slack 0.2 and rate 0.5 cap t at 0.4.
            if (rate > _tolerance)
            {
                upper = Math.Min(upper, slack / rate);
            }
            else if (rate < -_tolerance)
            {
                // With a negative rate, slack/rate is ≤ 0 when slack ≥ 0, so it limits how far t
                // can go negative.
                lower = Math.Max(lower, slack / rate);
            }
            else if (slack < -_tolerance)
            {
                // Point is beyond the boundary and the direction does not head back – move is degenerate.
                return (0.0, 0.0);
            }
        }

        // An empty interval is returned as (0, 0). A point already inside all half-spaces gives
        // lower ≤ 0 ≤ upper.
        return !(upper < lower) ? (lower, upper) : (0.0, 0.0);
    }

    /// <summary>Indices of the pool's half-spaces active at the vertex.</summary>
    public IReadOnlyList<int> ActiveRestrictions(int vertexIndex)
    {
        // vertexIndex follows the order of Vertices. Indices out of range throw from the array
        // access.
        var flags = _active[vertexIndex];
        var result = new List<int>();
        for (var index = 0; index < flags.Length; index++)
        {
            if (flags[index])
            {
                result.Add(index);
            }
        }

        return result;
    }

    // ------------------------------------------------------------------
    // Internals
    // ------------------------------------------------------------------

    /// <summary>Pool of half-spaces <c>n·x ≤ b</c>: box constraints, then user restrictions (equalities as two).</summary>
    private static List<HalfSpace> BuildPool(
        IReadOnlyList<MixtureComponent> components,
        IReadOnlyList<LinearExpressionConstraint>? extra)
    {
        var q = components.Count;
        var pool = new List<HalfSpace>(2 * q + (extra?.Count ?? 0));

        for (var index = 0; index < q; index++)
        {
            var lower = new double[q];
            lower[index] = -1.0;
            // Lower bounds are stored as −xᵢ ≤ −Lᵢ so that every pool entry uses the single form
            // n·x ≤ b.
            pool.Add(new HalfSpace(lower, -components[index].Lower, component: index));

            var upper = new double[q];
            upper[index] = 1.0;
            pool.Add(new HalfSpace(upper, components[index].Upper, component: index));
        }

        if (extra is null)
        {
            return pool;
        }

        foreach (var constraint in extra)
        {
            var normal = new double[q];
            for (var index = 0; index < q; index++)
            {
                // When a component is missing from the coefficients, TryGetValue writes 0 to the
                // out slot, so the restriction ignores that component.
                constraint.Coefficients.TryGetValue(components[index].Name, out normal[index]);
            }

            switch (constraint.Operator)
            {
                case ComparisonOperator.LessOrEqual:
                    pool.Add(new HalfSpace(normal, constraint.Bound, component: -1));
                    break;
                case ComparisonOperator.GreaterOrEqual:
                    pool.Add(new HalfSpace(Negate(normal), -constraint.Bound, component: -1));
                    break;
                default: // equality – both halves
                    pool.Add(new HalfSpace(normal, constraint.Bound, component: -1));
                    pool.Add(new HalfSpace(Negate(normal), -constraint.Bound, component: -1));
                    break;
            }
        }

        return pool;
    }

    private static double[] Negate(double[] a)
    {
        var result = new double[a.Length];
        for (var index = 0; index < a.Length; index++)
        {
            result[index] = -a[index];
        }

        return result;
    }

    /// <summary>
    /// All combinations of <c>q-1</c> half-spaces whose intersection with the equation is
    /// admissible and within the pool. At most one restriction is taken from each component –
    /// this is an extreme vertex, not a general simple polytope.
    /// </summary>
    private static List<double[]> Enumerate(IReadOnlyList<HalfSpace> pool, int q, double tol)
    {
        var pick = q - 1;
        var chosen = new int[pick];
        var componentTaken = new bool[q];

        var found = new List<double[]>();

        void Recurse(int start, int depth)
        {
            if (depth == pick)
            {
                TryVertex(pool, chosen, q, tol, found);
                return;
            }

            // The upper limit leaves enough pool entries after index to fill the remaining
            // pick−depth slots, so no branch starts that cannot complete.
            for (var index = start; index <= pool.Count - (pick - depth); index++)
            {
                var component = pool[index].Component;
                if (component >= 0)
                {
                    if (componentTaken[component])
                    {
                        continue;
                    }

                    // A component gets at most one of its two box rows. Taking both would force Lᵢ
                    // = Uᵢ on one coordinate, and the search treats that as impossible. User
                    // restrictions (component −1) are never blocked.
                    componentTaken[component] = true;
                }

                chosen[depth] = index;
                Recurse(index + 1, depth + 1);

                // Undo the mark when backtracking so later siblings can use this component again.
                if (component >= 0)
                {
                    componentTaken[component] = false;
                }
            }
        }

        Recurse(0, 0);
        // Sorting makes vertex indices, and with them the active flags and faces, independent of
        // enumeration order.
        found.Sort(LexicographicComparer.Instance);
        return found;
    }

    private static void TryVertex(IReadOnlyList<HalfSpace> pool, int[] chosen, int q, double tol, List<double[]> found)
    {
        var rows = new double[q][];
        var rhs = new double[q];

        for (var index = 0; index < chosen.Length; index++)
        {
            rows[index] = pool[chosen[index]].Normal;
            rhs[index] = pool[chosen[index]].Bound;
        }

        // The simplex equation Σx = 1 is always the last row. The chosen q−1 half-spaces fill rows
        // 0..q−2, which makes the system square.
        rows[q - 1] = Enumerable.Repeat(1.0, q).ToArray();
        rhs[q - 1] = 1.0;

        if (!TrySolve(rows, rhs, tol, out var x))
        {
            return;
        }

        // Snap onto bounds carrying rounding, so the design cell lands exactly on A or B.
        for (var index = 0; index < q; index++)
        {
            // The pool layout from BuildPool is relied on here: entry 2·i holds the lower bound of
            // component i stored as −xᵢ ≤ −Lᵢ, so its bound is negated to recover Lᵢ, and entry
            // 2·i+1 holds xᵢ ≤ Uᵢ. Reordering the pool breaks this snap.
            foreach (var bound in new[] { pool[2 * index].Bound * -1.0, pool[2 * index + 1].Bound })
            {
                // Only coordinates within tol of a bound are snapped. Other coordinates keep the
                // solved value, so the sum can drift from 1 by at most the snapped amounts.
                if (Math.Abs(x[index] - bound) <= tol)
                {
                    x[index] = bound;
                }
            }
        }

        // Intersections outside any half-space are not vertices of the region and are discarded.
        foreach (var half in pool)
        {
            if (!half.IsSatisfied(x, tol))
            {
                return;
            }
        }

        // A degenerate vertex can be reached from several combinations of active half-spaces, so
        // duplicates within tol are dropped.
        if (!Contains(found, x, tol))
        {
            found.Add(x);
        }
    }

    /// <summary>
    /// Faces of dimension <see cref="Dimension"/>-1 down to 1, found by intersecting the vertex sets
    /// of the level above with the facets; the dimension of each intersection is computed from the
    /// actual points by means of a rank.
    /// </summary>
    private List<Face> FacesUpTo(int top)
    {
        var faces = new List<Face>();
        if (Dimension < 1)
        {
            return faces;
        }

        // Facets come from active half-spaces.
        var facets = Facets();

        var levels = new List<List<int[]>>
        {
            new List<int[]> { Enumerable.Range(0, _vertices.Length).ToArray() }
        };

        for (var dimension = Dimension - 1; dimension >= 1; dimension--)
        {
            // Each level intersects the faces one dimension up with every facet. It starts from
            // the full vertex set as the single top face.
            var lower = levels[^1];
            var level = new List<int[]>();
            // Faces are deduplicated by index string. Intersect keeps the ascending order of the
            // parent set, so equal sets give equal keys.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            foreach (var vertexSet in lower)
            {
                foreach (var facet in facets)
                {
                    var intersection = Intersect(vertexSet, facet);
                    // A face of dimension k needs at least k+1 vertices, so smaller intersections
                    // are skipped before computing a rank.
                    if (intersection.Length < dimension + 1)
                    {
                        continue;
                    }

                    // Intersections whose rank differs from the level are lower faces reached
                    // early or the parent itself, and they are not kept at this level.
                    if (AffineDimension(intersection.Select(index => _vertices[index]).ToList(), _tolerance) != dimension)
                    {
                        continue;
                    }

                    if (seen.Add(Key(intersection)))
                    {
                        level.Add(intersection);
                    }
                }
            }

            // The cap is checked per level before any face is returned. A partial face list is
            // never handed out.
            if (level.Count > MaxFacesPerDimension)
            {
                throw new DesignTooLargeException(
                    CoreMessages.Localized("Mixture.TooManyFaces", level.Count, dimension, MaxFacesPerDimension),
                    level.Count,
                    MaxFacesPerDimension);
            }

            if (dimension <= top)
            {
                var faceDimension = dimension;
                faces.AddRange(level.Select(vertices => new Face(vertices, faceDimension)));
            }

            levels.Add(level);

            // Once a level is empty, no lower level can produce faces, so the loop stops.
            if (levels[^1].Count == 0)
            {
                break;
            }
        }

        return faces;
    }

    /// <summary>Sets of vertices lying on the boundary of one half-space and spanning a facet.</summary>
    private List<int[]> Facets()
    {
        var facets = new List<int[]>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        for (var index = 0; index < _pool.Count; index++)
        {
            var indices = new List<int>();
            for (var row = 0; row < _vertices.Length; row++)
            {
                if (_active[row][index])
                {
                    indices.Add(row);
                }
            }

            // Only half-spaces whose active vertices span Dimension − 1 give a facet. Those that
            // touch the region in a lower face are skipped. An equality's two halves give the same
            // set, and that set is kept once.
            if (indices.Count < Dimension || AffineDimension(indices.Select(row => _vertices[row]).ToList(), _tolerance) != Dimension - 1)
            {
                continue;
            }

            var set = indices.ToArray();
            if (seen.Add(Key(set)))
            {
                facets.Add(set);
            }
        }

        return facets;
    }

    private static int[] Intersect(int[] a, int[] b)
    {
        var set = new HashSet<int>(b);
        return a.Where(set.Contains).ToArray();
    }

    private static string Key(int[] indices) => string.Join(",", indices);

    /// <summary>Solves the square system with partial pivoting; returns <see langword="false"/> when matrix is singular.</summary>
    private static bool TrySolve(double[][] matrix, double[] rhs, double tol, out double[] x)
    {
        var n = rhs.Length;
        var a = new double[n][];
        for (var row = 0; row < n; row++)
        {
            a[row] = new double[n + 1];
            Array.Copy(matrix[row], a[row], n);
            a[row][n] = rhs[row];
        }

        for (var column = 0; column < n; column++)
        {
            var pivot = column;
            for (var row = column + 1; row < n; row++)
            {
                if (Math.Abs(a[row][column]) > Math.Abs(a[pivot][column]))
                {
                    pivot = row;
                }
            }

            // A near-zero best pivot means the chosen half-spaces do not meet in a single point on
            // the simplex, so the combination yields no vertex.
            if (Math.Abs(a[pivot][column]) <= tol)
            {
                x = Array.Empty<double>();
                return false;
            }

            (a[column], a[pivot]) = (a[pivot], a[column]);

            for (var row = column + 1; row < n; row++)
            {
                var factor = a[row][column] / a[column][column];
                // A zero factor leaves the row unchanged, so the elimination step is skipped.
                if (factor == 0.0)
                {
                    continue;
                }

                for (var col = column; col <= n; col++)
                {
                    a[row][col] -= factor * a[column][col];
                }
            }
        }

        x = new double[n];
        for (var row = n - 1; row >= 0; row--)
        {
            var value = a[row][n];
            for (var col = row + 1; col < n; col++)
            {
                value -= a[row][col] * x[col];
            }

            x[row] = value / a[row][row];
        }

        return true;
    }

    /// <summary>Rank of the difference set of points – the dimension of the affine space spanned by the points.</summary>
    private static int AffineDimension(IReadOnlyList<double[]> points, double tol)
    {
        if (points.Count == 0)
        {
            // An empty list gets −1 so that one point has dimension 0 and two distinct points have
            // dimension 1.
            return -1;
        }

        var dim = points[0].Length;
        var rows = new List<double[]>(points.Count - 1);
        for (var index = 1; index < points.Count; index++)
        {
            var row = new double[dim];
            for (var col = 0; col < dim; col++)
            {
                row[col] = points[index][col] - points[0][col];
            }

            rows.Add(row);
        }

        var rank = 0;
        for (var col = 0; col < dim && rank < rows.Count; col++)
        {
            var pivot = -1;
            // Entries at or below tol count as zero, so nearly coincident points do not raise the
            // rank.
            var best = tol;
            for (var row = rank; row < rows.Count; row++)
            {
                if (Math.Abs(rows[row][col]) > best)
                {
                    best = Math.Abs(rows[row][col]);
                    pivot = row;
                }
            }

            if (pivot < 0)
            {
                continue;
            }

            (rows[rank], rows[pivot]) = (rows[pivot], rows[rank]);
            for (var row = rank + 1; row < rows.Count; row++)
            {
                var factor = rows[row][col] / rows[rank][col];
                if (factor == 0.0)
                {
                    continue;
                }

                for (var c = col; c < dim; c++)
                {
                    rows[row][c] -= factor * rows[rank][c];
                }
            }

            rank++;
        }

        return rank;
    }

    /// <summary>
    /// At least one point is required. Callers pass the non-empty vertex list or a face with at
    /// least two vertices.
    /// </summary>
    private static double[] Mean(double[][] points)
    {
        var dim = points[0].Length;
        var total = new double[dim];
        foreach (var point in points)
        {
            for (var index = 0; index < dim; index++)
            {
                total[index] += point[index];
            }
        }

        for (var index = 0; index < dim; index++)
        {
            total[index] /= points.Length;
        }

        return total;
    }

    private bool Contains(IReadOnlyList<double[]> known, double[] candidate)
    {
        return Contains(known, candidate, _tolerance);
    }

    /// <summary>
    /// Points are equal when every coordinate differs by at most tol, which is a box test rather
    /// than a distance test.
    /// </summary>
    private static bool Contains(IReadOnlyList<double[]> known, double[] candidate, double tol)
    {
        foreach (var point in known)
        {
            var same = true;
            for (var index = 0; index < candidate.Length && same; index++)
            {
                same = Math.Abs(point[index] - candidate[index]) <= tol;
            }

            if (same)
            {
                return true;
            }
        }

        return false;
    }

    private static void EnsureEnumerationFeasible(int q, int extraCount)
    {
        var total = 0L;
        // The count is exact for the search in Enumerate. Choose `used` user restrictions, pick
        // distinct components for the rest, and take lower or upper for each:
        // C(e,used)·C(q,q−1−used)·2^(q−1−used). For q=3 and e=1 this gives 3·4 + 1·3·2 = 18.
        for (var used = 0; used <= Math.Min(extraCount, q - 1); used++)
        {
            var components = q - 1 - used;
            var contribution = RunCountValidator.SaturatingMultiply(
                Binomial(extraCount, used),
                RunCountValidator.SaturatingMultiply(Binomial(q, components), RunCountValidator.SaturatingPow2(components)));
            total = RunCountValidator.SaturatingAdd(total, contribution);
            // Stop early once past the cap. The saturating helpers keep the total from
            // overflowing, so the reported total is only a lower bound.
            if (total > MaxVertexCandidates)
            {
                break;
            }
        }

        if (total <= MaxVertexCandidates)
        {
            return;
        }

        throw new DesignTooLargeException(
            CoreMessages.Localized("Mixture.EnumerationTooLarge", q, total, MaxVertexCandidates),
            total,
            MaxVertexCandidates);
    }

    private static long Binomial(int n, int k)
    {
        if (k < 0 || k > n)
        {
            return 0;
        }

        // Using the smaller of k and n−k shortens the loop. Each partial product is a binomial
        // times index, so the division is exact until saturation.
        k = Math.Min(k, n - k);
        var result = 1L;
        for (var index = 1; index <= k; index++)
        {
            result = RunCountValidator.SaturatingMultiply(result, n - k + index) / index;
        }

        return result;
    }

    private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static double Dot(double[] a, double[] b)
    {
        var sum = 0.0;
        for (var index = 0; index < a.Length; index++)
        {
            sum += a[index] * b[index];
        }

        return sum;
    }

    /// <summary>
    /// The half-space n·x ≤ Bound. Component is the coordinate index for box rows and −1 for user
    /// restrictions. Enumerate uses it to allow one box row per component.
    /// </summary>
    private readonly struct HalfSpace
    {
        public HalfSpace(double[] normal, double bound, int component)
        {
            Normal = normal;
            Bound = bound;
            Component = component;
        }

        public double[] Normal { get; }

        public double Bound { get; }

        public int Component { get; }

        /// <summary>
        /// A positive slack means strictly inside, zero means on the boundary, and a negative value
        /// means outside.
        /// </summary>
        public double Slack(double[] x)
        {
            var value = 0.0;
            for (var index = 0; index < x.Length; index++)
            {
                value += Normal[index] * x[index];
            }

            return Bound - value;
        }

        public bool IsSatisfied(double[] x, double tol) => Slack(x) >= -tol;

        public bool IsActive(double[] x, double tol) => Math.Abs(Slack(x)) <= tol;
    }

    private sealed class LexicographicComparer : IComparer<double[]>
    {
        public static readonly LexicographicComparer Instance = new();

        /// <summary>
        /// Nulls sort first. Arrays sharing a prefix order by length.
        /// </summary>
        public int Compare(double[]? a, double[]? b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }

            if (a is null)
            {
                return -1;
            }

            if (b is null)
            {
                return 1;
            }

            for (var index = 0; index < a.Length && index < b.Length; index++)
            {
                var compare = a[index].CompareTo(b[index]);
                if (compare != 0)
                {
                    return compare;
                }
            }

            return a.Length.CompareTo(b.Length);
        }
    }
}
