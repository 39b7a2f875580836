/*
 * Estimates and compares the total run counts of two design-of-experiments paths: one
 * response-surface design over all factors, or a screening design followed by a response-surface
 * design on the active subset plus validation runs. Compare normalizes the options, then gets each
 * phase size from closed-form formulas or catalog lookups in the helpers, and reports the run
 * difference.
 */
using ObtaRen.Core.Generators;

namespace ObtaRen.Core.Evaluation;

/// <summary>Compares the run budgets of a direct and a sequential DoE strategy.</summary>
public static class StrategyComparison
{
    /// <summary>Default screening size: half the factors, at least two.</summary>
    public static int DefaultActiveFactors(int factorCount)
    {
        int k = Math.Max(1, factorCount);
        // For example, 5 factors give ceil(2.5) = 3 and 3 factors give 2; a single factor gives 1
        // because the lower bound drops to k.
        return Math.Clamp((int)Math.Ceiling(k / 2d), Math.Min(2, k), k);
    }

    public static StrategyComparisonResult Compare(int factorCount, int responseCount,
        StrategyComparisonOptions? options = null)
    {
        options ??= new StrategyComparisonOptions();
        int k = Math.Max(1, factorCount);
        // A non-positive ActiveFactors selects the default; otherwise the value is clamped into
        // 1..k.
        int active = options.ActiveFactors > 0
            ? Math.Clamp(options.ActiveFactors, 1, k)
            : DefaultActiveFactors(k);

        int center = Math.Max(0, options.CenterPoints);
        // A non-positive ContinuousAxes treats every factor as continuous; the categorical level
        // product multiplies only the direct path's runs.
        int continuousAxes = options.ContinuousAxes > 0
            ? Math.Min(options.ContinuousAxes, k)
            : k;
        int categorical = Math.Max(1, options.CategoricalLevelProduct);

        // Path 1 — direct response-surface optimization over every factor.
        int directRuns = RsmRuns(continuousAxes, options.Rsm, center) * categorical;
        int directModel = options.FullModelParameters > 0 ? options.FullModelParameters : QuadraticParameters(k);
        var direct = new StrategyPath(
            "Strategy.Direct",
            [new StrategyPhase("Strategy.Phase.RsmDirect", directRuns)],
            directRuns,
            directModel);

        // Path 2 — screen first, then optimize the active subset (sequential RSM).
        int screeningRuns = ScreeningRuns(k, options.Screening);
        // With one active factor no response-surface formula is used, so the phase takes the three
        // runs of its quadratic model.
        int activeRuns = active >= 2
            ? RsmRuns(active, options.Rsm, center)
            : QuadraticParameters(active);
        int validation = Math.Max(0, options.ValidationRuns);
        int sequentialRuns = screeningRuns + activeRuns + validation;
        var sequential = new StrategyPath(
            "Strategy.Sequential",
            [
                new StrategyPhase("Strategy.Phase.Screening", screeningRuns),
                new StrategyPhase("Strategy.Phase.RsmReduced", activeRuns),
                new StrategyPhase("Strategy.Phase.Validation", validation)
            ],
            sequentialRuns,
            QuadraticParameters(active));

        // A positive difference means the sequential path needs fewer runs, which sets the final
        // flag.
        int difference = direct.TotalRuns - sequential.TotalRuns;
        return new StrategyComparisonResult(
            k, active, Math.Max(0, responseCount),
            direct, sequential,
            difference, difference > 0);
    }

    /// <summary>Quadratic model parameters: intercept, k linear, k squared and C(k,2) interaction terms.</summary>
    internal static int QuadraticParameters(int k) => 1 + 2 * k + k * (k - 1) / 2;

    /// <summary>
    /// Box–Behnken needs at least three factors, e.g. k = 3 with 2 centers gives 12 + 2 = 14;
    /// smaller k falls back to a central composite design, and I-optimal takes exactly the
    /// quadratic parameter count.
    /// </summary>
    internal static int RsmRuns(int k, RsmStrategyDesign kind, int centerPoints) => kind switch
    {
        RsmStrategyDesign.BoxBehnken => k >= 3 ? 2 * k * (k - 1) + centerPoints : CcdRuns(k, centerPoints),
        RsmStrategyDesign.IOptimal => QuadraticParameters(k),
        _ => CcdRuns(k, centerPoints)
    };

    internal static int CcdRuns(int k, int centerPoints)
    {
        // For example, k = 4 with 3 centers gives 16 + 8 + 3 = 27, while k = 5 uses 16 instead of
        // 32 corner runs.
        int factorialCore = k >= 5 ? 1 << (k - 1) : 1 << k; // half fraction for k≥5
        return factorialCore + 2 * k + centerPoints;
    }

    internal static int ScreeningRuns(int k, ScreeningStrategyDesign kind) => kind switch
    {
        ScreeningStrategyDesign.PlackettBurman => PlackettBurmanRuns(k),
        ScreeningStrategyDesign.DefinitiveScreening => DsdGenerator.RunCount(k),
        _ => FractionalRuns(k)
    };

    /// <summary>
    /// Takes the smallest cataloged design of resolution IV or higher, or the Plackett–Burman size
    /// when none exists.
    /// </summary>
    private static int FractionalRuns(int k)
        => FractionalFactorialCatalog.For(k)
            .Where(o => o.Resolution >= 4)
            .OrderBy(o => o.Runs)
            .FirstOrDefault()?.Runs ?? PlackettBurmanRuns(k);

    /// <summary>
    /// Above 23 factors the size is k + 4 rounded down to a multiple of four, e.g. k = 25 gives 28.
    /// </summary>
    private static int PlackettBurmanRuns(int k)
        => k <= 23 ? PlackettBurmanGenerator.SmallestSize(k) : (k + 4) / 4 * 4;
}
