using ObtaRen.Core.Analysis;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Optimal;

/// <summary>Region moment matrix M = ∫ x_m x_mᵀ dx / ∫ dx over the design region (Atkinson §9.4).</summary>
public static class RegionMomentMatrix
{
    /// <summary>
    /// Hard hyper-cube [-1,1]^k moment matrix.
    /// For a power vector p the moment is ∏_i ½∫_{-1}^{1} x_i^{p_i} dx = ∏_i [p_i odd ? 0 : 1/(p_i + 1)].
    /// </summary>
    public static double[,] HyperCube(ModelSpec spec)
    {
        // Each entry is a per-factor exponent vector, in the same order as the model's parameter
        // columns, so row/column i of M matches parameter i.
        var powers = ParameterPowers(spec);
        var p = powers.Count;
        var k = spec.FactorCount;
        var M = new double[p, p];

        for (var i = 0; i < p; i++)
        {
            for (var j = i; j < p; j++)
            {
                double product = 1.0;
                for (var f = 0; f < k; f++)
                {
                    // The entry for a pair of parameters uses the summed exponents, because
                    // x_i·x_j multiplies the monomials. Example: x1 with x1² gives power 3, which
                    // is odd, so the entry is 0.
                    var power = powers[i][f] + powers[j][f];
                    product *= UniformMoment(power);
                    // Once any factor contributes an odd power the product stays zero, so the
                    // remaining factors are skipped.
                    if (product == 0) break;
                }

                M[i, j] = product;
                M[j, i] = product;
            }
        }

        return M;
    }

    /// <summary>
    /// Monte-Carlo moment matrix from evenly-swept feasible points (Atkinson §9.4.2): M_MC = Σ x x' / N_T.
    /// </summary>
    public static double[,] MonteCarlo(ModelSpec spec, IReadOnlyList<double[]> feasiblePoints)
    {
        var p = spec.ParameterCount;
        var M = new double[p, p];
        // With no sample points the exact [-1,1]^k matrix is returned, which avoids dividing by
        // zero below.
        if (feasiblePoints.Count == 0) return HyperCube(spec);

        foreach (var row in feasiblePoints)
        {
            var expanded = spec.Expand(row);
            for (var i = 0; i < p; i++)
                for (var j = i; j < p; j++)
                    M[i, j] += expanded[i] * expanded[j];
        }

        // Only the upper triangle is accumulated; the scaling pass below mirrors each entry into
        // the lower triangle.
        var invCount = 1.0 / feasiblePoints.Count;
        for (var i = 0; i < p; i++)
            for (var j = i; j < p; j++)
            {
                M[i, j] *= invCount;
                M[j, i] = M[i, j];
            }

        return M;
    }

    /// <summary>Monte-Carlo moment matrix using an encoder to expand natural points.</summary>
    public static double[,] MonteCarlo(ModelMatrixEncoder encoder, IReadOnlyList<double[]> feasiblePoints)
    {
        var p = encoder.ParameterCount;
        var M = new double[p, p];
        // This overload has no cube fallback: an empty sample yields an all-zero p×p matrix.
        if (feasiblePoints.Count == 0) return M;

        foreach (var row in feasiblePoints)
        {
            var expanded = encoder.Expand(row);
            for (var i = 0; i < p; i++)
                for (var j = i; j < p; j++)
                    M[i, j] += expanded[i] * expanded[j];
        }

        var invCount = 1.0 / feasiblePoints.Count;
        for (var i = 0; i < p; i++)
            for (var j = i; j < p; j++)
            {
                M[i, j] *= invCount;
                M[j, i] = M[i, j];
            }

        return M;
    }

    /// <summary>½∫_{-1}^{1} x^n dx = 1/(n+1) for n even, 0 for n odd.</summary>
    private static double UniformMoment(int power)
    {
        if (power % 2 != 0) return 0.0;
        // Example: power 2 gives 1/3 and power 4 gives 1/5; power 0 gives 1, so the intercept's
        // diagonal entry is 1.
        return 1.0 / (power + 1);
    }

    /// <summary>Per-parameter list of factor exponent vectors for the hypercube moment matrix.</summary>
    private static List<int[]> ParameterPowers(ModelSpec spec)
    {
        var list = new List<int[]>(spec.ParameterCount);
        if (spec.HasIntercept) list.Add(new int[spec.FactorCount]);
        foreach (var term in spec.Terms)
        {
            var powers = new int[spec.FactorCount];
            foreach (var (f, p) in term.Powers) powers[f] = p;
            list.Add(powers);
        }
        return list;
    }
}
