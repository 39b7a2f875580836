using System.Globalization;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Models;

/// <summary>
/// Combined mixture models: the blending model of the mixture components crossed with
/// the model of the process factors, and the mixture-amount model in which a total
/// amount multiplies the blending surface.
/// </summary>
/// <remarks>
/// <para>
/// The blending terms are built over the mixture components alone and remapped to
/// their positions in the combined factor list; the process terms are built over the
/// process factors alone and remapped the same way.
/// </para>
/// <para>
/// The crossed model holds every blending term on its own plus every blending term
/// times every process term, so it has blending terms × (1 + process terms) parameters.
/// </para>
/// </remarks>
public static class CombinedMixtureModelSpec
{
    /// <summary>
    /// The crossed mixture × process model over <paramref name="factors"/>: every
    /// <see cref="FactorType.Mixture"/> factor enters as a mixture term, every other
    /// factor as a process term, and the model is their cross products.
    /// </summary>
    /// <param name="factors">The combined factor list, in any order of types.</param>
    /// <param name="mixtureModel">The blending model over the mixture components.</param>
    /// <param name="processModel">
    /// The process sub-model (default <see cref="RsmModelKind.TwoFactorInteraction"/>).
    /// May be <see cref="RsmModelKind.MainEffects"/>.
    /// </param>
    public static ModelSpec Crossed(
        IReadOnlyList<Factor> factors,
        MixtureModel mixtureModel,
        RsmModelKind processModel = RsmModelKind.TwoFactorInteraction)
    {
        ArgumentNullException.ThrowIfNull(factors);

        var (mixIndices, procIndices) = Split(factors);
        // Without a process factor the cross would contain only the blending terms, which the
        // plain mixture builder already gives.
        if (procIndices.Count == 0)
        {
            throw new ArgumentException(
                "A crossed mixture-process model needs at least one process factor; " +
                "with components only, use MixtureModelSpec.Build.",
                nameof(factors));
        }

        var names = factors.Select(f => f.Name).ToList();

        IReadOnlyList<ModelTerm> mixTerms = LocalMixtureTerms(factors, mixIndices, mixtureModel, out var localNames);

        // The process sub-model over the process factors alone, in their local indices;
        // its terms are remapped to the combined list below.
        var processSpec = ModelSpec.Standard(procIndices.Select(i => factors[i]).ToList(), processModel);

        // Computed in long so that a large blending count times a large process count is checked
        // against the limit before any int cast; e.g. 7 blending terms and 6 process terms give 7
        // × 7 = 49.
        long capacity = (long)mixTerms.Count * (1 + processSpec.Terms.Count);
        RunCountValidator.EnsureModelParametersWithinLimit(capacity,
            CoreMessages.Localized("Optimal.CrossedModelTooLarge", mixTerms.Count, processSpec.Terms.Count, capacity,
                RunCountValidator.MaxModelParameters));

        var procNames = procIndices.Select(i => factors[i].Name).ToList();
        bool processHasCategorical = procIndices.Any(i => factors[i].Type == FactorType.Categorical);

        // The cast is only reached after the limit check has passed, so capacity fits in an int
        // here.
        var terms = new List<ModelTerm>((int)capacity);

        // Every blending term on its own.
        foreach (var mt in mixTerms)
        {
            terms.Add(Remap(mt, mixIndices, localNames));
        }

        // Crossed terms: every blending term times every process term.
        foreach (var pt in processSpec.Terms)
        {
            // Each process term is remapped once per process term, outside the blending loop,
            // because it is the same for every blending term it is crossed with.
            var global = Remap(pt, procIndices, procNames);
            foreach (var mt in mixTerms)
            {
                // Blending terms are remapped again for each process term; the remapped copy is
                // the one multiplied, so the factor indices line up with the combined list.
                var blend = Remap(mt, mixIndices, localNames);
                if (processHasCategorical && (!blend.IsSimpleMonomial || !global.IsSimpleMonomial))
                {
                    throw new ArgumentException(
                        $"Crossing the composite mixture term '{blend.Label(names)}' with the categorical " +
                        $"process term '{global.Label(names)}' is not supported; use a mixture model up to " +
                        "special cubic, or make the process factor numeric.",
                        nameof(processModel));
                }

                // Multiply labels composite products from the combined names, which is why the
                // global names list is passed rather than the local ones.
                terms.Add(Multiply(blend, global, names));
            }
        }

        return new ModelSpec(factors.Count, terms, hasIntercept: false);
    }

    /// <summary>
    /// A mixture-amount model: the blending model at position d of
    /// <paramref name="blendingDegrees"/> is crossed with the d-th power of the total
    /// amount A, the first one entering uncrossed, so
    /// <c>Y = f₀(x) + A·f₁(x) + A²·f₂(x) + …</c>.
    /// </summary>
    /// <remarks>
    /// In natural units the amount is expressed through its coded value α as
    /// A = mid + half·α over the factor's range, so each crossed term becomes a composite
    /// of the binomially expanded powers of α.
    /// </remarks>
    /// <param name="factors">
    /// The combined factor list: the mixture components plus exactly one other factor,
    /// the numeric amount factor.
    /// </param>
    /// <param name="amountFactorName">The amount factor's name; every non-component factor must be it.</param>
    /// <param name="blendingDegrees">
    /// The blending models in order of the amount's power, the first one for A⁰.
    /// </param>
    /// <param name="amountInNaturalUnits">
    /// True to cross the amount in natural units, from the midpoint and half-range of its
    /// range; false to use the amount's coded values directly.
    /// </param>
    public static ModelSpec MixtureAmount(
        IReadOnlyList<Factor> factors,
        string amountFactorName,
        IReadOnlyList<MixtureModel> blendingDegrees,
        bool amountInNaturalUnits = true)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(amountFactorName);
        ArgumentNullException.ThrowIfNull(blendingDegrees);
        if (blendingDegrees.Count == 0)
        {
            throw new ArgumentException(
                "A mixture-amount model needs at least the blending model at A⁰.", nameof(blendingDegrees));
        }

        var (mixIndices, procIndices) = Split(factors);

        int amountIndex = -1;
        // Every non-component factor must be the amount factor; the first other factor throws, so
        // at most one amount factor can survive this loop.
        foreach (int pi in procIndices)
        {
            if (string.Equals(factors[pi].Name, amountFactorName, StringComparison.Ordinal))
            {
                amountIndex = pi;
            }
            else
            {
                throw new ArgumentException(
                    $"'{factors[pi].Name}' is neither a mixture component nor the amount factor " +
                    $"'{amountFactorName}'; a mixture-amount model has no room for further process factors.",
                    nameof(factors));
            }
        }

        // Reached when the list has components only, since a wrongly named other factor has
        // already thrown above.
        if (amountIndex < 0)
        {
            throw new ArgumentException(
                $"No factor named '{amountFactorName}' in the factor list.", nameof(amountFactorName));
        }

        var names = factors.Select(f => f.Name).ToList();

        // Natural amount A = mid + half·α; the literal coding multiplies by the identity.
        double mid;
        double half;
        // With mid = 0 and half = 1 the binomial expansion collapses to the single term α^p, so
        // coded units need no separate path.
        if (amountInNaturalUnits)
        {
            (mid, half) = NaturalScale(factors[amountIndex]);
        }
        else
        {
            mid = 0.0;
            half = 1.0;
        }

        var terms = new List<ModelTerm>();
        for (int degreeIndex = 0; degreeIndex < blendingDegrees.Count; degreeIndex++)
        {
            // The blending model at this position, crossed with the amount raised to the
            // position's power; the first one stays uncrossed.
            foreach (var blend in LocalMixtureTerms(factors, mixIndices, blendingDegrees[degreeIndex], out var blendNames))
            {
                var local = Remap(blend, mixIndices, blendNames);
                // Position 0 is the A⁰ model and is added as is; position d is multiplied by A^d.
                terms.Add(degreeIndex == 0 ? local : TimesAmountPower(local, amountIndex, degreeIndex, mid, half, factors[amountIndex].Name, names));
            }
        }

        // Checked after building, since the term count depends on each degree's blending model;
        // the first two message arguments are an average per degree and the highest amount power.
        RunCountValidator.EnsureModelParametersWithinLimit(terms.Count,
            CoreMessages.Localized("Optimal.CrossedModelTooLarge",
                terms.Count / blendingDegrees.Count, blendingDegrees.Count - 1, terms.Count,
                RunCountValidator.MaxModelParameters));

        return new ModelSpec(factors.Count, terms, hasIntercept: false);
    }

    /// <summary>
    /// Splits a combined factor list into its mixture components and its process
    /// factors, preserving the original indices; refuses a combined mixture model with
    /// fewer than two components (a one-component "mixture" carries no proportions).
    /// </summary>
    private static (List<int> Mix, List<int> Proc) Split(IReadOnlyList<Factor> factors)
    {
        var mix = new List<int>();
        var proc = new List<int>();
        for (int i = 0; i < factors.Count; i++)
        {
            (factors[i].Type == FactorType.Mixture ? mix : proc).Add(i);
        }

        // This check comes first so both public builders refuse fewer than two components before
        // any terms are built.
        if (mix.Count < 2)
        {
            throw new ArgumentException(
                "A combined mixture model needs at least two mixture components.", nameof(factors));
        }

        return (mix, proc);
    }

    /// <summary>
    /// Builds the blending model over a subset of the combined factor list, indexed
    /// locally over that subset; the returned names are the per-local-index component
    /// names for labelling and remapping.
    /// </summary>
    private static IReadOnlyList<ModelTerm> LocalMixtureTerms(
        IReadOnlyList<Factor> factors,
        IReadOnlyList<int> componentIndices,
        MixtureModel model,
        out IReadOnlyList<string> componentNames)
    {
        componentNames = componentIndices.Select(i => factors[i].Name).ToList();
        return MixtureModelSpec.Build(componentIndices.Count, model, componentNames).Terms;
    }

    /// <summary>
    /// Re-expresses a term given over local indices over global factor indices: local
    /// index i becomes map[i]; a composite term keeps its label.
    /// </summary>
    private static ModelTerm Remap(ModelTerm term, IReadOnlyList<int> map, IReadOnlyList<string> localNames)
    {
        if (term.IsSimpleMonomial)
        {
            // A simple term stays simple after remapping, so it keeps deriving its label from the
            // global names.
            return new ModelTerm(term.Powers.Select(p => (map[p.Index], p.Power)));
        }

        var monomials = term.Monomials
            .Select(m => new ModelTerm.Monomial(m.Coefficient, m.Powers.Select(p => (map[p.Index], p.Power)).ToArray()))
            .ToList();
        // The composite label is fixed here from the local names, because a composite term never
        // relabels itself from later names.
        return new ModelTerm(monomials, term.Label(localNames));
    }

    /// <summary>
    /// The cross of two terms over the same factor indices: simple monomials multiply by
    /// adding their power vectors; anything involving a composite term multiplies out
    /// monomial by monomial with powers adding.
    /// </summary>
    private static ModelTerm Multiply(ModelTerm a, ModelTerm b, IReadOnlyList<string> names)
    {
        // Two simple terms give a simple product, so its label is built from factor names later;
        // anything composite becomes a composite with a joined label.
        if (a.IsSimpleMonomial && b.IsSimpleMonomial)
        {
            return new ModelTerm(MergePowers(a.Powers, b.Powers));
        }

        var monomials = new List<ModelTerm.Monomial>(a.Monomials.Count * b.Monomials.Count);
        foreach (var ma in a.Monomials)
        {
            foreach (var mb in b.Monomials)
            {
                monomials.Add(new ModelTerm.Monomial(
                    ma.Coefficient * mb.Coefficient,
                    MergePowers(ma.Powers, mb.Powers)));
            }
        }

        return new ModelTerm(monomials, $"{a.Label(names)}·{b.Label(names)}");
    }

    /// <summary>Multiplies two power vectors factor-wise (powers of a shared factor add).</summary>
    private static (int Index, int Power)[] MergePowers(
        IReadOnlyList<(int Index, int Power)> a,
        IReadOnlyList<(int Index, int Power)> b)
    {
        var powers = new Dictionary<int, int>(a.Count + b.Count);
        foreach (var (index, power) in a.Concat(b))
        {
            // A factor shared by both vectors gets its powers summed; e.g. x₀²·x₀x₁ gives
            // [(0,3),(1,1)].
            powers[index] = powers.GetValueOrDefault(index) + power;
        }

        // Zero-power entries are dropped and the result is sorted by index, matching the shape the
        // simple-term constructor produces.
        return powers
            .Where(kv => kv.Value != 0)
            .OrderBy(kv => kv.Key)
            .Select(kv => (kv.Key, kv.Value))
            .ToArray();
    }

    /// <summary>
    /// The midpoint and half-range of the amount factor's numeric range.
    /// </summary>
    private static (double Mid, double Half) NaturalScale(Factor amount) => amount switch
    {
        ContinuousFactor c => ((c.Max + c.Min) / 2.0, (c.Max - c.Min) / 2.0),
        DiscreteNumericFactor d => ((d.Levels[0] + d.Levels[^1]) / 2.0, (d.Levels[^1] - d.Levels[0]) / 2.0),
        _ => throw new ArgumentException(
            $"The total amount '{amount.Name}' must be a numeric factor; it is {amount.Type}.", nameof(amount)),
    };

    /// <summary>
    /// The cross of a blending term with the amount's power in natural units: with
    /// A = mid + half·α the binomial theorem gives
    /// A^p = Σⱼ C(p,j) mid^(p−j) half^j α^j, so each monomial of the term is multiplied
    /// out over j = 0..p. With mid = 0 and half = 1 this is the plain power of the amount.
    /// </summary>
    private static ModelTerm TimesAmountPower(
        ModelTerm term, int amountIndex, int power, double mid, double half, string amountName, IReadOnlyList<string> names)
    {
        var monomials = new List<ModelTerm.Monomial>(term.Monomials.Count * (power + 1));
        foreach (var m in term.Monomials)
        {
            for (int j = 0; j <= power; j++)
            {
                double coefficient = m.Coefficient * Binomial(power, j)
                    * Math.Pow(mid, power - j) * Math.Pow(half, j);
                // A zero midpoint removes every term with j < p, so only the α^p monomial remains.
                if (coefficient != 0d)
                {
                    var powers = j == 0
                        ? m.Powers.ToArray()
                        : MergePowers(m.Powers, [(amountIndex, j)]);
                    monomials.Add(new ModelTerm.Monomial(coefficient, powers));
                }
            }
        }

        // Kept as a fallback so a composite term always has at least one monomial; it holds a zero
        // coefficient.
        if (monomials.Count == 0)
        {
            monomials.Add(new ModelTerm.Monomial(0d, [(amountIndex, power)]));
        }

        // The first power is labelled by the amount's name alone, higher powers carry
        // their exponent.
        string amountLabel = power == 1
            ? amountName
            : amountName + "^" + power.ToString(CultureInfo.InvariantCulture);
        return new ModelTerm(monomials, amountLabel + "·" + term.Label(names));
    }

    private static double Binomial(int n, int k)
    {
        double result = 1.0;
        for (int i = 1; i <= k; i++)
        {
            // Multiplying before dividing keeps each partial result an exact binomial coefficient;
            // e.g. C(3,2): 1·2/1 = 2, then 2·3/2 = 3.
            result = result * (n - k + i) / i;
        }

        return result;
    }
}
