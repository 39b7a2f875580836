namespace ObtaRen.Core.Generators;

using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

/// <summary>
/// Generates a central composite design (CCD): a factorial core (full 2^k, or the
/// resolution-V half fraction for k ≥ 5 when fractional corners are requested) with 2k
/// axial runs at distance α and optional center points.
/// </summary>
public sealed class CcdGenerator : IDesignGenerator
{
    public string Family => "Central Composite";

    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.ResponseSurfaceTypes,
        MinFactors = 2,
        MinContinuousAxes = 2,
    };

    public DesignResult Generate(
        IReadOnlyList<Factor> factors,
        CcdOptions? options = null,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        options ??= new CcdOptions();
        constraints ??= ConstraintSet.Empty;

        var (continuousIndices, categoricalIndices) = DesignAssembler.SplitAxisGroup(factors, "CCD");
        int k = continuousIndices.Count;
        if (k < 2)
        {
            throw new ArgumentException(
                "A CCD needs at least two continuous factors.", nameof(factors));
        }
        // The limit of 30 keeps 1 << k and 1 << (k − 1) positive in a signed 32-bit int.
        if (k > 30)
        {
            // Corners are enumerated as bits of a 32-bit mask; the guard makes the failure
            // an explanatory exception rather than an overflow.
            throw new ArgumentException(
                $"A central composite design supports at most 30 factors ({k} requested); " +
                "the 2^k corner enumeration beyond that overflows the 32-bit mask limit. " +
                "Use an optimal (D/A/I) design instead.",
                nameof(factors));
        }
        if (options.CenterPoints < 0)
        {
            throw new ArgumentException("CenterPoints must be non-negative.", nameof(options));
        }
        // The run count is validated before α or any point is computed, so oversized requests fail
        // without allocating.
        RunCountValidator.EnsureWithinHardLimit(
            RunCountValidator.EstimateCcd(k, options.FractionalCorners, options.CenterPoints));

        // With fractional corners requested, k ≥ 5 uses a resolution V half fraction 2^(k−1).
        bool fractional = options.FractionalCorners && k >= 5;
        int fullCorners = 1 << k;
        int coreDegree = fractional ? 1 << (k - 1) : fullCorners;
        // α comes from the core actually built. A full k = 3 core gives 8^0.25 ≈ 1.682, and a
        // half-fraction k = 5 core gives 16^0.25 = 2. An override replaces this value for every
        // design type.
        double alpha = options.AlphaOverride
            ?? Math.Pow(coreDegree, 0.25);
        (double cornerScale, double axialScale) = options.Type switch
        {
            // Classical rotatable CCD: α = n_f^(1/4). Uses the smaller core's n_f for the
            // default axial distance when the fraction is active.
            CcdType.Rotatable => (1.0, alpha),
            // Axial points on the faces of the ±1 box.
            CcdType.FaceCentered => (1.0, 1.0),
            // Axial points at ±1, corners shrunk by 1/α so every point stays within the box.
            CcdType.Inscribed => (1.0 / alpha, 1.0),
            _ => throw new ArgumentOutOfRangeException(nameof(options)),
        };

        // The capacity equals the exact final run count, namely core corners plus 2k axial runs
        // plus centre points.
        var corners = new List<double[]>(coreDegree + (2 * k) + options.CenterPoints);
        var kinds = new List<RunKind>(corners.Capacity);

        if (fractional)
        {
            int half = 1 << (k - 1);
            for (int i = 0; i < half; i++)
            {
                var point = new double[k];
                int product = 1;
                // The first k−1 factors run through a full 2^(k−1) factorial taken from the bits
                // of i.
                for (int b = 0; b < k - 1; b++)
                {
                    int level = ((i >> b) & 1) == 1 ? 1 : -1;
                    point[b] = level * cornerScale;
                    product *= level;
                }

                // The last factor is the product of the others, so the defining word has length k.
                // For k = 5 that is I = ABCDE, which gives resolution V.
                point[k - 1] = product * cornerScale;
                corners.Add(point);
                kinds.Add(RunKind.Corner);
            }
        }
        else
        {
            for (int i = 0; i < fullCorners; i++)
            {
                var point = new double[k];
                for (int bit = 0; bit < k; bit++)
                {
                    // Bit b of i selects the level of factor b, so indices 0 to 2^k−1 enumerate
                    // every sign combination exactly once.
                    point[bit] = (((i >> bit) & 1) == 1 ? 1.0 : -1.0) * cornerScale;
                }

                corners.Add(point);
                kinds.Add(RunKind.Corner);
            }
        }

        // Axial runs come in −/+ pairs per axis, with every other factor at 0.
        for (int axis = 0; axis < k; axis++)
        {
            var neg = new double[k];
            var pos = new double[k];
            neg[axis] = -axialScale;
            pos[axis] = axialScale;
            corners.Add(neg);
            kinds.Add(RunKind.Axial);
            corners.Add(pos);
            kinds.Add(RunKind.Axial);
        }

        // The zero-filled arrays put the centre runs at the origin of the coded space.
        for (int c = 0; c < options.CenterPoints; c++)
        {
            corners.Add(new double[k]);
            kinds.Add(RunKind.Center);
        }

        return DesignAssembler.AssembleCrossed(
            factors, continuousIndices, categoricalIndices, corners, kinds, constraints, null);
    }

    /// <summary>The α that makes a rotatable CCD with a full 2^k core on
    /// <paramref name="k"/> axes.</summary>
    public static double RotatableAlpha(int k) =>
        Math.Pow(Math.Pow(2.0, k), 0.25);

    /// <summary>α for the rotatable CCD on <paramref name="k"/> axes — n_f^(1/4) where n_f is the
    /// factorial core the corner points come from: the full 2^k, or the resolution-V half
    /// 2^(k−1) at k ≥ 5 when <paramref name="fractionalCorners"/> is set.</summary>
    public static double RotatableAlpha(int k, bool fractionalCorners) =>
        Math.Pow(Math.Pow(2.0, fractionalCorners && k >= 5 ? k - 1 : k), 0.25);
}
