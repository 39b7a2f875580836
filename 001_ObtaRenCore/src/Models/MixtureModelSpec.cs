namespace ObtaRen.Core.Models;

/// <summary>
/// Builder for Scheffé mixture polynomial models over a vector of mixture
/// component proportions x_i ≥ 0 with Σ x_i = 1. The models carry no
/// intercept: the column of ones is the sum of the linear blending columns.
/// </summary>
public static class MixtureModelSpec
{
    /// <summary>
    /// Build a mixture polynomial. Names are X1..X_q by default.
    ///
    /// Every model holds the linear blending terms x_i; from
    /// <see cref="MixtureModel.Quadratic"/> on the binary blends x_i x_j, from
    /// <see cref="MixtureModel.SpecialCubic"/> on the ternary blends x_i x_j x_k,
    /// from <see cref="MixtureModel.FullCubic"/> on the terms x_i x_j (x_i − x_j),
    /// and from <see cref="MixtureModel.FourthOrderCornell"/> on the quaternary
    /// blends x_i x_j x_k x_l and the terms x_i x_j (x_i − x_j)².
    /// </summary>
    public static ModelSpec Build(int componentCount, MixtureModel model, IReadOnlyList<string>? componentNames = null)
    {
        // One component would be a constant proportion of 1, leaving nothing to blend.
        if (componentCount < 2)
        {
            throw new ArgumentException("A mixture needs at least two components.", nameof(componentCount));
        }
        var names = componentNames ?? DefaultNames(componentCount);
        if (names.Count != componentCount)
        {
            throw new ArgumentException("componentNames length must match componentCount.", nameof(componentNames));
        }

        int q = componentCount;
        var terms = new List<ModelTerm>();

        // Linear blending terms, one per component.
        for (int i = 0; i < q; i++)
        {
            terms.Add(new ModelTerm([(i, 1)]));
        }

        if (model >= MixtureModel.Quadratic)
        {
            for (int a = 0; a < q; a++)
            {
                for (int b = a + 1; b < q; b++)
                {
                    terms.Add(new ModelTerm([(a, 1), (b, 1)]));
                }
            }
        }
        if (model >= MixtureModel.SpecialCubic)
        {
            for (int a = 0; a < q; a++)
            {
                for (int b = a + 1; b < q; b++)
                {
                    for (int c = b + 1; c < q; c++)
                    {
                        terms.Add(new ModelTerm([(a, 1), (b, 1), (c, 1)]));
                    }
                }
            }
        }
        // Each pair adds x_a²x_b − x_a x_b², a composite labelled from the given names.
        if (model >= MixtureModel.FullCubic)
        {
            for (int a = 0; a < q; a++)
            {
                for (int b = a + 1; b < q; b++)
                {
                    var monomials = new[]
                    {
                        new ModelTerm.Monomial(1.0, [(a, 2), (b, 1)]),
                        new ModelTerm.Monomial(-1.0, [(a, 1), (b, 2)]),
                    };
                    // Labels are fixed from names here; a later rename does not change them.
                    terms.Add(new ModelTerm(
                        monomials,
                        $"{names[a]}·{names[b]}·({names[a]}-{names[b]})"));
                }
            }
        }

        // Fourth-order terms: the quaternary blends and x_a x_b (x_a − x_b)²
        // = x_a³x_b − 2 x_a²x_b² + x_a x_b³.
        if (model >= MixtureModel.FourthOrderCornell)
        {
            // The quaternary loops add nothing with fewer than four components, while the
            // squared-difference terms are still added.
            for (int a = 0; a < q; a++)
            {
                for (int b = a + 1; b < q; b++)
                {
                    for (int c = b + 1; c < q; c++)
                    {
                        for (int d = c + 1; d < q; d++)
                        {
                            terms.Add(new ModelTerm([(a, 1), (b, 1), (c, 1), (d, 1)]));
                        }
                    }
                }
            }

            for (int a = 0; a < q; a++)
            {
                for (int b = a + 1; b < q; b++)
                {
                    var monomials = new[]
                    {
                        new ModelTerm.Monomial(1.0, [(a, 3), (b, 1)]),
                        new ModelTerm.Monomial(-2.0, [(a, 2), (b, 2)]),
                        new ModelTerm.Monomial(1.0, [(a, 1), (b, 3)]),
                    };
                    terms.Add(new ModelTerm(
                        monomials,
                        $"{names[a]}·{names[b]}·({names[a]}-{names[b]})²"));
                }
            }
        }

        return new ModelSpec(q, terms, hasIntercept: false);
    }

    private static string[] DefaultNames(int q)
    {
        var names = new string[q];
        for (int i = 0; i < q; i++)
        {
            names[i] = "X" + (i + 1);
        }

        return names;
    }
}
