using System.Globalization;
using System.Text;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Report;

/// <summary>
/// Formats a fitted <c>RsmModelFit</c> as a regression equation. Two views:
/// <list type="bullet">
///   <item><description><see cref="Coded"/> — the fit as-is, terms named after the factors,
///   in the coded (−1..+1 / contrast) space.</description></item>
///   <item><description><see cref="Natural"/> — the same surface re-expressed in natural
///   units, if the model is purely continuous and polynomial. Returns
///   <c>null</c> when that substitution doesn't apply (categorical factors, terms that
///   aren't simple monomials, a coefficient count that doesn't match the model...), so the
///   caller can omit the natural block rather than print something wrong.</description></item>
/// </list>
/// </summary>
public static class ModelEquationFormatter
{
    /// <summary>The fitted model in its own (coded / contrast) units.</summary>
    public static string Coded(RsmModelFit fit, string responseName = "y", CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(fit);
        CultureInfo ci = culture ?? CultureInfo.InvariantCulture;
        var sb = new StringBuilder(responseName).Append(" =");
        bool first = true;
        foreach (RsmCoefficient c in fit.Coefficients)
        {
            // The intercept prints as a bare number; every other term carries its name as label.
            string? coefficientLabel = string.Equals(c.Term, "Intercept", StringComparison.OrdinalIgnoreCase) ? null : c.Term;
            AppendTerm(sb, c.Estimate, coefficientLabel, ref first, ci);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The same surface in natural units, or <c>null</c> when it can't be formed.
    /// Only formed for a pure-continuous model whose terms are simple monomials: each coded
    /// factor is an affine function of one natural factor (<c>x_i = (u_i − a_i)/r_i</c>),
    /// so every term expands exactly into natural-unit monomials.
    /// </summary>
    public static string? Natural(RsmModelFit fit, IReadOnlyList<Factor> factors,
        string responseName = "y", CultureInfo? culture = null)
    {
        ArgumentNullException.ThrowIfNull(fit);
        ArgumentNullException.ThrowIfNull(factors);
        CultureInfo ci = culture ?? CultureInfo.InvariantCulture;

        var model = fit.Encoder.Model;
        // Any of these mismatches would misalign coefficients with terms or factors, so nothing is
        // formed rather than a wrong equation.
        if (fit.Encoder.HasCategorical || factors.Count != model.FactorCount
            || factors.Any(f => f is not ContinuousFactor)
            || model.Terms.Any(t => !t.IsSimpleMonomial)
            || fit.Coefficients.Count != model.ParameterCount)
        {
            return null;
        }

        int k = model.FactorCount;
        // Coded x_i = (u_i − a_i) / r_i.
        var center = new double[k];
        var halfRange = new double[k];
        for (int i = 0; i < k; i++)
        {
            var cf = (ContinuousFactor)factors[i];
            // Example: Min 10, Max 30 gives centre 20 and half-range 10, so u = 30 codes to +1.
            center[i] = (cf.Max + cf.Min) / 2.0;
            halfRange[i] = (cf.Max - cf.Min) / 2.0;
        }

        // Accumulate Σ over monomials keyed by their power vector, so coefficients that land
        // on the same monomial (e.g. the constants of the intercept and of every expanded
        // term) merge instead of printing side by side.
        var collected = new Dictionary<string, (int[] Powers, double Coef)>(StringComparer.Ordinal);
        void Add(int[] powers, double coef)
        {
            string key = string.Join(",", powers);
            collected[key] = collected.TryGetValue(key, out var e) ? (powers, e.Coef + coef) : (powers, coef);
        }

        // With an intercept, coefficient 0 is the constant and term t uses coefficient t + 1.
        int p0 = model.HasIntercept ? 1 : 0;
        if (model.HasIntercept)
            Add(new int[k], fit.Coefficients[0].Estimate);

        for (int t = 0; t < model.Terms.Count; t++)
        {
            double beta = fit.Coefficients[p0 + t].Estimate;
            var monomials = new List<(int[] Powers, double Coef)> { (new int[k], beta) };
            // Each factor power multiplies out the monomials built so far, so an interaction
            // expands into a product of binomial sums.
            foreach ((int factor, int power) in model.Terms[t].Powers)
            {
                var expanded = new List<(int[] Powers, double Coef)>();
                foreach ((int[] monomial, double coef) in monomials)
                {
                    // (x)^power with x = (u − a)/r: write as Σ C(power,i)·u^i·(−a)^(power−i) / r^power.
                    double scale = Math.Pow(halfRange[factor], power);
                    for (int i = 0; i <= power; i++)
                    {
                        int[] next = (int[])monomial.Clone();
                        next[factor] += i;
                        // Example: x² with a = 20, r = 10 gives u²/100 − 0.4·u + 4.
                        double c = coef * Binomial(power, i) * Math.Pow(-center[factor], power - i) / scale;
                        expanded.Add((next, c));
                    }
                }
                monomials = expanded;
            }
            foreach ((int[] powers, double coef) in monomials)
                Add(powers, coef);
        }

        // Print in a stable order: by total degree, then by the index of the first factor
        // the monomial contains.
        var ordered = collected.Values
            .OrderBy(e => e.Powers.Sum())
            .ThenBy(e => Array.FindIndex(e.Powers, p => p > 0))
            .ToList();

        var sb = new StringBuilder(responseName).Append(" =");
        bool first = true;
        foreach ((int[] powers, double coef) in ordered)
        {
            // Only an exact zero is dropped; rounding residue near zero still prints.
            if (coef == 0.0)
                continue; // drop a term that landed exactly on zero
            AppendTerm(sb, coef, MonomialLabel(powers, factors), ref first, ci);
        }
        // When every term cancelled, print an explicit 0 so the right-hand side is not empty.
        if (first) sb.Append(" 0");
        return sb.ToString();
    }

    /// <summary>How a monomial is shown — <c>null</c> for the intercept (constant 1).</summary>
    private static string? MonomialLabel(int[] powers, IReadOnlyList<Factor> factors)
    {
        var parts = new List<string>();
        for (int i = 0; i < powers.Length; i++)
        {
            if (powers[i] == 1) parts.Add(factors[i].Name);
            else if (powers[i] > 1) parts.Add($"{factors[i].Name}^{powers[i]}");
        }
        // Middle dot joins factors, e.g. powers [2,1] on A and B gives "A^2·B".
        return parts.Count == 0 ? null : string.Join("·", parts);
    }

    private static void AppendTerm(StringBuilder sb, double value, string? label, ref bool first, CultureInfo ci)
    {
        // G6 prints at most six significant digits using the chosen culture's decimal separator.
        string magnitude = Math.Abs(value).ToString("G6", ci);
        if (first)
        {
            sb.Append(' ');
            // Only the leading term carries a bare minus; later signs become spaced operators.
            if (value < 0) sb.Append('-');
            first = false;
        }
        else
        {
            sb.Append(value < 0 ? " - " : " + ");
        }
        sb.Append(magnitude);
        if (label is not null)
            sb.Append('·').Append(label);
    }

    private static double Binomial(int n, int k)
    {
        double r = 1.0;
        for (int i = 0; i < k; i++)
            r = r * (n - i) / (i + 1);
        return r;
    }
}
