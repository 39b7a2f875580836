namespace Dortetro.Analysis.MultipleComparisons;

/// <summary>
/// Rank-1 lattice rule for quasi-Monte Carlo integration, built component by component (CBC), as in
/// the qmvt scheme: the sample count is rounded down to a prime N, and each generator component is
/// chosen in turn to minimise the weighted worst-case error of the lattice in the Korobov space.
/// </summary>
public static class CbcLattice
{
    /// <summary>
    /// Returns the lattice generator divided by N (<see cref="CbcLatticeResult.Q"/>, one entry per
    /// dimension) and N itself (<see cref="CbcLatticeResult.ActualNQmcSamples"/>).
    /// </summary>
    public static CbcLatticeResult GetLatticeResult(int dim, int n)
    {
        int nPrime = LargestPrimeAtMost(Math.Max(n, 2));
        var z = new int[dim];
        // Product over the chosen components of (1 + γ_j B2({k z_j / N})), for every lattice point k.
        var q = new double[nPrime];
        Array.Fill(q, 1.0);
        int half = Math.Max((nPrime - 1) / 2, 1);

        for (int s = 0; s < dim; s++)
        {
            // Weights 1, 1, 0.8, 0.64, ... as in the qmvt construction.
            double gamma = s == 0 ? 1.0 : Math.Pow(0.8, s - 1);
            int best = 1;
            if (s > 0)
            {
                double bestErr = double.PositiveInfinity;
                for (int cand = 1; cand <= half; cand++)
                {
                    double err = 0;
                    for (int k = 1; k < nPrime; k++)
                        err += q[k] * Bernoulli2((double)((long)k * cand % nPrime) / nPrime);
                    if (err < bestErr) { bestErr = err; best = cand; }
                }
            }
            z[s] = best;
            for (int k = 0; k < nPrime; k++)
                q[k] *= 1.0 + gamma * Bernoulli2((double)((long)k * best % nPrime) / nPrime);
        }

        return new CbcLatticeResult
        {
            Q = z.Select(v => (double)v / nPrime).ToArray(),
            ActualNQmcSamples = nPrime,
        };
    }

    /// <summary>Bernoulli polynomial B2(x) = x² − x + 1/6.</summary>
    private static double Bernoulli2(double x) => x * x - x + 1.0 / 6.0;

    private static int LargestPrimeAtMost(int n)
    {
        for (int c = n; c > 2; c--)
        {
            bool prime = c % 2 == 1;
            for (int d = 3; prime && (long)d * d <= c; d += 2)
                if (c % d == 0) prime = false;
            if (prime) return c;
        }
        return 2;
    }
}
