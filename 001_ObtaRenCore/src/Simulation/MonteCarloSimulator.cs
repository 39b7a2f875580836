/*
 * Turns fitted response models and per-factor input variation into Monte-Carlo draws, then
 * summarises them. Every public entry point goes through Simulate. For each draw, Simulate samples
 * a coded factor vector, evaluates each fit at that point and adds normal noise, giving one row of
 * draws per response. Run, RunDetailed and RunFull summarise each row with Summarize; the last two
 * also bin it with Histogram, and RunFull adds OverallDefect. RunTable and GridSimulateTable
 * transpose the rows into per-draw records, and the grid methods simulate each enumerated cell on
 * its own seed.
 */
namespace ObtaRen.Core.Simulation;

/// <summary>
/// Fitted model + a noise assumption: draws virtual responses and summarises their spread (MND).
/// </summary>
public static class MonteCarloSimulator
{
    /// <summary>
    /// Monte-Carlo the fitted responses: each draw samples factor variations + residual noise and evaluates the
    /// polynomial. Noise sd is the fit's own RMSE unless <see cref="FittedResponse.ResidualSd"/> overrides it.
    /// </summary>
    public static IReadOnlyList<ResponseSimStats> Run(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<FactorVariation> factorSettings,
        int nDraws,
        int seed)
    {
        // Item1 is indexed [response][draw], so samples[r] holds all nDraws values for response r;
        // the sampled coded settings in Item2 are not needed here.
        double[][] samples = Simulate(responses, factorSettings, nDraws, seed).Item1;
        List<ResponseSimStats> stats = new(responses.Count);
        for (int r = 0; r < responses.Count; r++)
        {
            stats.Add(Summarize(responses[r].Response, samples[r]));
        }
        return stats;
    }

    /// <summary>
    /// Raw Monte-Carlo samples for every draw (run × response), together with the sampled coded factor settings.
    /// </summary>
    public static SimulationTable RunTable(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<FactorVariation> factorSettings,
        int nDraws,
        int seed)
    {
        (double[][] resp, double[][] coded) = Simulate(responses, factorSettings, nDraws, seed);
        // Simulate returns responses as [response][draw], but the table wants one row per draw, so
        // the matrix is transposed; coded is already [draw][factor] and is passed on unchanged.
        double[][] transposedResp = new double[nDraws][];
        for (int i = 0; i < nDraws; i++)
        {
            transposedResp[i] = new double[responses.Count];
            for (int r = 0; r < responses.Count; r++)
            {
                transposedResp[i][r] = resp[r][i];
            }
        }
        // Names are collected in input order so they line up with the columns of coded and
        // transposedResp.
        string[] factorNames = new string[factorSettings.Count];
        for (int f = 0; f < factorSettings.Count; f++)
        {
            factorNames[f] = factorSettings[f].FactorName;
        }
        string[] responseNames = new string[responses.Count];
        for (int r = 0; r < responses.Count; r++)
        {
            responseNames[r] = responses[r].Response.Name;
        }
        return new SimulationTable(factorNames, responseNames, coded, transposedResp);
    }

    /// <summary>
    /// Monte-Carlo every draw, then summarise per response with the per-draw distribution (as a histogram of counts)
    /// and the min/max range.
    /// </summary>
    public static IReadOnlyList<ResponseSimDetail> RunDetailed(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<FactorVariation> factorSettings,
        int nDraws,
        int seed,
        int bins = 32)
    {
        // Simulate is seeded only by seed, so the same arguments give the same draws as Run and
        // the summary statistics agree between the two.
        double[][] samples = Simulate(responses, factorSettings, nDraws, seed).Item1;
        List<ResponseSimDetail> detail = new(responses.Count);
        for (int r = 0; r < responses.Count; r++)
        {
            // The Histogram call below raises any bins value under 4 to 4.
            ResponseSimStats stats = Summarize(responses[r].Response, samples[r]);
            (double[] centers, double[] densities, double min, double max) = Histogram(samples[r], Math.Max(4, bins));
            detail.Add(new ResponseSimDetail(stats, centers, densities, min, max));
        }
        return detail;
    }

    /// <summary>
    /// Monte-Carlo every draw and return the per-response distribution detail (histogram, min/max) together with the
    /// overall defect proportion — the fraction of draws where any response leaves its spec — computed in the same pass
    /// (no separate simulation).
    /// </summary>
    public static SimulationOutcome RunFull(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<FactorVariation> factorSettings,
        int nDraws,
        int seed,
        int bins = 32)
    {
        // One sample matrix feeds both the per-response detail and OverallDefect, so the defect
        // fraction describes exactly the draws that were summarised.
        double[][] samples = Simulate(responses, factorSettings, nDraws, seed).Item1;
        List<ResponseSimDetail> detail = new(responses.Count);
        for (int r = 0; r < responses.Count; r++)
        {
            ResponseSimStats stats = Summarize(responses[r].Response, samples[r]);
            (double[] centers, double[] densities, double min, double max) = Histogram(samples[r], Math.Max(4, bins));
            detail.Add(new ResponseSimDetail(stats, centers, densities, min, max));
        }
        return new SimulationOutcome(detail, OverallDefect(samples, responses));
    }

    /// <summary>
    /// Monte-Carlo the fitted responses at every gridded corner — the full factorial cross-product of the chosen levels
    /// across the chosen factors — and summarise each cell with its per-response statistics and the overall defect
    /// proportion. Each cell runs <paramref name="drawsPerCell"/> draws with a distinct, reproducible seed.
    /// </summary>
    public static GridSimulationResult GridSimulate(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<GridFactor> factors,
        int drawsPerCell,
        int seed)
    {
        (string[] factorNames, string[] responseNames, List<(double[] Levels, FactorVariation[] Variations)> cells) = EnumerateGridCells(responses, factors);

        // Cells are simulated one at a time, so only one cell's samples are held at once.
        List<GridCell> result = new(cells.Count);
        for (int c = 0; c < cells.Count; c++)
        {
            (double[] levels, FactorVariation[] cellVariations) = cells[c];
            // Offsetting the seed by the cell index gives each cell its own reproducible stream;
            // GridSimulateTable uses the same offsets and the same cell order, so both produce
            // identical draws for identical arguments.
            double[][] cellSamples = Simulate(responses, cellVariations, drawsPerCell, seed + c).Item1;
            List<ResponseSimStats> stats = new(responses.Count);
            for (int r = 0; r < responses.Count; r++)
            {
                stats.Add(Summarize(responses[r].Response, cellSamples[r]));
            }
            result.Add(new GridCell(levels, stats, OverallDefect(cellSamples, responses)));
        }
        return new GridSimulationResult(factorNames, responseNames, result);
    }

    /// <summary>
    /// The corners' per-run draws — for the optional all-runs grid view (scatter, per-run min/max).
    /// </summary>
    public static GridSimulationTable GridSimulateTable(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<GridFactor> factors,
        int drawsPerCell,
        int seed)
    {
        (string[] factorNames, string[] responseNames, List<(double[] Levels, FactorVariation[] Variations)> cells) = EnumerateGridCells(responses, factors);

        List<GridCellDraws> result = new(cells.Count);
        for (int c = 0; c < cells.Count; c++)
        {
            (double[] levels, FactorVariation[] cellVariations) = cells[c];
            double[][] cellSamples = Simulate(responses, cellVariations, drawsPerCell, seed + c).Item1;
            // Each cell's [response][draw] matrix is transposed to [draw][response] rows, as
            // RunTable does for a single setting.
            double[][] draws = new double[drawsPerCell][];
            for (int d = 0; d < drawsPerCell; d++)
            {
                draws[d] = new double[responses.Count];
                for (int r = 0; r < responses.Count; r++)
                {
                    draws[d][r] = cellSamples[r][d];
                }
            }
            result.Add(new GridCellDraws(levels, draws));
        }
        return new GridSimulationTable(factorNames, responseNames, result);
    }

    /// <summary>
    /// Upper bound on the full factorial cell count, checked before any cell is built.
    /// </summary>
    private const int MaxGridCells = 4096;

    private static (string[] FactorNames, string[] ResponseNames, List<(double[] Levels, FactorVariation[] Variations)> Cells) EnumerateGridCells(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<GridFactor> factors)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(factors);
        if (factors.Count == 0)
        {
            throw new ArgumentException("At least one factor is required.", nameof(factors));
        }

        // Cap the cell count before allocating the cell list.
        long total = 1;
        // The running product is tested after every factor, so an oversized grid fails early; with
        // 3 levels per factor, 3^7 = 2187 passes but the eighth factor gives 6561 and throws.
        foreach (GridFactor f in factors)
        {
            if (f.Levels is null || f.Levels.Length == 0)
            {
                throw new ArgumentException($"Factor '{f.Name}' has no grid levels.", nameof(factors));
            }

            total *= f.Levels.Length;
            if (total > MaxGridCells)
            {
                throw new ArgumentException($"The grid has more than {MaxGridCells} cells; reduce the number of levels.", nameof(factors));
            }
        }

        string[] factorNames = new string[factors.Count];
        for (int f = 0; f < factors.Count; f++)
        {
            factorNames[f] = factors[f].Name;
        }
        string[] responseNames = new string[responses.Count];
        for (int r = 0; r < responses.Count; r++)
        {
            responseNames[r] = responses[r].Response.Name;
        }

        // The cast to int cannot overflow because total is at most MaxGridCells at this point.
        List<(double[] Levels, FactorVariation[] Variations)> cells = new((int)total);
        // idx holds one level index per factor and works like an odometer, enumerating every
        // combination exactly once.
        int[] idx = new int[factors.Count];
        for (int c = 0; c < total; c++)
        {
            double[] levels = new double[factors.Count];
            FactorVariation[] cellVariations = new FactorVariation[factors.Count];
            for (int f = 0; f < factors.Count; f++)
            {
                double level = factors[f].Levels[idx[f]];
                levels[f] = level;
                // The grid level becomes the nominal coded value, while spread and distribution
                // kind come from the factor itself, so each cell varies around its own corner.
                cellVariations[f] = new FactorVariation(factors[f].Name, level, factors[f].Spread, factors[f].Kind);
            }
            cells.Add((levels, cellVariations));

            // Increment the last factor's index first (row-major order).
            for (int f = factors.Count - 1; f >= 0; f--)
            {
                // The last factor advances first and carries into the previous one when it wraps;
                // with 2 and 3 levels the order is (0,0), (0,1), (0,2), (1,0), (1,1), (1,2).
                if (++idx[f] < factors[f].Levels.Length)
                {
                    break;
                }

                idx[f] = 0;
            }
        }

        return (factorNames, responseNames, cells);
    }

    /// <summary>
    /// Counts the share of draws in which at least one response falls outside its finite bounds,
    /// reading samples as [response][draw].
    /// </summary>
    private static double OverallDefect(double[][] samples, IReadOnlyList<FittedResponse> responses)
    {
        int nResponses = responses.Count;
        double[] lower = new double[nResponses];
        double[] upper = new double[nResponses];
        bool[] hasLo = new bool[nResponses];
        bool[] hasHi = new bool[nResponses];
        bool any = false;
        for (int r = 0; r < nResponses; r++)
        {
            lower[r] = responses[r].Response.LowerBound;
            upper[r] = responses[r].Response.UpperBound;
            // An infinite or NaN bound is treated as absent, so one-sided specs work.
            hasLo[r] = double.IsFinite(lower[r]);
            hasHi[r] = double.IsFinite(upper[r]);
            any |= hasLo[r] || hasHi[r];
        }

        // With no finite bound on any response there is no spec to violate, so NaN is returned
        // rather than 0.
        if (!any)
        {
            return double.NaN;
        }

        int n = samples.Length > 0 ? samples[0].Length : 0;
        int outside = 0;
        for (int i = 0; i < n; i++)
        {
            for (int r = 0; r < nResponses; r++)
            {
                double y = samples[r][i];
                if ((hasLo[r] && y < lower[r]) || (hasHi[r] && y > upper[r]))
                {
                    outside++;
                    // Stops at the first failing response so a draw is counted once, however many
                    // responses fail in it.
                    break;
                }
            }
        }

        return (double)outside / n;
    }

    /// <summary>Run all Monte-Carlo draws: evaluate the fitted responses and return the per-response × per-draw value
    /// matrices (predicted mean plus sampled noise). Shared by <see cref="Run"/> (summary stats) and
    /// <see cref="RunDetailed"/> (distributions) so the sampling logic stays in one place.</summary>
    private static (double[][] Responses, double[][] Coded) Simulate(
        IReadOnlyList<FittedResponse> responses,
        IReadOnlyList<FactorVariation> factorSettings,
        int nDraws,
        int seed)
    {
        ArgumentNullException.ThrowIfNull(responses);
        ArgumentNullException.ThrowIfNull(factorSettings);
        // Summarize divides the variance by n - 1, so fewer than two draws cannot yield a standard
        // deviation.
        if (nDraws < 2)
        {
            throw new ArgumentException("nDraws must be at least 2.", nameof(nDraws));
        }

        int nFactors = factorSettings.Count;
        // A single generator is shared by every factor and response in a fixed order, so changing
        // the loop order or the factor count changes all later draws for the same seed.
        System.Random rng = new(seed);
        double[][] responseSamples = new double[responses.Count][];
        for (int r = 0; r < responses.Count; r++)
        {
            responseSamples[r] = new double[nDraws];
        }
        double[][] codedSamples = new double[nDraws][];

        for (int d = 0; d < nDraws; d++)
        {
            double[] coded = new double[nFactors];
            for (int f = 0; f < nFactors; f++)
            {
                coded[f] = SampleCoded(factorSettings[f], rng);
            }
            codedSamples[d] = coded;

            for (int r = 0; r < responses.Count; r++)
            {
                double mean = responses[r].Fit.Predict(coded);
                // A supplied ResidualSd takes precedence; otherwise the fit's RMSE is used as the
                // noise level.
                double sd = responses[r].ResidualSd ?? responses[r].Fit.RootMeanSquareError;
                // With zero or negative sd no noise is added and no random number is consumed, so
                // later draws use different positions in the stream than they would with noise.
                double eps = sd > 0 ? MathNet.Numerics.Distributions.Normal.Sample(rng, 0.0, sd) : 0.0;
                responseSamples[r][d] = mean + eps;
            }
        }

        return (responseSamples, codedSamples);
    }

    /// <summary>Equal-width histogram of raw draws → (bin centers, bin counts, min, max).</summary>
    private static (double[] Centers, double[] Counts, double Min, double Max) Histogram(double[] samples, int bins)
    {
        // Single pass to find the sample range that the bins will span.
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        foreach (double v in samples)
        {
            if (v < min) { min = v; }
            if (v > max) { max = v; }
        }
        // A degenerate range, such as all draws equal, is widened to one unit so width stays
        // positive and every value falls into a bin.
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            max = min + 1;
        }
        // For example, min 0, max 10 and 4 bins give width 2.5 and centers 1.25, 3.75, 6.25 and
        // 8.75.
        double width = (max - min) / bins;
        double[] centers = new double[bins];
        double[] counts = new double[bins];
        for (int i = 0; i < bins; i++)
        {
            centers[i] = min + width * (i + 0.5);
        }
        foreach (double v in samples)
        {
            int idx = (int)((v - min) / width);
            // The maximum itself maps to index bins (10 / 2.5 = 4 in the example), so it is
            // clamped into the last bin.
            if (idx >= bins) { idx = bins - 1; }
            if (idx < 0) { idx = 0; }
            counts[idx]++;
        }
        return (centers, counts, min, max);
    }

    /// <summary>
    /// Normal adds a normal draw with sd Spread; Uniform adds (2u - 1) * Spread for u in [0, 1),
    /// giving an offset in [-Spread, Spread); any other kind keeps the nominal value.
    /// </summary>
    private static double SampleCoded(FactorVariation variation, System.Random rng) => variation.Kind switch
    {
        InputDistribution.Normal => variation.NominalCoded + (variation.Spread > 0 ? MathNet.Numerics.Distributions.Normal.Sample(rng, 0, variation.Spread) : 0),
        InputDistribution.Uniform => variation.NominalCoded + ((2 * rng.NextDouble()) - 1) * variation.Spread,
        _ => variation.NominalCoded,
    };

    /// <summary>
    /// Computes the sample mean, the n - 1 standard deviation, the 5th, 50th and 95th percentiles,
    /// the fraction of draws outside the spec limits, and Cpk for one response.
    /// </summary>
    private static ResponseSimStats Summarize(ObtaRen.Core.Responses.Response response, double[] samples)
    {
        int n = samples.Length;
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            sum += samples[i];
        }
        double mean = sum / n;

        double var = 0;
        for (int i = 0; i < n; i++)
        {
            double d = samples[i] - mean;
            var += d * d;
        }
        double sd = Math.Sqrt(var / (n - 1));

        // A copy is sorted so that samples keeps its draw order.
        double[] sorted = (double[])samples.Clone();
        double Quantile(double q)
        {
            // Linear interpolation between neighbouring order statistics; with n = 5 and q = 0.05,
            // pos = 0.2 and the result is sorted[0] + 0.2 * (sorted[1] - sorted[0]).
            double pos = q * (n - 1);
            int lo = (int)Math.Floor(pos), hi = (int)Math.Ceiling(pos);
            return lo == hi ? sorted[lo] : sorted[lo] + ((pos - lo) * (sorted[hi] - sorted[lo]));
        }
        // Quantile reads sorted only when it is called, which happens after this sort.
        Array.Sort(sorted);

        double lower = response.LowerBound;
        double upper = response.UpperBound;
        bool hasLower = double.IsFinite(lower);
        bool hasUpper = double.IsFinite(upper);
        int outside = 0;
        for (int i = 0; i < n; i++)
        {
            if ((hasLower && samples[i] < lower) || (hasUpper && samples[i] > upper))
            {
                outside++;
            }
        }
        // This value is the fraction of draws outside the limits, and it is NaN when the response
        // has no finite limit.
        double probOfSuccess = hasLower || hasUpper ? (double)outside / n : double.NaN;

        double cpk = double.NaN;
        // Cpk needs a positive spread and at least one limit; a missing side counts as +infinity
        // so the minimum falls to the other side.
        if (sd > 0 && (hasLower || hasUpper))
        {
            double cpkUpper = hasUpper ? (upper - mean) / (3.0 * sd) : double.PositiveInfinity;
            double cpkLower = hasLower ? (mean - lower) / (3.0 * sd) : double.PositiveInfinity;
            // For example, mean 10, sd 1, upper 13 and lower 8 give 1.0 and 0.667, so Cpk is
            // 0.667.
            cpk = Math.Min(cpkUpper, cpkLower);
        }

        return new ResponseSimStats(
            response.Name,
            mean,
            sd,
            Quantile(0.05),
            Quantile(0.5),
            Quantile(0.95),
            probOfSuccess,
            cpk);
    }
}
