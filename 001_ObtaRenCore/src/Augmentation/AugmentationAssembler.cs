using System.Text.Json;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Augmentation;

/// <summary>
/// A design-augmentation request the core rejects — a factor whose type doesn't allow the augmentation (e.g. a categorical
/// factor in a numeric fold-over), or a run that isn't a factorial corner or centre point of the coded cube. Like
/// <see cref="ObtaRen.Core.Generators.DesignGenerationException"/> it is a <see cref="CoreUserException"/>: the runner shows the message and moves on.
/// </summary>
public sealed class DesignAugmentationException : CoreUserException
{
    /// <param name="args">Values plugged into the base <c>{0}</c>, <c>{1}</c>, … placeholders — see <see cref="CoreUserException"/>.</param>
    public DesignAugmentationException(string key, params object[] args)
        : base(key, args)
    {
    }
}

/// <summary>
/// Shared mechanics of the augmenters: classifying design points (factorial corner / centre of a coded cube), the
/// numeric-factor precondition, and assembly of "keep the original runs + append the new ones".
/// </summary>
internal static class AugmentationAssembler
{
    /// <summary>Classification tolerance on coded values — generous enough to absorb JSON rounding of the persisted matrices.</summary>
    public const double Tol = 1e-9;

    /// <summary>Build the combined design (original runs first, then the new ones) with every original factor kept.</summary>
    public static DesignMatrix Stack(
        DesignMatrix original,
        IReadOnlyList<double[]> newRows,
        IReadOnlyList<RunKind> newKinds,
        DateTimeOffset addedAt)
    {
        // New rows and their kinds must pair one to one, or the kinds would drift off their rows.
        if (newRows.Count != newKinds.Count)
        {
            throw new ArgumentException("newRows and newKinds must have equal length.", nameof(newKinds));
        }

        var k = original.FactorCount;
        var originalRuns = original.RunCount;
        var total = originalRuns + newRows.Count;
        var coded = new double[total, k];
        var kinds = new List<RunKind>(total);
        // Every run needs an entry here, even one that is null, so the list stays index-aligned
        // with the coded rows.
        var addedList = new List<DateTimeOffset?>(total);

        for (var r = 0; r < originalRuns; r++)
        {
            for (var f = 0; f < k; f++)
            {
                coded[r, f] = original.Coded[r, f];
            }

            kinds.Add(original.RunKinds[r]);
            // An original design without timestamps gives null for each of its runs rather than a
            // missing entry.
            addedList.Add(original.RunAddedAt?[r]);
        }

        for (var i = 0; i < newRows.Count; i++)
        {
            var row = newRows[i];
            // Each new row must carry exactly one coordinate per factor; a short row would leave
            // zeros behind and a long one would overrun the matrix.
            if (row.Length != k)
            {
                throw new ArgumentException($"New run {i} has {row.Length} coordinates but the design has {k} factors.");
            }

            for (var f = 0; f < k; f++)
            {
                coded[originalRuns + i, f] = row[f];
            }

            kinds.Add(newKinds[i]);
            // All appended runs share a single creation instant.
            addedList.Add(addedAt);
        }

        return new DesignMatrix(original.Factors, coded, kinds, addedList);
    }

    /// <summary>Every coordinate at a 2-level corner (|coded| ≈ 1) — a factorial point in the textbook corner encoding.</summary>
    public static bool IsCorner(DesignMatrix design, int run)
    {
        for (var f = 0; f < design.FactorCount; f++)
        {
            // This tests the magnitude, so both −1 and +1 count, and any value further than Tol
            // from either makes the run not a corner.
            if (Math.Abs(Math.Abs(design.Coded[run, f]) - 1) > Tol)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Every coordinate at the geometric centre (coded ≈ 0) — the conventional centre-point spot of any coded cube.</summary>
    public static bool IsCenter(DesignMatrix design, int run)
    {
        for (var f = 0; f < design.FactorCount; f++)
        {
            if (Math.Abs(design.Coded[run, f]) > Tol)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The core augmenters reason in coded units (alpha distances, fold directions), which the n-level factor types don't define — refuse
    /// mixed-level and mixture factors up front with a message naming them.
    /// </summary>
    public static void RequireNumericFactors(IReadOnlyList<Factor> factors, bool continuousOnly)
    {
        foreach (var factor in factors)
        {
            // With continuousOnly, two-level discrete factors are refused too, because star points
            // at ±α have no meaning for a factor with only two settings.
            var ok = continuousOnly
                ? factor.Type is FactorType.Continuous or FactorType.Covariate
                : factor.Type is FactorType.Continuous or FactorType.TwoLevelDiscrete or FactorType.Covariate;
            if (!ok)
            {
                throw new DesignAugmentationException(
                    continuousOnly ? "Augment.FactorTypeNotContinuous" : "Augment.FactorTypeUnsupported",
                    factor.Name,
                    factor.Type);
            }
        }
    }

    /// <summary>
    /// Split an existing design's runs into <c>factorialRuns</c> (the corner runs — the build block a fold-over mirrors) and
    /// <c>centerRuns</c> (the centre points), carried over from the original numbering so no row-mapping is needed. Raises a
    /// <c>Augment.NotTwoLevel</c> core exception for a run that is neither, and <c>Augment.NoFactorialRuns</c> if there are no factorial runs.
    /// </summary>
    public static (List<int> Factorial, List<int> Center) SplitTwoLevel(DesignMatrix design)
    {
        var factorial = new List<int>();
        var center = new List<int>();
        for (var r = 0; r < design.RunCount; r++)
        {
            // Corner is tested first; no run can be both, since a coordinate cannot lie near ±1
            // and near 0 at once.
            if (IsCorner(design, r))
            {
                factorial.Add(r);
            }
            else if (IsCenter(design, r))
            {
                center.Add(r);
            }
            else
            {
                // A run that is neither a corner nor a centre cannot be mirrored/augmented as if it sat on
                // the original cube — refuse and point at the offending run rather than treating it as a centre
                // point and silently producing a bad result.
                throw new DesignAugmentationException("Augment.NotTwoLevel", r + 1);
            }
        }
        // A design made only of centre points has no cube to mirror or size α from.
        if (factorial.Count == 0)
        {
            throw new DesignAugmentationException("Augment.NoFactorialRuns");
        }

        return (factorial, center);
    }
}
