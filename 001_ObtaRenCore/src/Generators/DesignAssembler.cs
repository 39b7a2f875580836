using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Shared assembly step used by every generator: drops candidates that violate a hard constraint
/// and builds the <see cref="DesignMatrix"/> from the surviving coded rows, reporting how many
/// candidates were infeasible.
/// </summary>
internal static class DesignAssembler
{
    private const double Tol = 1e-9;

    public static DesignResult Assemble(
        IReadOnlyList<Factor> factors,
        IReadOnlyList<double[]> codedRows,
        IReadOnlyList<RunKind> runKinds,
        ConstraintSet constraints,
        IReadOnlyList<string>? extraWarnings = null)
    {
        if (codedRows.Count != runKinds.Count)
        {
            throw new ArgumentException("codedRows and runKinds must have equal length.");
        }

        // Kept rows and kinds are added in step, so each kind stays paired with its row in the
        // original candidate order.
        var keptRows = new List<double[]>(codedRows.Count);
        var keptKinds = new List<RunKind>(codedRows.Count);
        var removed = 0;
        for (var r = 0; r < codedRows.Count; r++)
        {
            if (constraints.IsFeasible(codedRows[r], factors))
            {
                keptRows.Add(codedRows[r]);
                keptKinds.Add(runKinds[r]);
            }
            else
            {
                removed++;
            }
        }

        // An empty plan is refused rather than returned, so callers can count on a result having
        // at least one run. This also covers empty input, where no candidates means no survivors.
        if (keptRows.Count == 0)
        {
            throw new InvalidOperationException(CoreMessages.Localized("Design.AllRunsInfeasible"));
        }

        var warnings = new List<string>();
        if (extraWarnings is not null)
        {
            warnings.AddRange(extraWarnings);
        }

        if (removed > 0)
        {
            // The count is reported against the total number of candidates, for example 3 of 20,
            // and this warning goes after any warnings passed in by the caller.
            warnings.Add(CoreMessages.Localized("Design.RunsDroppedByConstraints", removed, codedRows.Count));
        }

        var matrix = new double[keptRows.Count, factors.Count];
        for (var r = 0; r < keptRows.Count; r++)
        {
            for (var c = 0; c < factors.Count; c++)
            {
                // Only the first factors.Count entries of each row are copied, so every kept row
                // must be at least that long.
                matrix[r, c] = keptRows[r][c];
            }
        }

        return new DesignResult(new DesignMatrix(factors, matrix, keptKinds, null), warnings, null);
    }

    /// <summary>
    /// Crossed assembly used by constituent designs (mixture-process, custom-screening): an *axis*
    /// block swept over its own candidate levels crossed with the Cartesian product of the *group*
    /// factors (categorical/block levels), feasibility-filtered together. Axis rows
    /// carry the block's <paramref name="axisKinds"/>; group factors vary only across the product do
    /// not change row kinds, so the product's own rule applies (a center row is a center row
    /// whichever group combination it lands in).
    /// </summary>
    public static DesignResult AssembleCrossed(
        IReadOnlyList<Factor> allFactors,
        IReadOnlyList<int> axisIndices,
        IReadOnlyList<int> groupIndices,
        IReadOnlyList<double[]> axisRows,
        IReadOnlyList<RunKind> axisKinds,
        ConstraintSet constraints,
        IReadOnlyList<string>? extraWarnings = null)
    {
        if (axisRows.Count != axisKinds.Count)
        {
            throw new ArgumentException("axisRows and axisKinds must have equal length.");
        }

        // Crossing Cartesian product feeding the assembled rows.
        var groupLevelSets = groupIndices.Select(gi => allFactors[gi].CandidateCodedLevels(2)).ToList();
        long groupProduct = 1;
        foreach (var levels in groupLevelSets)
        {
            // The multiplication saturates rather than wrapping, so a huge group product still
            // fails the hard-limit check instead of overflowing to a small or negative count.
            groupProduct = RunCountValidator.SaturatingMultiply(groupProduct, Math.Max(1, levels.Count));
        }

        // Refusal at the expanded size (OBTAREN-12): the axis block alone can be small while its
        // product with the group levels is large enough to exhaust the process's native limits.
        RunCountValidator.EnsureWithinHardLimit(
            RunCountValidator.EstimateCrossed(axisRows.Count, groupProduct));

        // CartesianProduct checks the limit again on the group levels alone; the check above is
        // the one that covers the axis rows times the group combinations.
        var combos = CartesianProduct(groupLevelSets);
        var expanded = new List<double[]>(axisRows.Count * combos.Count);
        var expandedKinds = new List<RunKind>(expanded.Capacity);
        // Group combinations form the outer loop, so the rows come out as the whole axis block
        // repeated once per combination, in the same axis order each time.
        foreach (var combo in combos)
        {
            for (var r = 0; r < axisRows.Count; r++)
            {
                // Positions that are in neither index list stay at 0.0 in the coded row.
                var row = new double[allFactors.Count];
                for (var i = 0; i < axisIndices.Count; i++)
                {
                    row[axisIndices[i]] = axisRows[r][i];
                }

                for (var g = 0; g < groupIndices.Count; g++)
                {
                    row[groupIndices[g]] = combo[g];
                }

                expanded.Add(row);
                // The kind comes from the axis row alone, so every copy of an axis row keeps the
                // same kind whatever its group levels are.
                expandedKinds.Add(axisKinds[r]);
            }
        }

        return Assemble(allFactors, expanded, expandedKinds, constraints, extraWarnings);
    }

    /// <summary>
    /// Splits a factor pool into two *ordered* group lists in declaration order:
    /// (continuous/covariate, categorical/block). Every other factor type is rejected outright,
    /// naming the design <paramref name="family"/> — a silent numeric fallback would produce the
    /// wrong shape without telling the caller.
    /// </summary>
    public static (List<int> Numeric, List<int> Categorical) SplitAxisGroup(
        IReadOnlyList<Factor> factors, string family)
    {
        var numeric = new List<int>();
        var categorical = new List<int>();
        for (var i = 0; i < factors.Count; i++)
        {
            switch (factors[i].Type)
            {
                case FactorType.Continuous:
                case FactorType.Covariate:
                    numeric.Add(i);
                    break;
                case FactorType.Categorical:
                case FactorType.Block:
                    categorical.Add(i);
                    break;
                default:
                    // Any factor type outside these four cases is rejected here, including
                    // Mixture, and the message names the design family.
                    throw new ArgumentException(
                        $"{family} supports continuous and categorical factors; '{factors[i].Name}' is {factors[i].Type}.",
                        nameof(factors));
            }
        }

        return (numeric, categorical);
    }

    /// <summary>
    /// Two-level designs have no defined corner row for a categorical or block factor (categorical
    /// candidates span levels 0..N-1, block candidates span their coded blocks). Rejected up front
    /// rather than producing a silently numeric column with no factor-probability semantics.
    /// </summary>
    public static void EnsureTwoLevelCapable(IReadOnlyList<Factor> factors, string family)
    {
        ArgumentNullException.ThrowIfNull(factors);
        foreach (var factor in factors)
        {
            switch (factor.Type)
            {
                case FactorType.Categorical:
                case FactorType.Block:
                    // The last argument is the factor's candidate level count, which the message
                    // uses in its text.
                    throw new CoreUserException(
                        "Generate.TwoLevelCategorical", family, factor.Name, factor.CandidateCodedLevels(0).Count);
                case FactorType.Mixture:
                    throw new CoreUserException("Generate.TwoLevelMixture", family, factor.Name);
            }
        }
    }

    public static RunKind Classify(double[] row)
    {
        var allExtreme = true;
        var allZero = true;
        foreach (var value in row)
        {
            // A value counts as extreme when it is within Tol of -1 or +1. One value such as 0.5
            // makes the row Interior.
            if (Math.Abs(Math.Abs(value) - 1) > Tol)
            {
                allExtreme = false;
            }

            if (Math.Abs(value) > Tol)
            {
                allZero = false;
            }
        }

        // The all-zero test comes before the corner test. An empty row passes both, so it is
        // classed as Center.
        if (allZero)
        {
            return RunKind.Center;
        }

        return allExtreme ? RunKind.Corner : RunKind.Interior;
    }

    /// <summary>
    /// Full factorial across the given per-factor candidate level lists. Used by the categorical
    /// and custom generators, and by the mixture-process generator to cross its respected design
    /// with each categorical factor's level combination (so every process-factor design is
    /// evaluated under every categorical level setting).
    /// </summary>
    public static List<double[]> CartesianProduct(IReadOnlyList<IReadOnlyList<double>> perFactorLevels)
    {
        // OBTAREN-12: refuse an over-large expansion at the *expanded* size, before materializing.
        // A per-factor count can be small while the product of them is what exhausts memory (the
        // mixture-process crossing is the worst case).
        long product = 1;
        foreach (var levels in perFactorLevels)
        {
            // A factor with no levels counts as one here, but the loop below then yields no rows
            // at all, so the limit check can see a size the real product never reaches.
            product = RunCountValidator.SaturatingMultiply(product, Math.Max(1, levels.Count));
        }

        RunCountValidator.EnsureWithinHardLimit(product);

        // Seeded with one empty row so the first factor's levels extend it; with no factors the
        // result is a single empty combination, not an empty list, so a crossing with no group
        // factors still yields each axis row once.
        var rows = new List<double[]> { Array.Empty<double>() };
        for (var f = 0; f < perFactorLevels.Count; f++)
        {
            // The factors are crossed with the first factor varying slowest; for levels {-1,1} and
            // {0,1,2} the rows come out as (-1,0), (-1,1), (-1,2), (1,0) and so on, six in all.
            var next = new List<double[]>(rows.Count * perFactorLevels[f].Count);
            foreach (var existing in rows)
            {
                foreach (var level in perFactorLevels[f])
                {
                    var extended = new double[existing.Length + 1];
                    Array.Copy(existing, extended, existing.Length);
                    extended[existing.Length] = level;
                    next.Add(extended);
                }
            }

            rows = next;
        }

        return rows;
    }
}
