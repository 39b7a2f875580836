/*
 * Builds every combination of each factor's coded candidate levels, then hands the rows to
 * DesignAssembler.Assemble with the constraints and any notes. Continuous factors take
 * options.ContinuousLevels levels, while other factor types take CandidateCodedLevels(0). The run
 * count is checked against the hard limit before the product is built. Requested centre runs are
 * appended after the product rows as all-zero coded rows.
 */
using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Full factorial enumeration in natural value order; mixed-level capable and the most
/// transparent design: run N is exactly the Nth cartesian combination.
/// </summary>
public sealed class FullFactorialGenerator : IDesignGenerator
{
    /// <inheritdoc />
    public string Family => "Full Factorial";

    /// <inheritdoc />
    // No MaximumFactors: enumerating a full factorial is bounded by
    // RunCountValidator's hard cap, not by a per-generator factor limit.
    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.LevelSettableTypes,
        MinFactors = 1,
    };

    /// <inheritdoc />
    /// <returns>The enumerated designs in natural cartesian order.</returns>
    public DesignResult Generate(
        IReadOnlyList<Factor> factors,
        FullFactorialOptions? options = null,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        if (factors.Count == 0)
        {
            throw new ArgumentException("At least one factor is required.", nameof(factors));
        }

        options ??= new FullFactorialOptions();
        constraints ??= ConstraintSet.Empty;
        if (options.ContinuousLevels < 2)
        {
            throw new ArgumentException("ContinuousLevels must be at least 2.", nameof(options));
        }
        if (options.CenterPoints < 0)
        {
            throw new ArgumentException("CenterPoints must be non-negative.", nameof(options));
        }

        var levelSets = new List<IReadOnlyList<double>>(factors.Count);
        bool hasContinuous = false;
        foreach (Factor factor in factors)
        {
            // Only continuous factors use ContinuousLevels, so that option has no effect on a
            // design with no continuous factor.
            if (factor.Type is FactorType.Continuous)
            {
                hasContinuous = true;
                levelSets.Add(factor.CandidateCodedLevels(options.ContinuousLevels));
            }
            else
            {
                levelSets.Add(factor.CandidateCodedLevels(0));
            }
        }

        // This check comes before CartesianProduct so that an oversized request throws before any
        // rows are built.
        RunCountValidator.EnsureWithinHardLimit(
            RunCountValidator.EstimateFullFactorial(factors, options.ContinuousLevels, options.CenterPoints));

        // The row count is the product of the level-set sizes. For example, sets of sizes 3 and 2
        // give 6 rows.
        var coded = DesignAssembler.CartesianProduct(levelSets);
        var kinds = new List<RunKind>(coded.Count);
        foreach (double[] row in coded)
        {
            kinds.Add(DesignAssembler.Classify(row));
        }

        var notes = new List<string>();
        if (options.CenterPoints > 0)
        {
            // Without a continuous factor, the centre-point request is reported in the notes
            // rather than rejected, and no centre runs are added.
            if (!hasContinuous)
            {
                notes.Add("Centre points were requested but ignored: no continuous factor to centre.");
            }
            else
            {
                for (int i = 0; i < options.CenterPoints; i++)
                {
                    // A new double array is all zeros, so each centre run sits at coded 0 in every
                    // column. These runs come after all product rows.
                    coded.Add(new double[factors.Count]);
                    kinds.Add(RunKind.Center);
                }
            }
        }

        return DesignAssembler.Assemble(factors, coded, kinds, constraints, notes);
    }
}
