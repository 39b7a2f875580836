using ObtaRen.Core.Constraints;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Generators;

/// <summary>
/// Conference-matrix definitive screening design.
///
/// A DSD is constructed mechanically from an <c>n x n</c> conference
/// matrix: every matrix entry <c>C[i,j]</c> ∈ {-1, 0, +1} becomes a
/// coded factor value, and the fold-over runs at <c>+C</c> and <c>-C</c>
/// plus a center run complete the design, giving <c>2n + 1</c> runs.
///
/// <para>
/// The order <c>n</c> is the smallest supported conference order for the
/// number of continuous factors; when it exceeds that count the surplus
/// conference columns are dropped and the fold-over stays exact.
/// Additional center points are available via
/// <see cref="DsdOptions.ExtraCenterPoints"/>.
/// </para>
/// </summary>
public sealed class DsdGenerator : IDesignGenerator
{
    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = DesignCapabilities.ResponseSurfaceTypes,
        MinFactors = 2,
        MinContinuousAxes = 2,
    };

    public string Family => "Definitive Screening";

    public DesignResult Generate(
        IReadOnlyList<Factor> factors,
        DsdOptions? options = null,
        ConstraintSet? constraints = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        options ??= new DsdOptions();
        constraints ??= ConstraintSet.Empty;

        var (axisIndices, groupIndices) = DesignAssembler.SplitAxisGroup(factors, Family);
        int m = axisIndices.Count;
        if (m < 2)
        {
            throw new ArgumentException(
                "A definitive screening design needs at least two continuous factors.", nameof(factors));
        }

        if (options.ExtraCenterPoints < 0)
        {
            throw new ArgumentException("ExtraCenterPoints must be non-negative.", nameof(options));
        }

        // Gate both the factor count and the resulting run count.
        RunCountValidator.EnsureFactorCountWithinLimit(
            Family, m, RunCountValidator.MaxDsdFactors);
        // n may exceed m; only the first m conference columns are used below, so 2n + 1 core runs
        // are always generated even when m is smaller.
        int n = SmallestConferenceOrder(m);
        // SaturatingAdd keeps a huge ExtraCenterPoints from wrapping past the limit check. For n =
        // 6 with 3 extras the total is 2*6 + 1 + 3 = 16 runs.
        RunCountValidator.EnsureWithinHardLimit(
            RunCountValidator.SaturatingAdd(2L * n + 1, options.ExtraCenterPoints));

        // One conference column per factor; surplus matrix columns are
        // simply dropped (the fold-over remains exact).
        int[,] c = Conference(n);
        var raw = new List<double[]>(2 * n + 1 + options.ExtraCenterPoints);
        var kinds = new List<RunKind>(raw.Capacity);

        // The first pass (sign = +1) emits the matrix rows and the second (sign = -1) emits their
        // mirror images, so row r and row r + n are exact negatives.
        for (int sign = 1; sign >= -1; sign -= 2)
        {
            for (int row = 0; row < n; row++)
            {
                var values = new double[m];
                for (int f = 0; f < m; f++)
                {
                    // Conference entries are -1, 0 or +1, so every coded value stays inside the
                    // cube and a 0 puts that factor at its center in this run.
                    values[f] = sign * c[row, f];
                }
                raw.Add(values);
                kinds.Add(RunKind.Edge);
            }
        }

        // Center runs: one, plus the requested extras.
        for (int k = 0; k <= options.ExtraCenterPoints; k++)
        {
            // A new double[] is all zeros, which is the coded center for every factor.
            raw.Add(new double[m]);
            kinds.Add(RunKind.Center);
        }

        var notes = new List<string>();
        if (n > m)
        {
            notes.Add(
                $"No conference matrix of order {m} is constructed here; the DSD uses order {n} " +
                $"({2 * n + 1} runs) with the surplus factors dropped.");
        }
        // This has to run after the core and center runs are in place, because the augmenters
        // build on the rows already present.
        AppendExtraRuns(factors, axisIndices, options, constraints, raw, kinds);

        return DesignAssembler.AssembleCrossed(
            factors, axisIndices, groupIndices, raw, kinds, constraints, notes);
    }

    /// <summary>
    /// Appends the optional D-optimal model points and lack-of-fit points
    /// to the core runs.
    /// </summary>
    private static void AppendExtraRuns(
        IReadOnlyList<Factor> factors,
        IReadOnlyList<int> axisIndices,
        DsdOptions options,
        ConstraintSet constraints,
        List<double[]> rows,
        List<RunKind> kinds)
    {
        // This is checked here rather than with ExtraCenterPoints, so negative counts are caught
        // only when Generate reaches this call.
        if (options.ExtraModelPoints < 0 || options.ExtraLackOfFitPoints < 0)
        {
            throw new ArgumentException("Extra run counts must be non-negative.", nameof(options));
        }
        if (options.ExtraModelPoints == 0 && options.ExtraLackOfFitPoints == 0)
        {
            return;
        }

        var axes = axisIndices.Select(i => factors[i]).ToList();

        if (options.ExtraModelPoints > 0)
        {
            // A main-effects-plus-quadratic model is used so the added D-optimal runs support the
            // curvature terms a DSD is meant to screen.
            var spec = Models.ModelSpec.Standard(axes, Models.RsmModelKind.MainEffectsPlusQuadratic);
            var session = Augmentation.OptimalAugmenter.Augment(
                new Design.DesignMatrix(axes, ToMatrix(rows, axes.Count), kinds.ToList()),
                spec,
                new Augmentation.OptimalAugmentationOptions
                {
                    AdditionalRuns = options.ExtraModelPoints,
                    Criterion = Optimal.OptimalityCriterion.D,
                    Search = new Optimal.OptimalDesignOptions { Seed = options.Seed },
                },
                constraints);
            var design = session.Augmentation.Design;
            // The augmented design starts with the original runs, so only rows from
            // OriginalRunCount onward are new and get copied back.
            for (int r = session.Augmentation.OriginalRunCount; r < design.RunCount; r++)
            {
                var values = new double[axes.Count];
                for (int c = 0; c < axes.Count; c++)
                {
                    // Columns follow the axes order, which matches the raw rows, because both are
                    // built from axisIndices.
                    values[c] = design.Coded[r, c];
                }
                rows.Add(values);
                kinds.Add(RunKind.Interior);
            }
        }

        if (options.ExtraLackOfFitPoints > 0)
        {
            // Lack-of-fit points are proposed against rows that already include any model points
            // added above, so the two extras are not chosen independently.
            foreach (var point in Augmentation.LackOfFitAugmenter.Propose(
                rows,
                axes,
                new Augmentation.LackOfFitOptions
                {
                    AdditionalRuns = options.ExtraLackOfFitPoints,
                    Seed = options.Seed,
                },
                constraints))
            {
                rows.Add(point);
                kinds.Add(RunKind.LackOfFit);
            }
        }
    }

    /// <summary>
    /// This copies the jagged run list into the rectangular array DesignMatrix takes. Every row
    /// must have at least columns entries.
    /// </summary>
    private static double[,] ToMatrix(IReadOnlyList<double[]> rows, int columns)
    {
        var matrix = new double[rows.Count, columns];
        for (int r = 0; r < rows.Count; r++)
        {
            for (int c = 0; c < columns; c++)
            {
                matrix[r, c] = rows[r][c];
            }
        }
        return matrix;
    }

    // ------------------------------------------------------------------
    // Conference matrix construction — see ConferenceMatrix.
    // ------------------------------------------------------------------

    /// <summary>Core run count of the definitive screening design for the
    /// given number of continuous factors: both fold-over halves plus one
    /// center point.</summary>
    public static int RunCount(int continuousFactors) =>
        2 * SmallestConferenceOrder(Math.Max(2, continuousFactors)) + 1;

    /// <summary>Smallest supported conference-matrix order for
    /// <paramref name="m"/> factors.</summary>
    public static int SmallestConferenceOrder(int m) => ConferenceMatrix.SmallestOrderAtLeast(m);

    /// <summary>
    /// <c>n × n</c> conference matrix.
    /// </summary>
    public static int[,] Conference(int n) => ConferenceMatrix.Build(n);
}
