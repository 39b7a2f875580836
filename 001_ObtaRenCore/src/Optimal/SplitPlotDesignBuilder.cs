using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Models;
using MathNet.Numerics.LinearAlgebra;

namespace ObtaRen.Core.Optimal;

/// <summary>
/// Outcome of <see cref="SplitPlotDesignBuilder.Build"/>.
/// </summary>
/// <param name="Design">All runs, coded, in whole-plot-major order; every run is <see cref="Design.RunKind.Interior"/>.</param>
/// <param name="WholePlot">1-based whole-plot id per run.</param>
/// <param name="Subplot">1-based subplot id per run, numbered globally across whole plots. In a two-stratum
/// design it equals the whole-plot id.</param>
/// <param name="NumStrata"><c>2</c> = split-plot, <c>3</c> = split-split-plot.</param>
/// <param name="Criterion">Criterion actually used: I when I was requested, otherwise D.</param>
/// <param name="DEfficiency">D-efficiency (%): 100·exp(log|M| / p) / N, or 0 when M is singular.</param>
/// <param name="LogDetInformation">log|M| of the information matrix, or −∞ when it is singular.</param>
/// <param name="IOptimalityValue">tr[M⁻¹B] with the region moment matrix B; NaN if M is singular.</param>
/// <param name="WholePlotCount">Number of whole plots.</param>
/// <param name="RunsPerWholePlot">Runs per whole plot (two-stratum with explicit sizes: their integer average).</param>
/// <param name="SubplotsPerWholePlot">Subplots per whole plot (two-stratum: the number of whole plots).</param>
/// <param name="RunsPerSubplot">Runs per subplot (two-stratum: the runs per whole plot).</param>
/// <param name="VarianceRatio">Whole-plot variance ratio used.</param>
/// <param name="VarianceRatioSubplot">Subplot variance ratio used (0 for two-stratum designs).</param>
/// <param name="Warnings">Messages about rank deficiency and unsupported criteria.</param>
public sealed record SplitPlotDesignResult(
    DesignMatrix Design,
    IReadOnlyList<int> WholePlot,
    IReadOnlyList<int> Subplot,
    int NumStrata,
    OptimalityCriterion Criterion,
    double DEfficiency,
    double LogDetInformation,
    double IOptimalityValue,
    int WholePlotCount,
    int RunsPerWholePlot,
    int SubplotsPerWholePlot,
    int RunsPerSubplot,
    double VarianceRatio,
    double VarianceRatioSubplot,
    IReadOnlyList<string> Warnings);

/// <summary>
/// Builds D- or I-optimal split-plot (two strata) and split-split-plot (three strata) designs by
/// multi-start coordinate exchange.
/// </summary>
/// <remarks>
/// <para><b>Two-stratum</b>: whole plots hold the hard-to-change factors (very hard-to-change ones when
/// present, otherwise hard-to-change ones), constant inside a whole plot; easy factors vary per run.</para>
///
/// <para><b>Three-stratum</b> (when both very hard-to-change and hard-to-change factors are present):
/// whole plots hold the very hard-to-change factors, subplots nested in the whole plots hold the
/// hard-to-change factors, and easy factors vary per run.</para>
/// </remarks>
public static class SplitPlotDesignBuilder
{
    /// <summary>
    /// Builds the design.
    /// </summary>
    /// <param name="factors">Factor definitions, one per model predictor column.</param>
    /// <param name="changeabilities">Per-factor changeability, aligned with <paramref name="factors"/>.</param>
    /// <param name="model">Model to fit.</param>
    /// <param name="options">Build options (plot sizes, restarts, seed, progress, cancellation, …).</param>
    /// <returns>A <see cref="SplitPlotDesignResult"/> with the coded design, stratum indices, and diagnostics.</returns>
    /// <exception cref="ArgumentException"><paramref name="changeabilities"/> length does not match <paramref name="factors"/>,
    /// a factor type is not supported, or no factor is hard to change.</exception>
    /// <exception cref="ArgumentNullException">A parameter is null.</exception>
    public static SplitPlotDesignResult Build(
        IReadOnlyList<Factor> factors,
        IReadOnlyList<Changeability> changeabilities,
        ModelSpec model,
        SplitPlotOptions options)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(changeabilities);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(options);
        if (changeabilities.Count != factors.Count)
        {
            throw new ArgumentException("changeabilities must align with factors.", nameof(changeabilities));
        }

        foreach (Factor factor in factors)
        {
            if (factor.Type is FactorType.Categorical or FactorType.Mixture)
            {
                throw new ArgumentException(
                    $"Split-plot designs currently support continuous/discrete factors only; '{factor.Name}' is {factor.Type}.",
                    nameof(factors));
            }
        }

        int k = factors.Count;
        int[] hardToChangeIdx = Enumerable.Range(0, k).Where(i => changeabilities[i] == Changeability.VeryHardToChange).ToArray();
        int[] midIdx = Enumerable.Range(0, k).Where(i => changeabilities[i] == Changeability.HardToChange).ToArray();
        int[] easyIdx = Enumerable.Range(0, k).Where(i => changeabilities[i] == Changeability.Easy).ToArray();
        if (hardToChangeIdx.Length + midIdx.Length == 0)
        {
            throw new ArgumentException(
                "A split-plot design needs at least one hard-to-change factor.", nameof(changeabilities));
        }

        // Negative variance ratios are treated as 0. The clamped values are the ones reported in
        // the result.
        double eta1 = Math.Max(0d, options.VarianceRatio);   // Whole-plot error ratio
        double eta2 = Math.Max(0d, options.VarianceRatioSubplot);   // Subplot error ratio

        int numStrata;
        int[] wholeIdx;       // factors constant within a whole plot
        int[] subplotIdx;     // factors constant within a subplot (three-stratum only)
        int[] runIdx;         // factors set per run
        int[] runWhole;       // per-run whole-plot index
        int[] runSub;         // per-run subplot index
        double[] wholeError;  // per-whole-plot weight on the whole-plot totals
        double nX;            // weight on the subplot totals (three-stratum only)
        int wholePlotCount, runsPerWholePlot, subplotsPerWholePlot, runsPerSubplot;

        // Three-stratum (split-split-plot) layout: needs both very hard-to-change and
        // hard-to-change factors.
        if (hardToChangeIdx.Length != 0 && midIdx.Length != 0)
        {
            numStrata = 3;
            wholeIdx = hardToChangeIdx;
            subplotIdx = midIdx;
            runIdx = easyIdx;

            // Fewer than 2 whole plots or subplots are raised to 2, so the whole-plot and subplot
            // factors get more than one setting.
            int a = Math.Max(2, options.WholePlots),
                s = Math.Max(2, options.SubplotsPerWholePlot),
                r = Math.Max(1, options.RunsPerSubplot);
            int n = a * s * r;
            runWhole = new int[n];
            runSub = new int[n];
            for (int i = 0; i < n; i++)
            {
                // Runs are laid out whole-plot-major. Example: with s = 2 and r = 3, run 7 is in
                // whole plot 7/6 = 1 and in global subplot 7/3 = 2.
                runWhole[i] = i / (s * r);
                runSub[i] = i / r;   // Global subplot index (WP-major, subplot-within-WP).
            }

            double subplotError0 = 1d + (r * eta2) + (s * r * eta1);
            double eSubplot = 1d + (r * eta2);
            // This is the subplot-block coefficient of V⁻¹, and it is zero or negative. With r = 2
            // and η2 = 1 it is ½·(⅓ − 1) = −⅓. When η2 = 0 it is exactly 0, so BuildInfo skips the
            // subplot outer products.
            nX = 1d / r * ((1d / eSubplot) - 1d);
            // This is the whole-plot-block coefficient of V⁻¹, the same for every whole plot
            // because all plots have equal size. With s = r = 2 and η1 = η2 = 1 it is ¼·(1/7 − ⅓)
            // = −1/21.
            wholeError = [.. Enumerable.Repeat((1d / (s * r)) * ((1d / subplotError0) - (1d / eSubplot)), a)];
            wholePlotCount = a;
            runsPerWholePlot = s * r;
            subplotsPerWholePlot = s;
            runsPerSubplot = r;
        }
        else
        {
            // Two-stratum (split-plot) layout. WholePlotSizes, when non-empty, overrides the
            // geometric sizing WholePlots × RunsPerWholePlot.
            numStrata = 2;
            // Very hard-to-change factors take precedence as the whole-plot factors.
            // Hard-to-change ones are used only when no very hard-to-change factor exists.
            wholeIdx = hardToChangeIdx.Length != 0 ? hardToChangeIdx : midIdx;
            subplotIdx = [];
            runIdx = easyIdx;
            // A two-stratum design has no subplot error, so the reported subplot ratio is forced
            // to 0 whatever was requested.
            eta2 = 0d;

            int[] sizes;
            if (options.WholePlotSizes is { Count: > 0 })
            {
                sizes = [.. options.WholePlotSizes.Select(x => Math.Max(1, x))];
            }
            else
            {
                // The two-stratum geometric layout also uses at least 2 whole plots. Explicit
                // sizes bypass this minimum, so a single explicit size is allowed.
                int a = Math.Max(2, options.WholePlots);
                sizes = [.. Enumerable.Repeat(Math.Max(1, options.RunsPerWholePlot), a)];
            }

            int n = sizes.Sum();
            runWhole = new int[n];
            runSub = new int[n];
            int cursor = 0;
            for (int plot = 0; plot < sizes.Length; plot++)
            {
                for (int j = 0; j < sizes[plot]; j++)
                {
                    runWhole[cursor] = plot;
                    // The subplot id reuses the whole-plot id, so nSub equals nWhole and the
                    // subplot totals equal the whole-plot totals. They add nothing because nX is
                    // 0.
                    runSub[cursor] = plot;    // Two-stratum: one subplot per whole plot.
                    cursor++;
                }
            }

            nX = 0d;
            // This is the compound-symmetry inverse for a whole plot of this size, −η/(1 +
            // size·η), so unequal sizes get their own weights. Example: size 4 and η = 1 give
            // −0.2. With η = 0 every weight is 0 and the design is scored as if fully randomized.
            wholeError = [.. sizes.Select(size => (-(eta1 / (1d + (size * eta1)))))];
            wholePlotCount = sizes.Length;
            // With explicit sizes this is the integer average, for example sizes 3, 4 and 4 report
            // 3. It describes the layout only and is not used in the scoring.
            runsPerWholePlot = sizes.Length != 0 ? n / sizes.Length : 0;
            subplotsPerWholePlot = sizes.Length;
            runsPerSubplot = runsPerWholePlot;
        }

        int nRuns = runWhole.Length, nWhole = wholeError.Length;
        // Subplot ids are dense and 0-based in both layouts, so the largest id + 1 is the subplot
        // count.
        int nSub = runSub.Length != 0 ? runSub.Max() + 1 : 0;
        int paramCount = model.ParameterCount;
        var warnings = new List<string>();
        // Too few runs only warns; the build still runs, and every score is then −∞.
        if (nRuns < paramCount)
        {
            warnings.Add($"{nRuns} runs is fewer than the {paramCount} model parameters; the design is rank-deficient.");
        }

        var candidateLevels = new double[factors.Count][];
        for (int i = 0; i < factors.Count; i++)
        {
            // Candidate levels are fixed once per factor and indexed by factor position. Every
            // random draw and exchange picks only from these grids.
            candidateLevels[i] = [.. factors[i].CandidateCodedLevels(options.GridLevels)];
        }

        // G is not supported for split-plot designs: fall back to D and surface a warning.
        if (options.Criterion == OptimalityCriterion.G)
        {
            warnings.Add(CoreMessages.Localized("Optimal.GNotSupportedSplitPlot"));
        }

        // G and any other criterion are built as D. Only a G request produces a warning.
        OptimalityCriterion effectiveCriterion = options.Criterion == OptimalityCriterion.I
            ? OptimalityCriterion.I
            : OptimalityCriterion.D;
        // The moment matrix is computed once and shared by all restarts and score evaluations. It
        // stays null under D, where Score never reads it.
        double[,]? criterionWeightMatrix = effectiveCriterion == OptimalityCriterion.I
            ? RegionMomentMatrix.HyperCube(model)
            : null;

        // Multi-start coordinate exchange.
        var rng = new Random(options.Seed);
        State? best = null;
        double bestScore = double.NegativeInfinity;
        int starts = options.RandomStarts;
        // With zero restarts the loop never runs and best stays null until the fallback below.
        for (int start = 0; start < starts; start++)
        {
            // Cancellation is checked before the progress callback, so a cancelled build reports
            // no further restart.
            options.CancellationToken.ThrowIfCancellationRequested();
            options.StartProgress?.Invoke(start, starts);
            // Every restart draws from the same generator, so a given seed reproduces the whole
            // sequence of starts and the chosen design.
            var state = NewState(nWhole, nSub, runWhole, runSub, k, wholeIdx, subplotIdx, runIdx, wholeError, nX, model, effectiveCriterion, criterionWeightMatrix, candidateLevels, rng);
            Improve(state, candidateLevels, options.MaxPasses, options.CancellationToken);
            double score = Score(BuildInfo(state), effectiveCriterion, criterionWeightMatrix);
            // The comparison is strict, so among equal scores the earliest restart wins. A restart
            // that scores −∞ is never kept.
            if (score > bestScore)
            {
                bestScore = score;
                best = state;
            }
        }

        // This fallback covers zero restarts or every restart being singular. The design is then a
        // random, unimproved start.
        best ??= NewState(nWhole, nSub, runWhole, runSub, k, wholeIdx, subplotIdx, runIdx, wholeError, nX, model, effectiveCriterion, criterionWeightMatrix, candidateLevels, rng);

        // Materialize.
        var coded = new double[nRuns, factors.Count];
        var roles = new RunKind[nRuns];
        var wp = new int[nRuns];
        var sp = new int[nRuns];
        var point = new double[factors.Count];
        for (int run = 0; run < nRuns; run++)
        {
            wp[run] = best.WholeOf(run) + 1;        // 1-based whole-plot id
            sp[run] = best.SubOf(run) + 1;          // 1-based subplot id (global across WPs)
            roles[run] = RunKind.Interior;          // All runs are interior.
            FillPoint(best, run, point);
            for (int i = 0; i < factors.Count; i++)
            {
                coded[run, i] = point[i];
            }
        }

        Matrix<double> info = BuildInfo(best);
        double logDet = LogDet(info);
        // D-efficiency is compared with an orthogonal design whose M = N·I, giving |M|^(1/p) = N
        // and 100 %. A singular M reports 0 instead of exp(−∞)/N.
        double dEff = double.IsNegativeInfinity(logDet) ? 0d : 100d * Math.Exp(logDet / paramCount) / nRuns;
        // The I-value is always reported, even for a D design. The moment matrix is then built
        // here only for the report.
        double[,] weightMatrix = criterionWeightMatrix ?? RegionMomentMatrix.HyperCube(model);
        double iValue = TraceInvB(info, weightMatrix);

        return new SplitPlotDesignResult(
            new DesignMatrix(factors, coded, roles),
            wp, sp, numStrata, effectiveCriterion,
            dEff, logDet, iValue,
            wholePlotCount, runsPerWholePlot, subplotsPerWholePlot, runsPerSubplot,
            eta1, eta2, warnings);
    }

    /// <summary>Seeds a fresh <see cref="State"/> with random level assignments per stratum.</summary>
    /// <param name="nWhole">Number of whole plots.</param>
    /// <param name="nSub">Number of subplots.</param>
    /// <param name="runWhole">Per-run whole-plot index (0-based).</param>
    /// <param name="runSub">Per-run subplot index (0-based).</param>
    /// <param name="k">Total factor count.</param>
    /// <param name="wholeIdx">Factor indices that vary per whole plot.</param>
    /// <param name="midIdx">Factor indices that vary per subplot.</param>
    /// <param name="subIdx">Factor indices that vary per run.</param>
    /// <param name="a0">Per-whole-plot weight on the whole-plot totals.</param>
    /// <param name="a1">Weight on the subplot totals (0 for two-stratum).</param>
    /// <param name="model">Model to fit.</param>
    /// <param name="criterion">D or I.</param>
    /// <param name="b">Region moment matrix for I, or null for D.</param>
    /// <param name="candidateLevels">Per-factor candidate coded levels.</param>
    /// <param name="rng">Random source.</param>
    private static State NewState(
        int nWhole, int nSub, int[] runWhole, int[] runSub, int k,
        int[] wholeIdx, int[] midIdx, int[] subIdx,
        double[] a0, double a1,
        ModelSpec model, OptimalityCriterion criterion, double[,]? b,
        double[][] candidateLevels, Random rng)
    {
        var state = new State
        {
            NWhole = nWhole,
            NSub = nSub,
            K = k,
            RunWhole = runWhole,
            RunSub = runSub,
            WholeIdx = wholeIdx,
            MidIdx = midIdx,
            SubIdx = subIdx,
            A0 = a0,
            A1 = a1,
            Model = model,
            Criterion = criterion,
            B = b,
        };
        state.WholeVals = new double[nWhole][];
        for (int wp = 0; wp < nWhole; wp++)
        {
            state.WholeVals[wp] = RandomLevels(wholeIdx, candidateLevels, rng);
        }

        state.MidVals = new double[nSub][];
        for (int sub = 0; sub < nSub; sub++)
        {
            state.MidVals[sub] = RandomLevels(midIdx, candidateLevels, rng);
        }

        // Per-run values have one row per run. MidVals has one row per subplot, and a row is empty
        // when its stratum has no factors.
        state.SubVals = new double[state.N][];
        for (int run = 0; run < state.N; run++)
        {
            state.SubVals[run] = RandomLevels(subIdx, candidateLevels, rng);
        }

        return state;
    }

    /// <summary>Picks one random candidate level for each of the selected factor indices.</summary>
    private static double[] RandomLevels(int[] idx, double[][] candidateLevels, Random rng)
    {
        var vals = new double[idx.Length];
        for (int j = 0; j < idx.Length; j++)
        {
            double[] levels = candidateLevels[idx[j]];
            vals[j] = levels[rng.Next(levels.Length)];
        }

        return vals;
    }

    /// <summary>Fills <paramref name="point"/> with the coded values for a given run.</summary>
    /// <param name="st">Current design state.</param>
    /// <param name="run">Run index.</param>
    /// <param name="point">Output vector (length k).</param>
    private static void FillPoint(State st, int run, double[] point)
    {
        // Each factor's value comes from the stratum that owns it. The three index sets partition
        // the factors, so every entry of point is written on every call.
        int wp = st.WholeOf(run), sub = st.SubOf(run);
        for (int v = 0; v < st.WholeIdx.Length; v++)
        {
            point[st.WholeIdx[v]] = st.WholeVals[wp][v];
        }

        for (int v = 0; v < st.MidIdx.Length; v++)
        {
            point[st.MidIdx[v]] = st.MidVals[sub][v];
        }

        for (int v = 0; v < st.SubIdx.Length; v++)
        {
            point[st.SubIdx[v]] = st.SubVals[run][v];
        }
    }

    /// <summary>Improves the state in place by one or more coordinate-exchange passes.</summary>
    private static void Improve(State st, double[][] candidateLevels, int maxPasses, CancellationToken ct)
    {
        // The running score carries across slots and passes, so each candidate is compared with
        // the design as it stands after earlier exchanges.
        double current = Score(BuildInfo(st), st.Criterion, st.B);
        for (int pass = 0; pass < maxPasses; pass++)
        {
            ct.ThrowIfCancellationRequested();
            bool improved = false;

            // Whole-plot variables: change one whole plot's level at a time.
            for (int wp = 0; wp < st.NWhole; wp++)
            {
                for (int v = 0; v < st.WholeIdx.Length; v++)
                {
                    // The lambdas capture wp and v; they run inside TryLevels before the loop
                    // advances, so they address the current slot. Changing one whole-plot level
                    // moves every run in that plot together, which keeps the factor constant
                    // within the plot.
                    current = TryLevels(st, candidateLevels[st.WholeIdx[v]], current, ref improved, () => st.WholeVals[wp][v], x => st.WholeVals[wp][v] = x);
                }
            }

            // Subplot variables: change one subplot's level at a time.
            for (int sub = 0; sub < st.NSub; sub++)
            {
                for (int v = 0; v < st.MidIdx.Length; v++)
                {
                    // Subplot factors are exchanged per global subplot, so all runs of that
                    // subplot keep one shared level.
                    current = TryLevels(st, candidateLevels[st.MidIdx[v]], current, ref improved, () => st.MidVals[sub][v], x => st.MidVals[sub][v] = x);
                }
            }

            // Per-run variables: change one run at a time.
            for (int run = 0; run < st.N; run++)
            {
                for (int v = 0; v < st.SubIdx.Length; v++)
                {
                    current = TryLevels(st, candidateLevels[st.SubIdx[v]], current, ref improved, () => st.SubVals[run][v], x => st.SubVals[run][v] = x);
                }
            }

            // The search stops at the first pass with no gain, a local optimum for
            // single-coordinate changes. A maxPasses of 0 or less leaves the random start
            // untouched.
            if (!improved)
            {
                break;
            }
        }
    }

    /// <summary>Evaluates every candidate level for one slot, keeping the best improving one.</summary>
    private static double TryLevels(
        State st, double[] levels, double current, ref bool improved, Func<double> get, Action<double> set)
    {
        // The level in place is kept unless a candidate beats the running best by more than 1e-12.
        // That margin stops rounding noise from causing endless swaps between equal designs.
        double keep = get(), best = current;
        double level = keep;
        foreach (double l in levels)
        {
            set(l);
            double score = Score(BuildInfo(st), st.Criterion, st.B);
            // Every candidate rebuilds M from scratch, so one pass costs about (number of slots ×
            // levels) full rebuilds of order N·p².
            if (score > best + 1e-12)
            {
                best = score;
                level = l;
            }
        }

        set(level);
        // The flag is set only for a gain over the score on entry, so a level change that merely
        // ties does not extend the search.
        if (best > current + 1e-12)
        {
            improved = true;
            return best;
        }

        return current;
    }

    /// <summary>
    /// Information matrix of the current design: Σ xxᵀ over the runs, plus the subplot totals'
    /// outer products weighted by <see cref="State.A1"/> and the whole-plot totals' outer products
    /// weighted by <see cref="State.A0"/>.
    /// </summary>
    /// <param name="st">Current design state.</param>
    /// <returns>Information matrix under the two- or three-stratum model.</returns>
    private static Matrix<double> BuildInfo(State st)
    {
        int p = st.Model.ParameterCount;
        var info = new double[p, p];
        var subTotals = new double[st.NSub][];
        var wholeTotals = new double[st.NWhole][];
        for (int sub = 0; sub < subTotals.Length; sub++)
        {
            subTotals[sub] = new double[p];
        }

        for (int plot = 0; plot < wholeTotals.Length; plot++)
        {
            wholeTotals[plot] = new double[p];
        }

        var point = new double[st.K];
        for (int run = 0; run < st.N; run++)
        {
            FillPoint(st, run, point);
            double[] x = st.Model.Expand(point);
            int wp = st.WholeOf(run);
            int sub = st.SubOf(run);
            for (int i = 0; i < p; i++)
            {
                subTotals[sub][i] += x[i];
                wholeTotals[wp][i] += x[i];
                for (int j = 0; j < p; j++)
                {
                    info[i, j] += x[i] * x[j];
                }
            }
        }

        // A zero weight adds nothing, so the outer products are skipped. This always happens in
        // two-stratum designs.
        if (st.A1 != 0d)
        {
            foreach (double[] total in subTotals)
            {
                AddOuter(info, total, st.A1);
            }
        }

        for (int plot = 0; plot < st.NWhole; plot++)
        {
            // The whole-plot weights are zero or negative, so these terms lower the information
            // carried by whole-plot factors relative to a completely randomized design.
            if (st.A0[plot] != 0d)
            {
                AddOuter(info, wholeTotals[plot], st.A0[plot]);
            }
        }

        return Matrix<double>.Build.DenseOfArray(info);
    }

    /// <summary>Adds scale·v·vᵀ to <paramref name="m"/> in place.</summary>
    private static void AddOuter(double[,] m, double[] v, double scale)
    {
        int n = v.Length;
        for (int i = 0; i < n; i++)
        {
            double si = scale * v[i];
            for (int j = 0; j < n; j++)
            {
                m[i, j] += si * v[j];
            }
        }
    }

    /// <summary>Criterion score: +log|info| for D, -tr(info⁻¹B) for I (higher is better). G falls back to D caller-side.</summary>
    private static double Score(Matrix<double> info, OptimalityCriterion criterion, double[,]? b)
    {
        if (criterion == OptimalityCriterion.I)
        {
            double trace = TraceInvB(info, b!);
            // A singular or non-finite I-value maps to −∞ so that any finite design outranks it.
            // The trace is negated because higher scores are better.
            return double.IsNaN(trace) || double.IsInfinity(trace) ? double.NegativeInfinity : -trace;
        }

        return LogDet(info);
    }

    /// <summary>log|M| via Cholesky, or -∞ if M is singular.</summary>
    private static double LogDet(Matrix<double> m)
    {
        try
        {
            // Cholesky needs M symmetric positive definite. A rank-deficient M either throws or
            // gives a non-finite log; both become −∞.
            double logDet = m.Cholesky().DeterminantLn;
            return double.IsNaN(logDet) || double.IsInfinity(logDet) ? double.NegativeInfinity : logDet;
        }
        catch
        {
            return double.NegativeInfinity;
        }
    }

    /// <summary>tr[m⁻¹·B] via Cholesky solve, or NaN if m is singular.</summary>
    private static double TraceInvB(Matrix<double> info, double[,] b)
    {
        try
        {
            int p = info.RowCount;
            // The inverse is formed by solving against the identity with the same factorization. A
            // failure, such as a singular M, turns into NaN.
            Matrix<double> invM = info.Cholesky().Solve(Matrix<double>.Build.DenseIdentity(p));
            double trace = 0d;
            for (int i = 0; i < p; i++)
            {
                for (int j = 0; j < p; j++)
                {
                    // This is tr(M⁻¹B) summed directly as Σᵢⱼ M⁻¹[i,j]·B[j,i], without forming the
                    // product matrix. B must be p × p and aligned with the model expansion.
                    trace += invM[i, j] * b[j, i];
                }
            }

            return trace;
        }
        catch
        {
            return double.NaN;
        }
    }

    /// <summary>In-place coordinate-exchange working state for split-plot / split-split-plot design building.</summary>
    private sealed class State
    {
        /// <summary>Number of runs (design size).</summary>
        public int N => RunWhole.Length;

        /// <summary>Per-run whole-plot index (0-based).</summary>
        public int WholeOf(int run) => RunWhole[run];

        /// <summary>Per-run subplot index (0-based).</summary>
        public int SubOf(int run) => RunSub[run];

        public int[] RunWhole = [];
        public int[] RunSub = [];
        public int NWhole;
        public int NSub;
        public int K;
        public int[] WholeIdx = [];
        public int[] MidIdx = [];
        public int[] SubIdx = [];
        public double[][] WholeVals = [];
        public double[][] MidVals = [];
        public double[][] SubVals = [];
        public double[] A0 = [];
        public double A1;
        public ModelSpec Model = null!;
        public OptimalityCriterion Criterion;
        public double[,]? B;
    }
}
