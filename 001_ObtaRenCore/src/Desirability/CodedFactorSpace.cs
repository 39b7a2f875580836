using ObtaRen.Core.Factors;

namespace ObtaRen.Core.Desirability;

/// <summary>Shared coded-factor-space helpers over the criteria-search candidate grid.</summary>
internal static class CodedFactorSpace
{
    /// <summary>The coded levels of one factor on the criteria-search candidate grid: the discrete axis
    /// for a categorical factor, an even grid over [CodedMin, CodedMax] for a continuous one.</summary>
    public static double[] Levels(Factor factor, int continuousLevels)
    {
        if (!factor.IsDiscreteAxis)
        {
            return EvenGrid(factor, continuousLevels);
        }

        var cand = factor.CandidateCodedLevels(continuousLevels);
        return [.. cand];
    }

    /// <summary>An even n-level grid (at least two levels) over a factor's coded interval.</summary>
    public static double[] EvenGrid(Factor factor, int n)
    {
        // Fewer than two levels would make the step divide by n − 1 = 0, so n is raised to at
        // least 2 and the grid always includes both ends.
        n = Math.Max(2, n);
        var v = new double[n];
        for (var k = 0; k < n; k++)
        {
            // Multiplying before dividing hits both ends exactly. For example, CodedMin −1,
            // CodedMax 1 and n = 5 give −1, −0.5, 0, 0.5, 1.
            v[k] = factor.CodedMin + ((factor.CodedMax - factor.CodedMin) * k) / (n - 1);
        }

        return v;
    }

    /// <summary>A uniform-random coded value: one of a discrete factor's two candidate levels, else uniform on
    /// [CodedMin, CodedMax].</summary>
    public static double RandomCoded(Factor factor, Random rng)
    {
        if (factor.IsDiscreteAxis)
        {
            var cand = factor.CandidateCodedLevels(2);
            // Each candidate level is equally likely, whatever its coded value.
            return cand[rng.Next(cand.Count)];
        }

        return factor.CodedMin + ((factor.CodedMax - factor.CodedMin) * rng.NextDouble());
    }

    /// <summary>Every combination of the discrete factors' two-level coded settings.</summary>
    public static IEnumerable<double[]> DiscreteCombinations(
        IReadOnlyList<Factor> factors, IReadOnlyList<int> discreteIndices)
    {
        var d = discreteIndices.Count;
        if (d == 0)
        {
            yield return []; // the empty assignment: the no-discrete-factor branch evaluates once
            yield break;
        }

        // The count of combinations is the product of the level counts, so d factors with two
        // levels each give 2^d arrays.
        double[][] levelSets = [.. discreteIndices.Select(i => factors[i].CandidateCodedLevels(2).ToArray())];
        var idx = new int[d];

        while (true)
        {
            // A new array is made for every yield, so callers may keep a combination without it
            // changing later.
            var combo = new double[d];
            for (var k = 0; k < d; k++)
            {
                combo[k] = levelSets[k][idx[k]];
            }

            yield return combo;

            // Odometer-style increment.
            var position = 0;
            while (position < d)
            {
                // The first index runs fastest. When an index reaches its set's length it returns
                // to 0 and carries into the next position.
                if (++idx[position] < levelSets[position].Length)
                {
                    break;
                }

                idx[position] = 0;
                position++;
            }

            // A carry out of the last position means every combination has been yielded.
            if (position == d)
            {
                break;
            }
        }
    }
}
