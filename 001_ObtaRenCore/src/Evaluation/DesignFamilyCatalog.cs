using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Models;
using ObtaRen.Core.Optimal;

namespace ObtaRen.Core.Evaluation;

/// <summary>
/// Builds the candidate designs for the design-strategy comparison: for a given
/// factor count, the realistic member of every design family with default
/// options, so they can all be put on one scoring axis. Each candidate carries
/// the localization key of its label.
/// </summary>
public static class DesignFamilyCatalog
{
    /// <summary>
    /// All factors are coded from -1 to 1, so candidates differ only in structure, not in units.
    /// </summary>
    private static List<Factor> Factors(int k) =>
        Enumerable.Range(0, k).Select(i => (Factor)new ContinuousFactor($"X{i + 1}", -1.0, 1.0)).ToList();

    /// <summary>
    /// Every screening design that is realizable for <paramref name="factorCount"/>
    /// factors with default options, for the screening comparison.
    /// </summary>
    public static IReadOnlyList<DesignCandidate> ScreeningCandidates(int factorCount, int centerPoints)
    {
        int k = factorCount;
        var factors = Factors(k);
        // Negative center-point counts are treated as zero.
        int cp = Math.Max(0, centerPoints);
        var list = new List<DesignCandidate>();
        // With fewer than two factors no comparison is built, and the list comes back empty.
        if (k < 2) return list;

        // The full factorial has 2^k runs, so it is only offered up to 64 runs.
        if (k <= 6) Try(list, "Strategy.Design.Full", $"2^{k}", RsmModelKind.MainEffects,
            () => new FullFactorialGenerator().Generate(factors, null).Design);

        foreach (var fraction in FractionalFactorialCatalog.For(k))
        {
            var generators = FractionalFactorialCatalog.ToGenerators(fraction, factors);
            Try(list, "Strategy.Design.Fractional",
                $"{fraction.FractionLabel} · Res {fraction.ResolutionLabel}", RsmModelKind.MainEffects,
                () => new FractionalFactorialGenerator().Generate(factors, generators,
                    new FractionalFactorialOptions { CenterPoints = cp }).Design);
        }

        // 23 factors is the largest count admitted for Plackett-Burman.
        if (k <= 23) Try(list, "Strategy.Design.PB",
            $"N={PlackettBurmanGenerator.SmallestSize(k)}", RsmModelKind.MainEffects,
            () => new PlackettBurmanGenerator().Generate(factors).Design);

        Try(list, "Strategy.Design.Dsd", $"N={DsdGenerator.RunCount(k)}", RsmModelKind.MainEffects,
            () => new DsdGenerator().Generate(factors).Design);

        return list;
    }

    /// <summary>
    /// Every RSM design that is realizable for <paramref name="factorCount"/>
    /// factors with default options, for the RSM comparison. The I-optimal entry
    /// is built at a run count that covers the full quadratic model with
    /// <paramref name="centerPoints"/> to spare.
    /// </summary>
    public static IReadOnlyList<DesignCandidate> RsmCandidates(int factorCount, int centerPoints)
    {
        int k = factorCount;
        var factors = Factors(k);
        int cp = Math.Max(0, centerPoints);
        var list = new List<DesignCandidate>();
        if (k < 2) return list;

        Try(list, "Strategy.Design.Ccd", string.Empty, RsmModelKind.Quadratic,
            () => new CcdGenerator().Generate(factors, new CcdOptions { CenterPoints = cp }).Design);
        if (k >= 3) Try(list, "Strategy.Design.Bbd", string.Empty, RsmModelKind.Quadratic,
            () => new BoxBehnkenGenerator().Generate(factors, new BoxBehnkenOptions { CenterPoints = cp }).Design);

        // The I-optimal candidate is only built up to six factors.
        if (k <= 6)
        {
            var model = ModelSpec.Standard(k, RsmModelKind.Quadratic);
            // The run count equals the parameter count plus the center points, leaving that many
            // error degrees of freedom.
            int runs = model.ParameterCount + cp;
            Try(list, "Strategy.Design.IOpt", string.Empty, RsmModelKind.Quadratic,
                () => new CoordinateExchangeDesignBuilder().Build(factors, model, runs,
                    OptimalityCriterion.I,
                    new OptimalDesignOptions { Seed = 1, RandomStarts = 3, MaxPasses = 20, MomentSamples = 1_000 }).Design);
        }

        return list;
    }

    private static void Try(List<DesignCandidate> list, string labelKey, string detail,
        RsmModelKind kind, Func<DesignMatrix> build)
    {
        // Any exception from a generator drops that family silently; the order of the list follows
        // the order of the attempts.
        try { list.Add(new DesignCandidate(labelKey, detail, build(), kind)); }
        catch (Exception) { /* not realizable: it is simply not a candidate */ }
    }
}
