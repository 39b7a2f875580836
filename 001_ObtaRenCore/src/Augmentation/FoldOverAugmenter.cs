using System.Globalization;
using System.Text;
using ObtaRen.Core.Design;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Augmentation;

/// <summary>
/// Augmentation recipe 1 — the classical fold-over of a two-level screening design.
/// </summary>
/// <remarks>
/// <para>
/// Reversing the signs of all <c>k</c> factors in the existing corner runs produces a second block that,
/// combined with the first, separates main effects from two-factor interactions in a resolution-III
/// fraction.
/// </para>
/// <para>
/// Folding over only the factor chosen in the options reverses the sign of that single factor in every
/// corner run instead.
/// </para>
/// <para>
/// Cost: one mirrored run per existing corner run, plus the requested centre points (by default as many
/// as the seed design has). The existing runs are left untouched.
/// </para>
/// </remarks>
public static class FoldOverAugmenter
{
    /// <summary>Computes the augmentation. The result carries the new matrix and its block.</summary>
    /// <exception cref="DesignAugmentationException">The fold factor or the centre-point count is invalid.</exception>
    public static AugmentationResult Augment(
        DesignMatrix design,
        FoldOverOptions? options = null,
        DateTimeOffset? addedAt = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        options ??= new FoldOverOptions();
        DateTimeOffset when = addedAt ?? DateTimeOffset.Now;

        // Factors must be numeric but need not be two-level here; the sign flip below works on
        // coded values whatever their levels.
        AugmentationAssembler.RequireNumericFactors(design.Factors, continuousOnly: false);
        (List<int> corners, List<int> centers) = AugmentationAssembler.SplitTwoLevel(design);

        // One flag per factor marks which columns change sign; every other column is copied
        // unchanged.
        int k = design.FactorCount;
        bool[] folded = new bool[k];
        if (options.Mode == FoldOverMode.AllFactors)
        {
            for (int i = 0; i < k; i++)
            {
                folded[i] = true;
            }
        }
        else
        {
            // Only the single-factor mode reads the index, so an out-of-range index is rejected
            // here and never reached in all-factors mode.
            if (options.FactorIndex < 0 || options.FactorIndex >= k)
            {
                throw new DesignAugmentationException(
                    "Augment.FactorIndexOutOfRange", options.FactorIndex, k);
            }

            folded[options.FactorIndex] = true;
        }

        List<string> warnings = [];
        // Capacity assumes the default centre count; a larger requested count just grows the list.
        List<double[]> rows = new(corners.Count + centers.Count);
        List<RunKind> kinds = new(rows.Capacity);

        foreach (int c in corners)
        {
            double[] mirrored = new double[k];
            for (int j = 0; j < k; j++)
            {
                // A coded zero stays zero under negation, so any zero coordinate in a corner row
                // is kept as it is.
                mirrored[j] = folded[j] ? -design.Coded[c, j] : design.Coded[c, j];
            }

            rows.Add(mirrored);
            kinds.Add(RunKind.Corner);
        }

        // When every mirrored corner coincides with one that is already there, the fold only replicates
        // existing runs rather than adding new settings. Say so.
        if (MirrorsOntoItself(design, corners, rows))
        {
            warnings.Add(CoreMessages.Localized("Augment.FoldReplicatesOnly"));
        }

        // A null count reuses the seed's own centre count; zero is allowed and adds no centres.
        int centerPoints = options.CenterPoints ?? centers.Count;
        if (centerPoints < 0)
        {
            throw new DesignAugmentationException("Augment.NegativeCenterPoints");
        }

        for (int i = 0; i < centerPoints; i++)
        {
            // A fresh array is all zeros, which is the coded centre of every factor.
            rows.Add(new double[k]);
            kinds.Add(RunKind.Center);
        }

        DesignMatrix augmented = AugmentationAssembler.Stack(design, rows, kinds, when);
        AliasStructure? alias = TwoLevelAliasAnalyzer.Analyze(augmented);

        int before = TwoLevelAliasAnalyzer.Resolution(design);
        int after = TwoLevelAliasAnalyzer.Resolution(augmented);
        // int.MaxValue means the seed has no defining contrast, so a full factorial never triggers
        // this warning; past MaxFactors the resolution is not analyzed, so neither does such a seed.
        if (after <= before && before != int.MaxValue && k <= TwoLevelAliasAnalyzer.MaxFactors)
        {
            warnings.Add(CoreMessages.Localized("Augment.ResolutionUnchanged", RomanOrDash(after)));
        }

        // Past 16 factors the alias listing is not enumerated, and the user is told so.
        if (k > 16)
        {
            warnings.Add(CoreMessages.Localized("Augment.AliasesNotEnumerated", 16));
        }

        return new AugmentationResult(
            AugmentationKind.FoldOver,
            augmented,
            design.RunCount,
            rows.Count,
            warnings,
            alias);
    }

    /// <summary>
    /// Resolution as a Roman numeral — the notation every textbook uses. <c>—</c> stands for
    /// <i>no defining contrast</i> (full factorial) and for values that are not positive.
    /// </summary>
    public static string RomanOrDash(int resolution) => resolution switch
    {
        <= 0 => "—",
        1 => "I",
        2 => "II",
        3 => "III",
        4 => "IV",
        5 => "V",
        6 => "VI",
        7 => "VII",
        8 => "VIII",
        int.MaxValue => "—",
        _ => resolution.ToString(CultureInfo.InvariantCulture),
    };

    private static bool MirrorsOntoItself(
        DesignMatrix design,
        IReadOnlyList<int> corners,
        IReadOnlyList<double[]> mirrored)
    {
        // Rows are compared by sign pattern only, so coded values 1 and 0.5 give the same key.
        HashSet<string> existing = new(StringComparer.Ordinal);
        foreach (int c in corners)
        {
            double[] row = new double[design.FactorCount];
            for (int j = 0; j < design.FactorCount; j++) { row[j] = design.Coded[c, j]; }
            existing.Add(Key(row));
        }

        foreach (double[] row in mirrored)
        {
            if (!existing.Contains(Key(row)))
            {
                return false;
            }
        }

        return true;
    }

    private static string Key(IReadOnlyList<double> row)
    {
        StringBuilder sb = new(row.Count * 3);
        foreach (double v in row)
        {
            // Zero and negative values both map to '-', so a centre coordinate reads as a low
            // setting.
            sb.Append(v > 0 ? '+' : '-');
        }

        return sb.ToString();
    }
}
