/*
 * Performs backward elimination for response-surface models. ModelHierarchy turns simple monomial
 * terms into signatures such as "0^2|1^1" (factor index ^ power, sorted by factor) and finds every
 * lower-order sub-monomial that must stay for hierarchy. ModelSelector first keeps only the
 * candidate terms that raise the encoder's parameter count. It then refits through RsmAnalyzer.Fit
 * and drops one non-required term per pass, ranked either by partial-F p-value against alpha or by
 * AIC, BIC or adjusted R². Both paths end in BuildResult, which refits the final spec and reports
 * per-term p-values, hierarchy flags, dropped labels and missing parents.
 */
using ObtaRen.Core.Design;
using ObtaRen.Core.Models;
using MathNet.Numerics.Distributions;

namespace ObtaRen.Core.Analysis;

/// <summary>Hierarchy (heredity) rule + term signatures shared by selection logic.</summary>
public static class ModelHierarchy
{
    private static Dictionary<int, int> ToDict(IEnumerable<(int factor, int power)> powers) =>
        powers.ToDictionary(p => p.factor, p => p.power);

    /// <summary>
    /// Sorting by factor index makes the signature independent of power order, e.g. {1:1, 0:2}
    /// gives "0^2|1^1".
    /// </summary>
    private static string Sig(Dictionary<int, int> d) =>
        string.Join("|", d.OrderBy(p => p.Key).Select(p => $"{p.Key}^{p.Value}"));

    /// <summary>
    /// Non-simple terms get a "#"-prefixed hash signature, so they never match an entry from
    /// RequiredSignatures and can never be marked required.
    /// </summary>
    public static string TermSignature(ModelTerm term) =>
        term.IsSimpleMonomial ? Sig(ToDict(term.Powers)) : "#" + term.GetHashCode().ToString(System.Globalization.CultureInfo.InvariantCulture);

    // Sub-monomials obtained by decrementing one power.
    private static IEnumerable<Dictionary<int, int>> Parents(Dictionary<int, int> d)
    {
        foreach (var f in d.Keys.ToList())
        {
            // Each parent is built on a fresh copy, so d is left unchanged for the next key. For
            // {0:2, 1:1} this yields {0:1, 1:1} and then {0:2}.
            var c = new Dictionary<int, int>(d);
            c[f]--;
            if (c[f] == 0) c.Remove(f);
            // Decrementing a degree-1 term leaves an empty map, which is not a term and is
            // skipped.
            if (c.Count > 0) yield return c;
        }
    }

    /// <summary>All sub-monomials required so that every applicable lower-order term is present.</summary>
    public static HashSet<string> RequiredSignatures(IReadOnlyList<ModelTerm> terms)
    {
        var req = new HashSet<string>(StringComparer.Ordinal);
        var q = new Queue<Dictionary<int, int>>();
        // Only simple monomials of degree two or more seed the search, because main effects have
        // no lower-order parents.
        foreach (var t in terms.Where(t => t.IsSimpleMonomial && t.Degree >= 2))
            q.Enqueue(ToDict(t.Powers));
        while (q.Count > 0)
        {
            foreach (var p in Parents(q.Dequeue()))
            {
                // The set doubles as a visited marker, so shared parents such as x0 from both x0²
                // and x0·x1 are expanded once.
                if (!req.Add(Sig(p))) continue;
                // A degree-1 parent is required but has no parents of its own. For example, x0²·x1
                // yields x0·x1 and x0², then x0 and x1.
                if (p.Values.Sum() >= 2) q.Enqueue(p);
            }
        }
        return req;
    }

    public static IReadOnlyList<string> MissingParents(IReadOnlyList<ModelTerm> terms, IReadOnlyList<string> factorNames)
    {
        // A required signature counts as present only if a term in the list produces exactly the
        // same string.
        var present = new HashSet<string>(terms.Select(TermSignature), StringComparer.Ordinal);
        var missing = new List<string>();
        foreach (var sig in RequiredSignatures(terms))
            if (!present.Contains(sig))
                missing.Add(SignatureToLabel(sig, factorNames));
        return missing;
    }

    /// <summary>
    /// Converts a signature back to a readable product, repeating names by power. For example,
    /// "0^2|1^1" with names [A, B] gives "A·A·B", and an index past the name list falls back to
    /// "x{index}".
    /// </summary>
    private static string SignatureToLabel(string signature, IReadOnlyList<string> factorNames)
    {
        var parts = new List<string>();
        foreach (var component in signature.Split('|'))
        {
            var bits = component.Split('^');
            var factor = int.Parse(bits[0], System.Globalization.CultureInfo.InvariantCulture);
            var power = int.Parse(bits[1], System.Globalization.CultureInfo.InvariantCulture);
            string fname = factor < factorNames.Count ? factorNames[factor] : $"x{factor}";
            for (int i = 0; i < power; i++) parts.Add(fname);
        }
        return string.Join("·", parts);
    }
}

/// <summary>Statistical model selection for RSM candidates (p-value based reduction).</summary>
public static class ModelSelector
{
    /// <summary>P-value driven backward elimination (hierarchy-safe, one term per iteration).</summary>
    public static ModelSelectionResult SelectByPValue(
        DesignMatrix design, double[] y, ModelSpec candidate, IReadOnlyList<string> factorNames, double alpha = 0.05)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var cur = EffectiveTerms(design, candidate);
        var dropped = new List<string>();
        while (cur.Count > 0)
        {
            var fit = RsmAnalyzer.Fit(design, y, new ModelSpec(candidate.FactorCount, cur, candidate.HasIntercept));
            var required = ModelHierarchy.RequiredSignatures(cur);
            int dropIdx = -1;
            // Starting at alpha means only a p-value strictly above alpha can be dropped. On a tie
            // the earlier term stays chosen.
            double worst = alpha;
            for (int i = 0; i < cur.Count; i++)
            {
                // Terms needed by a higher-order term still in the model are exempt from removal.
                // The required set is recomputed every pass as terms disappear.
                if (required.Contains(ModelHierarchy.TermSignature(cur[i]))) continue;
                var p = PartialFPValue(design, y, candidate, cur, i, fit);
                if (double.IsNaN(p) || p <= worst) continue;
                worst = p;
                dropIdx = i;
            }
            // Stops once no removable term is insignificant. NaN p-values, such as from a
            // saturated fit, never trigger a drop.
            if (dropIdx < 0) return BuildResult(design, y, candidate, cur, dropped, factorNames);
            dropped.Add(cur[dropIdx].Label(factorNames));
            cur.RemoveAt(dropIdx);
        }
        // Reached only if every term was eliminated.
        return BuildResult(design, y, candidate, cur, dropped, factorNames);
    }

    /// <summary>Backward elimination driven by AIC, BIC or (adjusted) R² improvement.</summary>
    public static ModelSelectionResult SelectByCriterion(
        DesignMatrix design, double[] y, ModelSpec candidate, IReadOnlyList<string> factorNames,
        ModelSelectionCriterion criterion)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        var cur = EffectiveTerms(design, candidate);
        var dropped = new List<string>();
        double bestScore = Criterion(RsmAnalyzer.Fit(design, y, new ModelSpec(candidate.FactorCount, cur, candidate.HasIntercept)), criterion);
        bool improved = true;
        // Stops at the first pass with no strict improvement, and never removes the last remaining
        // term.
        while (improved && cur.Count > 1)
        {
            improved = false;
            var required = ModelHierarchy.RequiredSignatures(cur);
            int bestCandIdx = -1;
            // Seeding with the current score means a removal must beat the existing model, not
            // just the other candidates.
            double bestCandScore = bestScore;
            for (int i = 0; i < cur.Count; i++)
            {
                if (required.Contains(ModelHierarchy.TermSignature(cur[i]))) continue;
                var candTerms = cur.Where((_, j) => j != i).ToList();
                double sc = Criterion(RsmAnalyzer.Fit(design, y, new ModelSpec(candidate.FactorCount, candTerms, candidate.HasIntercept)), criterion);
                if (IsBetter(sc, bestCandScore, criterion)) { bestCandScore = sc; bestCandIdx = i; }
            }
            if (bestCandIdx >= 0)
            {
                dropped.Add(cur[bestCandIdx].Label(factorNames));
                cur.RemoveAt(bestCandIdx);
                bestScore = bestCandScore;
                improved = true;
            }
        }
        return BuildResult(design, y, candidate, cur, dropped, factorNames);
    }

    /// <summary>
    /// Any criterion other than Aic or Bic, including RSquared, is scored by adjusted R².
    /// </summary>
    private static double Criterion(RsmModelFit fit, ModelSelectionCriterion c) => c switch
    {
        ModelSelectionCriterion.Aic => fit.Aic,
        ModelSelectionCriterion.Bic => fit.Bic,
        _ => fit.AdjustedRSquared,
    };

    /// <summary>
    /// RSquared is maximized, and every other criterion is minimized.
    /// </summary>
    private static bool IsBetter(double candidate, double current, ModelSelectionCriterion c) =>
        c == ModelSelectionCriterion.RSquared ? candidate > current : candidate < current;

    private static ModelSelectionResult BuildResult(
        DesignMatrix design, double[] y, ModelSpec candidate, List<ModelTerm> terms, List<string> dropped,
        IReadOnlyList<string> factorNames)
    {
        var final = new ModelSpec(candidate.FactorCount, terms, candidate.HasIntercept);
        var fit = RsmAnalyzer.Fit(design, y, final);
        var required = ModelHierarchy.RequiredSignatures(terms);
        var rows = new List<ModelTermInfo>();
        for (int i = 0; i < terms.Count; i++)
        {
            // P-values are recomputed against the final fit, so they reflect the reduced model
            // rather than the candidate.
            var p = PartialFPValue(design, y, final, terms, i, fit);
            rows.Add(new ModelTermInfo(terms[i].Label(factorNames), p, required.Contains(ModelHierarchy.TermSignature(terms[i]))));
        }
        return new ModelSelectionResult(final, rows, dropped, ModelHierarchy.MissingParents(terms, factorNames), fit.AdjustedRSquared, fit.Aic, fit.Bic);
    }

    /// <summary>Effective (non-aliased) terms of a candidate, kept in order.</summary>
    private static List<ModelTerm> EffectiveTerms(DesignMatrix design, ModelSpec candidate)
    {
        var eff = new List<ModelTerm>();
        // The intercept, when present, counts as one parameter already taken.
        int rank = candidate.HasIntercept ? 1 : 0;
        foreach (var t in candidate.Terms)
        {
            var spec = new List<ModelTerm>(eff) { t };
            var enc = new ModelMatrixEncoder(new ModelSpec(candidate.FactorCount, spec, candidate.HasIntercept), design.Factors);
            // A term is kept only if adding it to the terms kept so far raises the encoder's
            // parameter count. Candidate order therefore decides which of two overlapping terms
            // survives.
            if (enc.ParameterCount > rank) { eff.Add(t); rank = enc.ParameterCount; }
        }
        return eff;
    }

    /// <summary>Partial F-test p-value of dropping <paramref name="terms">terms[dropIndex]</paramref>, relative to <paramref name="fullFit"/>.</summary>
    private static double PartialFPValue(
        DesignMatrix design, double[] y, ModelSpec candidate, IReadOnlyList<ModelTerm> terms, int dropIndex, RsmModelFit fullFit)
    {
        double fullSsr = fullFit.Anova.SsResidual;
        int fullDfr = fullFit.Anova.DfResidual;
        int pFull = fullFit.Coefficients.Count;
        // With no residual degrees of freedom or a near-zero residual sum of squares, the F
        // denominator is meaningless, so NaN is returned.
        if (fullDfr < 1 || fullSsr <= 1e-12) return double.NaN;
        var redTerms = terms.Where((_, j) => j != dropIndex).ToList();
        double redSsr;
        int pRed;
        // Dropping the only term leaves the intercept-only model (or nothing), whose residual sum
        // of squares is taken as the total sum of squares.
        if (redTerms.Count == 0)
        {
            redSsr = fullFit.Anova.SsTotal;
            pRed = candidate.HasIntercept ? 1 : 0;
        }
        else
        {
            var redFit = RsmAnalyzer.Fit(design, y, new ModelSpec(candidate.FactorCount, redTerms, candidate.HasIntercept));
            redSsr = redFit.Anova.SsResidual;
            pRed = redFit.Coefficients.Count;
        }
        int numDf = pFull - pRed;
        if (numDf < 1) return double.NaN;
        // Example: reduced SSR 12, full SSR 8, numDf 1, residual df 4 gives (4/1)/(8/4) = 2.
        double f = (redSsr - fullSsr) / numDf / (fullSsr / fullDfr);
        // A non-positive F means dropping the term did not raise the residual sum of squares, so p
        // is reported as 1.
        if (double.IsNaN(f) || f <= 0) return 1.0;
        // Upper-tail probability of F with (numDf, residual df) degrees of freedom.
        return 1.0 - new FisherSnedecor(numDf, fullDfr).CumulativeDistribution(f);
    }
}
