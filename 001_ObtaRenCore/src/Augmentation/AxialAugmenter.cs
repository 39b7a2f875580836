using System.Globalization;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Augmentation;

/// <summary>
/// Augments a screening design by axial ("star") points at coded ±<c>alpha</c> on one factor at a time — 8.3.2. Folded together with a
/// factorial (and centre points) those star points make the full <em>central composite design</em> (CCD): the response-surface design that adds
/// the <c>x_i²</c> curvature a 2<sup>k</sup> cannot see.
/// </summary>
public static class AxialAugmenter
{
    /// <summary>
    /// Add an axial point to each of the <paramref name="design"/>'s <c>k</c> factors plus <see cref="AxialAugmentationOptions.CenterPoints"/>,
    /// in standard order (the <c>2k</c> axial points ordered factor-by-factor, then the centre points), each tagged as axial / centre.
    /// </summary>
    /// <param name="addedAt">Creation instant of the new runs; defaults to now.</param>
    /// <exception cref="DesignAugmentationException">
    /// A factor isn't continuous; the design isn't textbook 2<sup>k</sup>(<sup>-p</sup>) (no run is a genuine factorial point, or one not on any corner or centre); it has fewer than 2
    /// factors; <see cref="AxialAugmentationOptions.CenterPoints"/> is negative; <see cref="AxialPlacement.Custom"/> <c>Alpha ≤ 0</c> or non-finite.
    /// </exception>
    public static AxialAugmentationResult Augment(
        DesignMatrix design,
        AxialAugmentationOptions? options = null,
        DateTimeOffset? addedAt = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        options ??= new AxialAugmentationOptions();
        var now = addedAt ?? DateTimeOffset.Now;

        AugmentationAssembler.RequireNumericFactors(design.Factors, continuousOnly: true);
        var (factorial, _) = AugmentationAssembler.SplitTwoLevel(design);

        var k = design.FactorCount;
        if (k < 2)
        {
            throw new DesignAugmentationException("Augment.CcdNeedsTwoFactors");
        }

        if (options.CenterPoints < 0)
        {
            throw new DesignAugmentationException("Augment.NegativeCenterPoints");
        }

        // nF — the genuine cube/fraction size, NOT the run count: a replicated or fold-over design has more runs, and ^¼ of those would inflate α.
        var nF = factorial.Count;
        // Rotatable takes the fourth root of the cube size, e.g. a 2³ block gives nF = 8 and α =
        // 8^0.25 ≈ 1.682; face-centred keeps the star points on the cube faces at ±1.
        var alpha = options.Placement switch
        {
            AxialPlacement.Rotatable   => Math.Pow(nF, 0.25),
            AxialPlacement.FaceCentered => 1.0,
            AxialPlacement.Custom      => options.Alpha,
            _ => throw new ArgumentOutOfRangeException(nameof(options), options.Placement, "Unknown axial placement."),
        };
        // This catches a Custom alpha that is zero, negative, NaN or infinite; Rotatable always
        // passes because nF ≥ 1 is guaranteed by SplitTwoLevel.
        if (!double.IsFinite(alpha) || alpha <= 0)
        {
            throw new DesignAugmentationException(
                "Augment.AlphaNotPositive",
                alpha.ToString("0.###", CultureInfo.InvariantCulture));
        }

        var warnings = new List<string>();
        // The capacity is exact: two star points per factor plus the requested centre points, e.g.
        // k = 3 with 4 centre points gives 10 rows.
        var rows = new List<double[]>(2 * k + options.CenterPoints);
        var kinds = new List<RunKind>(rows.Capacity);

        // The 2k axial points, factor-by-factor — the conventional star order: ..., (-α, 0, …), (+α, 0, …), ...
        for (var f = 0; f < k; f++)
        {
            // Each array starts all zeros, so only coordinate f is set and every other factor
            // stays at its centre.
            var low = new double[k];
            var high = new double[k];
            low[f] = -alpha;
            high[f] = alpha;
            rows.Add(low);
            kinds.Add(RunKind.Axial);
            rows.Add(high);
            kinds.Add(RunKind.Axial);
        }

        for (var cp = 0; cp < options.CenterPoints; cp++)
        {
            // An all-zero coded row is the centre point.
            rows.Add(new double[k]);
            kinds.Add(RunKind.Center);
        }

        // The star lines leave the -1..+1 cube iff α > 1 — then axial runs reach coded ±α beyond the emitted ranges.
        const double tol = AugmentationAssembler.Tol;
        // The tolerance keeps a face-centred α of exactly 1, or one that has been through a
        // rounding round-trip, from being reported as leaving the cube.
        var leavesCube = alpha > 1 + tol;
        if (leavesCube)
        {
            var span = new List<string>(k);
            foreach (var factor in design.Factors)
            {
                // Only continuous factors map coded values to natural units; covariates pass the
                // type check but get no range entry here.
                if (factor is ContinuousFactor cf)
                {
                    var lo = Convert.ToDouble(cf.ToNatural(-alpha), CultureInfo.InvariantCulture);
                    var hi = Convert.ToDouble(cf.ToNatural(alpha), CultureInfo.InvariantCulture);
                    span.Add(string.Format(CultureInfo.InvariantCulture, "{0}: {1:0.###} … {2:0.###}", factor.Name, lo, hi));
                }
            }

            warnings.Add(ObtaRen.Core.Localization.CoreMessages.Localized("Augment.AxialOutsideRanges", alpha.ToString("0.###", CultureInfo.InvariantCulture), string.Join("; ", span)));
        }

        // The warning is raised but the design is still built; without centre points, pure error
        // and the curvature check rest on the factorial replicates alone.
        if (options.CenterPoints == 0)
        {
            warnings.Add(ObtaRen.Core.Localization.CoreMessages.Localized("Augment.AxialNoCenterPoints"));
        }

        // nF here counts corners including replicates, so a replicated 2³ with nF = 16 and k = 3
        // fails the cap and triggers this warning.
        if (!IsPowerOfTwoFactorial(nF, k))
        {
            warnings.Add(ObtaRen.Core.Localization.CoreMessages.Localized("Augment.NotATextbookCube", nF));
        }

        // Original runs keep their positions, so the indices before design.RunCount stay valid in
        // the result.
        var combined = AugmentationAssembler.Stack(design, rows, kinds, now);
        return new AxialAugmentationResult(
            new AugmentationResult(AugmentationKind.Axial, combined, design.RunCount, rows.Count, warnings, Aliases: null),
            alpha,
            nF,
            leavesCube);
    }

    /// <summary>The rotatable-CCD axial distance <c>α = F^(1/4)</c> for a factorial block of <paramref name="factorialRuns"/> runs.</summary>
    public static double RotatableAlpha(int factorialRuns) => Math.Pow(Math.Max(1, factorialRuns), 0.25);

    /// <summary>
    /// Is the block of <paramref name="factorialRuns"/> a clean textbook 2<sup>k</sup>(<sup>-p</sup>) fraction — a power-of-two cube?
    /// A non-power-of-two block can still be augmented, but rotatability isn't exact and a warning says so.
    /// <paramref name="k"/> bounds the fractional exponent so <c>F ≤ 2ᵏ</c> for genuine fractions.
    /// </summary>
    private static bool IsPowerOfTwoFactorial(int factorialRuns, int k)
    {
        // x & (x - 1) clears the lowest set bit, so it is zero only for powers of two, e.g. 8 & 7
        // = 0 but 12 & 11 = 8.
        if (factorialRuns < 1 || (factorialRuns & (factorialRuns - 1)) != 0)
        {
            return false;
        }

        // A genuine fraction has F ≤ 2ᵏ; cap the exponent comparison at 31 to avoid overflow.
        return factorialRuns <= (k < 31 ? 1 << k : int.MaxValue);
    }
}
