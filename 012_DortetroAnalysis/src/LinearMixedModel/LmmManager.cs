/*
 * Fits linear mixed models from column-wise input and fills an LmmResult with estimates, tests and
 * diagnostics. PerformLmm builds a reference-coded fixed-effect design, adds interaction columns
 * through BuildInteractionColumns, and then takes one of two routes. When a residual covariance
 * structure, a repeated factor and a subject column are all given, PerformMmrm fits a
 * repeated-measures model through MmrmSolver and returns early. Otherwise random-effect indicator
 * blocks are built, and LmmSolver fits them by REML or, for a non-identity link, as a GLMM. Every
 * later section reads the same design matrix X, the solver result and the column ranges recorded
 * while X was built, so those ranges must stay aligned with X's columns. Optional sections, each
 * switched by a flag on LmmParameter, add to the result, and several of them catch exceptions, log
 * them and leave their fields unset.
 */
namespace Dortetro.Analysis.LinearMixedModel;

using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

/// <summary>
/// The instance holds no fields; the only state is two static fields, a shared logger and a seed
/// counter that bootstrap replicates advance atomically, so calls on different instances share that
/// counter.
/// </summary>
public class LmmManager
{
    /// <summary>
    /// Every input column is indexed by row 0..N−1, where N is the response length, so each
    /// fixed-effect, random-effect and categorical array must have at least N entries. Cancellation
    /// is checked on entry, again before the MMRM fit, and by the bootstrap's parallel loop through
    /// its options.
    /// </summary>
    public LmmResult PerformLmm(
        LmmParameter parameter,
        CancellationToken cancellationToken = default)
    {
        // A token that is already cancelled throws here, before any column is read.
        cancellationToken.ThrowIfCancellationRequested();

        var result = new LmmResult();

        var y = parameter.NumericVector;
        // A null or zero-length response returns a result whose fields all keep their defaults; N
        // is not set in that case.
        if (y == null || y.Length == 0)
            return result;

        // N is the number of observations; the result records it, and PerformMmrm reads it back
        // from there.
        int N = y.Length;
        result.N = N;

        // Build design matrix
        var designNames = new List<string> { "Intercept" };
        // Column 0 is always the intercept, a column of ones. The EMM contrasts, BuildColumnMeta,
        // the APA text and the logging code all rely on index 0 and on the name "Intercept".
        var designCols = new List<double[]> { Enumerable.Repeat(1.0, N).ToArray() };
        // Each entry describes one model term: its name, the first design column it owns, how many
        // consecutive columns it owns and whether it is categorical. Type III tests,
        // likelihood-ratio tests, EMMs, model comparison and the MMRM contrasts all slice X by
        // these ranges.
        var fixedEffectRanges = new List<(string name, int start, int count, bool isCat)>();
        var categoricalLevels = new Dictionary<string, List<string>>();
        // Index of the next design column to append; it stays equal to designCols.Count while the
        // main effects are added.
        int colIdx = 1;

        for (int fi = 0; fi < parameter.FixedEffectColumnNames.Count; fi++)
        {
            string name = parameter.FixedEffectColumnNames[fi];
            if (parameter.FixedEffectIsCategorical[fi])
            {
                // Categorical and numeric data sit in two separate lists, so the index into
                // FixedEffectCatData is the number of categorical effects that come before fi. For
                // IsCategorical = [true, false, true], effect 2 reads FixedEffectCatData[1] and
                // effect 1 reads FixedEffectNumData[0].
                string[] catVals = parameter.FixedEffectCatData[parameter.FixedEffectIsCategorical.Take(fi).Count(c => c)];

                // Build level mapping
                var levels = new List<string>();
                // Levels are kept in order of first appearance, found by a linear search per row.
                // For the rows "b", "a", "b", "c" the levels are [b, a, c], so c becomes the
                // reference level and the indicator columns are named name[b] and name[a].
                for (int i = 0; i < N; i++)
                    if (!levels.Contains(catVals[i])) levels.Add(catVals[i]);
                // The level list is stored under the effect name; EMMs, the MMRM visit mapping and
                // the LS-mean contrasts read it back, and they depend on this exact order.
                categoricalLevels[name] = levels;

                int start = colIdx;
                // A single-level factor adds no columns, so its range records count 0.
                int count = levels.Count - 1;

                // Reference coding: last level = reference, others = 0/1 indicators
                for (int li = 0; li < levels.Count - 1; li++)
                {
                    // Indicator names follow the pattern name[level]; the MMRM interaction names
                    // are built from these strings.
                    designNames.Add(name + $"[{levels[li]}]");
                    var col = new double[N];
                    for (int i = 0; i < N; i++)
                        col[i] = catVals[i] == levels[li] ? 1.0 : 0.0;
                    designCols.Add(col);
                    colIdx++;
                }
                // The range is recorded even when count is 0, so later loops can meet a term that
                // owns no columns.
                fixedEffectRanges.Add((name, start, count, true));
            }
            else
            {
                // Same counting as for categorical data, but counting the numeric effects that
                // come before fi.
                double[] numVals = parameter.FixedEffectNumData[parameter.FixedEffectIsCategorical.Take(fi).Count(c => !c)];
                designNames.Add(name);
                // The input array is added as it is; the centering step later swaps the list entry
                // for a new array and never writes into this one.
                designCols.Add(numVals);
                // A numeric effect owns exactly one column.
                fixedEffectRanges.Add((name, colIdx, 1, false));
                colIdx++;
            }
        }

        // Add interaction columns (element-wise products of fixed-effect columns)
        var interactionComposition = BuildInteractionColumns(
            parameter, N, designCols, designNames, fixedEffectRanges, result);

        // n is the number of fixed-effect columns, including the intercept and interaction
        // columns; cluster-mean centering appends between columns and resets it.
        int n = designCols.Count;
        // X is copied column by column into a dense N × n matrix. designCols stays in use because
        // the centering step edits it and rebuilds X from it.
        var X = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(N, n);
        for (int j = 0; j < n; j++)
            for (int i = 0; i < N; i++)
                X[i, j] = designCols[j][i];

        // This count is set again if centering widens the design.
        result.NumFixedParams = n;

        // ---- MMRM: residual covariance structure over repeated measures ----
        var mmrmStructure = MmrmSolver.ParseStructure(parameter.CovarianceStructure);
        // The repeated-measures route needs all three: a structure name that ParseStructure
        // accepts, a repeated factor name and at least one random-effect column, whose first
        // column identifies subjects.
        if (mmrmStructure != null
            && !string.IsNullOrWhiteSpace(parameter.RepeatedMeasuresFactor)
            && parameter.RandomEffectData?.Count > 0)
        {
            // The same result object is passed in. A null return means the MMRM route was refused,
            // and its reason may already be in ValidationWarnings; the random-effects route below
            // then continues on that object.
            var mmrmResult = PerformMmrm(parameter, result, X, designNames, fixedEffectRanges,
                categoricalLevels, interactionComposition, mmrmStructure.Value, cancellationToken);
            if (mmrmResult != null)
                return mmrmResult;
        }

        // ---- Random effect design matrices ----
        var ZBlocks = new List<MathNet.Numerics.LinearAlgebra.Matrix<double>>();
        // randomLevels[r] holds the level labels of block r in the column order of ZBlocks[r].
        // BLUPs, conditional predictions and the bootstrap map labels to columns through it.
        var randomLevels = new List<List<string>>();

        // Optionally perform cluster mean centering
        var centeredFixedEffectCols = new List<string>();
        // Centring uses the first random-effect column as the cluster. The raw column is
        // replaced by its within part and the between column is appended at the end.
        if (parameter.UseClusterMeanCentering && parameter.RandomEffectData?.Count > 0)
        {
            // Compute cluster means for each fixed effect numeric variable
            string[] clusterVar = parameter.RandomEffectData[0]; // first random effect defines clusters
            // Position in FixedEffectNumData; it advances only for numeric effects, so it follows
            // the numeric-only list.
            int fixedNumIdx = 0;
            for (int fi = 0; fi < parameter.FixedEffectColumnNames.Count; fi++)
            {
                if (parameter.FixedEffectIsCategorical[fi]) continue;
                var numVals = parameter.FixedEffectNumData[fixedNumIdx++];

                // Compute cluster means
                var clusterMeans = new Dictionary<string, double>();
                var clusterCounts = new Dictionary<string, int>();
                // One pass sums the values and counts the rows per cluster; the means are divided
                // out afterwards.
                for (int i = 0; i < N; i++)
                {
                    var cl = clusterVar[i];
                    if (!clusterMeans.ContainsKey(cl))
                    {
                        clusterMeans[cl] = 0;
                        clusterCounts[cl] = 0;
                    }
                    clusterMeans[cl] += numVals[i];
                    clusterCounts[cl]++;
                }
                var meanMap = new Dictionary<string, double>();
                foreach (var kv in clusterMeans)
                    meanMap[kv.Key] = kv.Value / clusterCounts[kv.Key];

                // Add two columns: within-cluster (centered) and between-cluster (mean)
                // This follows Raudenbush & Bryk decomposition
                var wSingle = new double[N]; // within-cluster effect (centered value)
                var bSingle = new double[N]; // between-cluster effect (cluster mean)
                for (int i = 0; i < N; i++)
                {
                    // For a cluster whose rows hold 2 and 4 the mean is 3, so the within values
                    // are −1 and +1 and both between values are 3.
                    double cm = meanMap[clusterVar[i]];
                    wSingle[i] = numVals[i] - cm;
                    bSingle[i] = cm;
                }

                string baseName = parameter.FixedEffectColumnNames[fi];
                // IndexOf finds the first design name equal to the effect name, which is its raw
                // numeric column. The effect's range in fixedEffectRanges therefore now covers the
                // within column, while the appended between column belongs to no range and is not
                // tested as a term.
                int rawIdx = designNames.IndexOf(baseName);
                designNames[rawIdx] = baseName + "_within";
                designNames.Add(baseName + "_between");
                designCols[rawIdx] = wSingle;
                designCols.Add(bSingle);
                // Remembered so the centered-effects section can find both coefficients by their
                // suffixed names.
                centeredFixedEffectCols.Add(baseName);
            }

            // Rebuild X with the expanded design
            n = designCols.Count;
            // X has to be rebuilt because the between columns widen it; every later section uses
            // this n.
            X = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(N, n);
            for (int j = 0; j < n; j++)
                for (int i = 0; i < N; i++)
                    X[i, j] = designCols[j][i];
            result.NumFixedParams = n;
        }

        // One indicator block per random-effect column: N rows, one column per distinct label, and
        // a single 1 in each row. The loop bound comes from RandomEffectColumnNames while the data
        // comes from RandomEffectData, so the two lists are indexed together.
        for (int reIdx = 0; reIdx < parameter.RandomEffectColumnNames.Count; reIdx++)
        {
            var reData = parameter.RandomEffectData[reIdx];
            var levels = new List<string>();
            for (int i = 0; i < N; i++)
                if (!levels.Contains(reData[i])) levels.Add(reData[i]);
            randomLevels.Add(levels);

            int numLevels = levels.Count;
            var Zi = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(N, numLevels);
            for (int i = 0; i < N; i++)
            {
                // IndexOf is a linear search, so building each block costs about N times its
                // number of levels.
                int lvl = levels.IndexOf(reData[i]);
                Zi[i, lvl] = 1;
            }
            ZBlocks.Add(Zi);
        }

        // Nested random effects: replace Z[0] with a crossed design treating
        // each (second_level × first_level) combination as an independent cell.
        if (parameter.NestedRandomEffects && parameter.RandomEffectColumnNames.Count >= 2)
        {
            // Nesting uses the first two random-effect columns; block 1, built above from the
            // second column, stays in place as its own grouping.
            var factor1 = parameter.RandomEffectData![0];
            var factor2 = parameter.RandomEffectData[1];

            var combinedLevels = new List<string>();
            for (int i = 0; i < N; i++)
            {
                // Each label joins the second column's value and the first column's value with a
                // colon, so a unit of the first column that appears under two different values of
                // the second becomes two levels. For second value s1 and first value c1 the label
                // is "s1:c1".
                string combo = factor2[i] + ":" + factor1[i];
                if (!combinedLevels.Contains(combo)) combinedLevels.Add(combo);
            }
            int combinedCount = combinedLevels.Count;

            var Zm2 = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(N, combinedCount);
            for (int i = 0; i < N; i++)
            {
                string combo = factor2[i] + ":" + factor1[i];
                int idx = combinedLevels.IndexOf(combo);
                Zm2[i, idx] = 1;
            }
            // Only block 0 and its labels are replaced. RandomEffectLabels rebuilds the same
            // labels wherever rows are matched to randomLevels[0].
            ZBlocks[0] = Zm2;
            randomLevels[0] = combinedLevels;
        }

        // ---- Random slopes: Z = [Z, Z0 * slope column] ----
        var randomSlopeCols = new List<MathNet.Numerics.LinearAlgebra.Matrix<double>>();
        if (parameter.IncludeRandomSlopes && !string.IsNullOrWhiteSpace(parameter.RandomSlopeColumnNames))
        {
            // Names are separated by commas; surrounding blanks are trimmed and empty entries
            // dropped.
            var slopeNames = parameter.RandomSlopeColumnNames.Split(',')
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();

            foreach (var slopeName in slopeNames)
            {
                // Find the matching fixed effect column
                int feIdx = 0;
                double[]? slopeVals = null;
                // feIdx counts numeric effects only, so it indexes FixedEffectNumData. Categorical
                // effects and unknown names never match, and an unmatched name is skipped without
                // a warning.
                for (int fi = 0; fi < parameter.FixedEffectColumnNames.Count; fi++)
                {
                    if (parameter.FixedEffectIsCategorical[fi]) continue;
                    if (parameter.FixedEffectColumnNames[fi] == slopeName)
                    {
                        slopeVals = parameter.FixedEffectNumData[feIdx];
                        break;
                    }
                    feIdx++;
                }

                if (slopeVals == null) continue;

                // Create a slope version of the random effect design matrix
                // Each observation gets Z_slope = X[i] for the slope variable
                if (ZBlocks.Count > 0)
                {
                    // Slopes always use block 0's grouping, which is the combined nested grouping
                    // when that option is on.
                    var baseZ = ZBlocks[0];
                    int baseLevels = baseZ.ColumnCount;
                    // The slope random effect uses the same grouping but with varying slope coefficients
                    var slopeZ = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(N, baseLevels);
                    // Each indicator entry is scaled by the row's slope value, so a row in level l
                    // puts its x into column l and zeros elsewhere.
                    for (int i = 0; i < N; i++)
                        for (int l = 0; l < baseLevels; l++)
                            slopeZ[i, l] = baseZ[i, l] * slopeVals[i];

                    // randomSlopeCols only counts slope blocks for the parameter counts and for
                    // the intercept-slope correlation.
                    randomSlopeCols.Add(slopeZ);

                    // Append as extra random effect block
                    ZBlocks.Add(slopeZ);
                }
            }
        }

        // Random columns are counted over all blocks, slope blocks included.
        result.NumRandomParams = ZBlocks.Sum(z => z.ColumnCount);

        // u is the response vector; the likelihood-ratio refits reuse it unchanged.
        var u = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(y);

        LmmSolverResult solverResult;
        // Any link other than empty or "Identity" takes the GLMM route; the link name is passed
        // through unchanged.
        if (!string.IsNullOrEmpty(parameter.LinkFunction) && parameter.LinkFunction != "Identity")
        {
            solverResult = LmmSolver.FitGLMM(X, ZBlocks, u, parameter.LinkFunction, 20, parameter.MaxIterations, parameter.Tolerance);
        }
        else
        {
            solverResult = LmmSolver.FitREML(X, ZBlocks, u, parameter.MaxIterations, parameter.Tolerance);
        }

        result.Converged = solverResult.Converged;
        if (!result.Converged)
            _logger.LogConvergenceFailed(solverResult.Iterations, double.NaN, parameter.Tolerance);
        result.Iterations = solverResult.Iterations;
        result.ResidualVariance = solverResult.ResidualVariance;
        // The standard deviation is taken directly from the solver's residual variance, so a
        // negative variance would give NaN here.
        result.ResidualStdDev = Math.Sqrt(solverResult.ResidualVariance);
        result.LogLikelihood = solverResult.LogLikelihood;
        result.REMLLogLikelihood = solverResult.REMLLogLikelihood;
        // Fitted values and residuals are copied to arrays. Either stays null if the solver
        // returns none, and a null residual array switches off the residual-based sections below.
        result.PredictedValues = solverResult.Fitted?.ToArray();
        result.Residuals = solverResult.Residuals?.ToArray();

        // Stage 2E.9 — residual autocorrelation
        // Rho is estimated from consecutive residuals in repeated-measures data
        if (parameter.CovarianceStructure != "Independent" && result.Residuals != null
            && parameter.RandomEffectData?.Count > 0)
        {
            // The first random-effect column is passed as the grouping within which consecutive
            // residuals are compared.
            var subjType = parameter.RandomEffectData[0];
            var rho = LmmSolver.ComputeResidualAutocorrelation(result.Residuals, subjType);
            result.ResidualRho = rho;
            result.CovarianceStructureUsed = parameter.CovarianceStructure;
        }
        else
        {
            // Without a non-independent structure, residuals or a grouping column, the result
            // reports "Independent".
            result.CovarianceStructureUsed = "Independent";
        }

        // ---- ML log-likelihood and metrics (Stage 0O / 0P) ----
        if (parameter.UseML)
        {
            // The ML figures reuse the solver's LogLikelihood rather than a separate ML fit.
            result.ML_LogLikelihood = solverResult.LogLikelihood;
            // Total params for ML: fixed (n) + random (k) + residual variance (1)
            int totalParams = n + parameter.RandomEffectColumnNames.Count + 1
                + (parameter.IncludeRandomSlopes ? randomSlopeCols.Count : 0);
            // With n = 4 fixed columns, one random effect and no slopes there are 6 parameters, so
            // AIC = −2·logLik + 12 and BIC = −2·logLik + 6·ln N.
            result.ML_AIC = -2.0 * result.ML_LogLikelihood + 2.0 * totalParams;
            result.ML_BIC = -2.0 * result.ML_LogLikelihood + Math.Log(N) * totalParams;
        }

        // ---- AIC/BIC with REML (Stage 0O) ----
        // AIC_REML = -2 * logLik + 2 * (number of fixed + random parameters)
        // BIC_REML = -2 * logLik + ln(n) * numParams
        int numParams = n + parameter.RandomEffectColumnNames.Count + 1 // fixed + random + residual
            + (parameter.IncludeRandomSlopes ? randomSlopeCols.Count : 0);
        // numParams counts every fixed column, one variance per named random effect, one per slope
        // block and the residual variance, the same total as the ML block.
        result.AIC = -2.0 * solverResult.LogLikelihood + 2.0 * numParams;
        result.BIC = -2.0 * solverResult.LogLikelihood + Math.Log(N) * numParams;

        // ---- Satterthwaite df (Stage 0I) ----
        double[]? satterthwaiteDfs = null;
        if (parameter.UseSatterthwaiteDf && solverResult.Beta != null && solverResult.BetaCov != null)
        {
            // The Satterthwaite values are computed only on request and only when the solver
            // supplied coefficients and their covariance; the array has one entry per fixed
            // column.
            satterthwaiteDfs = ComputeSatterthwaiteDf(X, ZBlocks, solverResult, N, n);
            result.SatterthwaiteDf = satterthwaiteDfs;
        }

        // ---- Kenward-Roger df approximation (Stage 2E.7) ----
        double[]? kenwardRogerDfs = null;
        // Kenward-Roger values are derived from the Satterthwaite values, so they exist only when
        // those do.
        if (satterthwaiteDfs != null
            && parameter.UseSatterthwaiteDf
            && solverResult.Beta != null
            && solverResult.BetaCov != null)
        {
            // KR df adjustment: multiply Satterthwaite df by a correction factor
            kenwardRogerDfs = new double[n];
            for (int i = 0; i < n; i++)
            {
                double t = satterthwaiteDfs[i]; // Satterthwaite df
                if (t > 2)
                {
                    // KR approximation: df_kr = df_satt * (2 * df_satt^2 / (2 * df_satt^2 - df_satt))
                    double tFactor = (2.0 * t * t) / (2.0 * t * t - t);
                    kenwardRogerDfs[i] = t * tFactor;
                }
                else
                {
                    kenwardRogerDfs[i] = t;
                }
            }
        }

        // ---- Fixed effects ----
        if (solverResult.Beta != null && solverResult.BetaCov != null)
        {
            // ConfidenceLevel is a percentage: 95 gives alpha 0.05 and a critical t at the 0.975
            // quantile.
            double alpha = 1.0 - parameter.ConfidenceLevel / 100.0;
            for (int i = 0; i < n; i++)
            {
                // A positive Satterthwaite value for this column is used when one exists;
                // otherwise the residual df N − n, floored at 1.
                double dfForI = satterthwaiteDfs != null && i < satterthwaiteDfs.Length && satterthwaiteDfs[i] > 0
                    ? satterthwaiteDfs[i] : Math.Max(N - n, 1);

                // The t distribution's df is floored at 1 again, so a fractional Satterthwaite
                // value below 1 does not reach the distribution.
                var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, Math.Max(dfForI, 1.0));
                double tCrit = tDist.InverseCumulativeDistribution(1 - alpha / 2);
                // A non-positive variance gives SE 0, t 0, p NaN and an interval of zero width
                // around the coefficient.
                double se = solverResult.BetaCov[i, i] > 0 ? Math.Sqrt(solverResult.BetaCov[i, i]) : 0;
                double tVal = se > 0 ? solverResult.Beta[i] / se : 0;
                double pVal = se > 0 ? 2 * (1 - tDist.CumulativeDistribution(Math.Abs(tVal))) : double.NaN;

                // Fixed effects are listed in design-column order under their design names,
                // interaction and centered columns included.
                var fx = new LmmFixedEffect
                {
                    Name = designNames[i],
                    Coefficient = solverResult.Beta[i],
                    StdError = se,
                    tStatistic = tVal,
                    PValue = pVal,
                    CILower = solverResult.Beta[i] - tCrit * se,
                    CIUpper = solverResult.Beta[i] + tCrit * se,
                    SatterthwaiteDf = dfForI,
                    KenwardRogerDf = kenwardRogerDfs != null && i < kenwardRogerDfs.Length
                        ? kenwardRogerDfs[i] : double.NaN
                };
                result.FixedEffects.Add(fx);
            }
        }

        // ---- Random effects ----
        for (int reIdx = 0; reIdx < parameter.RandomEffectColumnNames.Count; reIdx++)
        {
            // Variance component r is read at the same index as random-effect name r; components
            // of slope blocks that follow the named effects are not listed here.
            var re = new LmmRandomEffect
            {
                Name = parameter.RandomEffectColumnNames[reIdx],
                Variance = solverResult.VarianceComponents[reIdx],
                StdDev = Math.Sqrt(solverResult.VarianceComponents[reIdx]),
                NumLevels = randomLevels[reIdx].Count
            };
            result.RandomEffects.Add(re);
        }

        // ---- Random slope: compute random intercept-slope correlation (RISC) ----
        if (parameter.IncludeRandomSlopes && randomSlopeCols.Count > 0 && solverResult.BLUPs != null)
        {
            // Block 0's BLUPs are the random intercepts, and the first slope block sits directly
            // after all named intercept blocks, at index RandomEffectColumnNames.Count.
            if (solverResult.BLUPs.ContainsKey(0)) // Random intercept BLUPs
            {
                int interceptIdx = 0;
                int slopeIdx = parameter.RandomEffectColumnNames.Count; // slope BLUPs after all intercepts
                if (solverResult.BLUPs.TryGetValue(slopeIdx, out var slopeBlups))
                {
                    var interceptValues = solverResult.BLUPs[interceptIdx].ToArray();
                    var slopeValues = slopeBlups.ToArray();
                    // A Pearson correlation of the two BLUP vectors over their common length; at
                    // least three levels are needed, and a denominator at or below 1e-10 gives 0.
                    int numLevels = Math.Min(interceptValues.Length, slopeValues.Length);

                    if (numLevels > 2)
                    {
                        // Compute cross-product sum (numerator)
                        double meanInt = interceptValues.Take(numLevels).Average();
                        double meanSlope = slopeValues.Take(numLevels).Average();
                        double crossProd = 0, crossDenA = 0, crossDenB = 0;
                        for (int i = 0; i < numLevels; i++)
                        {
                            double diffInt = interceptValues[i] - meanInt;
                            double diffSlope = slopeValues[i] - meanSlope;
                            crossProd += diffInt * diffSlope;
                            crossDenA += diffInt * diffInt;
                            crossDenB += diffSlope * diffSlope;
                        }
                        double denom = Math.Sqrt(crossDenA * crossDenB);
                        result.RandomInterceptSlopeCorrelation = denom > 1e-10
                            ? crossProd / denom : 0.0;

                        // Compute the 2x2 random effect covariance matrix
                        // G = [Var_intercept, Cov; Cov, Var_slope]
                        var varIntercept = solverResult.VarianceComponents[interceptIdx];
                        // A slope variance missing from the component array is taken as 0, which
                        // also makes the covariance 0.
                        var varSlope = slopeIdx < solverResult.VarianceComponents.Length
                            ? solverResult.VarianceComponents[slopeIdx] : 0.0;
                        // The covariance is rebuilt from the BLUP correlation and the two variance
                        // components; for r = 0.5 and variances 4 and 1 it is 0.5·2·1 = 1.
                        var cov = result.RandomInterceptSlopeCorrelation * Math.Sqrt(varIntercept) * Math.Sqrt(varSlope);
                        result.RandomEffectCovarianceMatrix = new double[2, 2];
                        result.RandomEffectCovarianceMatrix[0, 0] = varIntercept;
                        result.RandomEffectCovarianceMatrix[0, 1] = cov;
                        result.RandomEffectCovarianceMatrix[1, 0] = cov;
                        result.RandomEffectCovarianceMatrix[1, 1] = varSlope;
                    }
                }
            }
        }

        // ---- ICC ----
        if (parameter.ShowICC)
        {
            // The total adds every variance component the solver returns to the residual variance.
            // With one component of 2 and a residual of 6 the total is 8, so the effect's ICC is
            // 0.25 and the residual share is 0.75.
            double totalVariance = solverResult.VarianceComponents.Sum() + solverResult.ResidualVariance;
            result.ICCTable = new List<(string, double, double)>();
            for (int reIdx = 0; reIdx < parameter.RandomEffectColumnNames.Count; reIdx++)
            {
                double icc = totalVariance > 0 ? solverResult.VarianceComponents[reIdx] / totalVariance : 0;
                // Both value slots hold the same ICC; the residual row puts NaN in the first slot
                // and its share in the second.
                result.ICCTable.Add((parameter.RandomEffectColumnNames[reIdx], icc, icc));
            }
            double iccResid = totalVariance > 0 ? solverResult.ResidualVariance / totalVariance : 0;
            result.ICCTable.Add(("Residual", double.NaN, iccResid));
        }

        // ---- R² (Nakagawa-Schielzeth) ----
        if (parameter.ShowR2 && solverResult.Beta != null)
        {
            // Compute fixed effect variance
            var fittedF = new double[N];
            // Fixed-only predictions X·β are formed row by row.
            for (int i = 0; i < N; i++)
            {
                double val = 0;
                for (int j = 0; j < n; j++)
                    val += X[i, j] * solverResult.Beta[j];
                fittedF[i] = val;
            }
            double meanFP = fittedF.Average();
            // The variance of the fixed predictions divides by N, not N − 1.
            double varFixed = fittedF.Select(v => (v - meanFP) * (v - meanFP)).Sum() / N;

            double varRandom = solverResult.VarianceComponents.Sum();
            double varResidual = solverResult.ResidualVariance;
            double varTotal = varFixed + varRandom + varResidual;

            // Marginal R² uses the fixed part alone, conditional R² adds the summed variance
            // components, and a non-positive total gives 0 for both.
            result.MarginalR2 = varTotal > 0 ? varFixed / varTotal : 0;
            result.ConditionalR2 = varTotal > 0 ? (varFixed + varRandom) / varTotal : 0;
        }

        // ---- BLUPs ----
        if (solverResult.BLUPs != null)
        {
            // Only the named random effects are mapped; level labels are paired with BLUP entries
            // by position, stopping at the shorter of the two lists.
            for (int reIdx = 0; reIdx < parameter.RandomEffectColumnNames.Count; reIdx++)
            {
                if (solverResult.BLUPs.ContainsKey(reIdx))
                {
                    var blups = solverResult.BLUPs[reIdx];
                    var levelMap = new Dictionary<string, double>();
                    for (int l = 0; l < randomLevels[reIdx].Count && l < blups.Count; l++)
                        levelMap[randomLevels[reIdx][l]] = blups[l];
                    result.BLUPs[parameter.RandomEffectColumnNames[reIdx]] = levelMap;
                }
            }
        }

        // ---- Conditional fitted values (fixed + random) ----
        if (solverResult.BLUPs != null && result.PredictedValues != null)
        {
            // Starts from the solver's fitted values and adds, for each row, the BLUP of that
            // row's level in every named random effect.
            result.ConditionalPredicted = new double[N];
            Array.Copy(result.PredictedValues, result.ConditionalPredicted, N);

            for (int reIdx = 0; reIdx < parameter.RandomEffectColumnNames.Count; reIdx++)
            {
                if (solverResult.BLUPs.ContainsKey(reIdx))
                {
                    var blups = solverResult.BLUPs[reIdx];
                    // For nested models, level 0 holds "outer:inner" keys, so the row labels are
                    // built the same way before the lookup.
                    var reData = RandomEffectLabels(parameter, reIdx);
                    for (int i = 0; i < N; i++)
                    {
                        int lvl = randomLevels[reIdx].IndexOf(reData[i]);
                        // A label that is not found, or a level index beyond the BLUP list, leaves
                        // the row unchanged for this effect.
                        if (lvl >= 0 && lvl < blups.Count)
                            result.ConditionalPredicted[i] += blups[lvl];
                    }
                }
            }
        }

        // ---- Cluster mean centering effects ----
        if (parameter.UseClusterMeanCentering && centeredFixedEffectCols.Count > 0
            && solverResult.Beta != null && solverResult.BetaCov != null)
        {
            // One entry per centered effect: its name, the within and between coefficients, and
            // their standard errors.
            result.CenteredEffects = new List<(string, double, double, double, double)>();
            for (int ci = 0; ci < centeredFixedEffectCols.Count; ci++)
            {
                string baseName = centeredFixedEffectCols[ci];
                string withinName = baseName + "_within";
                string betweenName = baseName + "_between";

                // Find corresponding coefficients
                int withinIdx = designNames.IndexOf(withinName);
                int betweenIdx = designNames.IndexOf(betweenName);

                // Both indices must exist and lie inside the coefficient vector, otherwise the
                // effect is skipped.
                if (withinIdx >= 0 && betweenIdx >= 0 && withinIdx < solverResult.Beta.Count && betweenIdx < solverResult.Beta.Count)
                {
                    double withinCoef = solverResult.Beta[withinIdx];
                    double betweenCoef = solverResult.Beta[betweenIdx];
                    // A non-positive variance entry gives SE 0, as in the fixed-effect table.
                    double withinSE = solverResult.BetaCov[withinIdx, withinIdx] > 0
                        ? Math.Sqrt(solverResult.BetaCov[withinIdx, withinIdx]) : 0;
                    double betweenSE = solverResult.BetaCov[betweenIdx, betweenIdx] > 0
                        ? Math.Sqrt(solverResult.BetaCov[betweenIdx, betweenIdx]) : 0;

                    result.CenteredEffects.Add((baseName, withinCoef, betweenCoef, withinSE, betweenSE));
                }
            }
        }

        // ---- Type III F-tests for fixed effects ----
        // Uses Wald-type F-statistic: F = β' (Cov_β)^{-1} β / df with Satterthwaite df
        if (parameter.PerformTypeIIITests && solverResult.Beta != null && solverResult.BetaCov != null)
        {
            foreach (var (name, start, count, isCat) in fixedEffectRanges)
            {
                // The denominator df starts at the residual df and is replaced by the mean of the
                // positive Satterthwaite values over the effect's columns; for column values 8 and
                // 12 it is 10.
                double denDf = Math.Max(N - n, 1); // default: residual df
                if (satterthwaiteDfs != null)
                {
                    // Use average Satterthwaite df across the effect's columns
                    double meanIndDf = 0;
                    int countInd = 0;
                    for (int ii = start; ii < start + count && ii < satterthwaiteDfs.Length; ii++)
                    {
                        if (satterthwaiteDfs[ii] > 0) { meanIndDf += satterthwaiteDfs[ii]; countInd++; }
                    }
                    if (countInd > 0) denDf = meanIndDf / countInd;
                }

                // Get the covariance submatrix for this effect
                var bi = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(count);
                // bi and ci are the effect's coefficients and their covariance block, taken from
                // the consecutive columns start to start + count − 1.
                var ci = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(count, count);
                for (int j = 0; j < count; j++)
                {
                    bi[j] = solverResult.Beta[start + j];
                    for (int k = 0; k < count; k++)
                        ci[j, k] = solverResult.BetaCov[start + j, start + k];
                }

                // F-statistic = Wald / numDf, Wald = β' C^{-1} β
                double F = 0;
                try
                {
                    var ciInv = ci.Inverse();
                    // If the block cannot be inverted the exception is logged and F stays 0, which
                    // later leaves p at 1.
                    F = ComputeFStatistic(bi.ToRowMatrix().Multiply(ciInv).Multiply(bi.ToColumnMatrix())[0, 0], count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "LmmManager error");
                }

                // P-value from F(numDf, denDf)
                double pF = 1.0;
                // A term with no columns or with F of 0 keeps p = 1.
                if (F > 0 && count > 0 && denDf > 0)
                {
                    try { pF = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(count, denDf).CumulativeDistribution(F); }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "LmmManager error");
                    }
                }

                // Df is the number of columns the term owns; factor indices are left empty.
                result.TypeIIIEffects.Add(new Dortetro.Analysis.TwoWayAnova.AnovaEffect
                {
                    FactorIndices = [], Name = name,
                    Df = count, F = F, PValue = pF
                });
            }
        }

        // ---- Likelihood Ratio Tests (LRT) ----
        // Uses the chi-squared distribution: LRT = -2*(logL_reduced - logL_full) ~ χ²(df)
        // Compares full model against models dropping one fixed effect at a time
        if (parameter.PerformLRTest && solverResult.Beta != null)
        {
            result.LRTests = new List<(string, double, int, double)>();
            foreach (var (name, start, count, isCat) in fixedEffectRanges)
            {
                try
                {
                    // Identify columns to keep (everything except this effect's columns)
                    var keepCols = new List<int>();
                    for (int i = 0; i < n; i++)
                    {
                        // Every column outside the effect's range is kept, including the
                        // intercept.
                        if (i < start || i >= start + count)
                            keepCols.Add(i);
                    }

                    // A model left with no columns is not refitted.
                    if (keepCols.Count < 1) continue;

                    // Build reduced design matrix
                    var XReduced = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(N, keepCols.Count);
                    for (int j = 0; j < keepCols.Count; j++)
                        for (int i = 0; i < N; i++)
                            XReduced[i, j] = X[i, keepCols[j]];

                    // Fit reduced model (REML)
                    var reducedResult = LmmSolver.FitREML(XReduced, ZBlocks, u,
                        parameter.MaxIterations, parameter.Tolerance);

                    // The reduced fit reuses the full model's random blocks and response; the
                    // statistic is twice the drop in log-likelihood, clamped at 0, with df equal
                    // to the number of removed columns.
                    double logLikRed = reducedResult.LogLikelihood;
                    double testStat = -2 * (logLikRed - solverResult.LogLikelihood);
                    testStat = Math.Max(testStat, 0);

                    int df = count;
                    double pLRT = 1.0;
                    if (testStat > 0 && df > 0)
                    {
                        // For a statistic of 3.84 on 1 df the p-value is about 0.05.
                        pLRT = 1 - new MathNet.Numerics.Distributions.ChiSquared(df).CumulativeDistribution(testStat);
                    }

                    result.LRTests.Add((name, testStat, df, pLRT));
                }
                catch (Exception ex)
                {
                    // A failing refit drops only that effect from the table.
                    _logger.LogError(ex, "LmmManager error");
                }
            }
        }

        // ---- Estimated Marginal Means (EMMs) ----
        if (parameter.ShowEMMs && solverResult.Beta != null && solverResult.BetaCov != null)
        {
            result.EMMs = new List<LmmEMM>();
            result.EMMPairwise = new List<LmmEMMPairwise>();
            var alpha = 1.0 - parameter.ConfidenceLevel / 100.0;

            foreach (var (name, start, count, isCat) in fixedEffectRanges)
            {
                // EMMs are produced only for categorical main effects; interaction terms are also
                // flagged categorical but have no entry in categoricalLevels, so they are skipped.
                if (!isCat || !categoricalLevels.ContainsKey(name)) continue;
                var levels = categoricalLevels[name];
                int numLevels = levels.Count;

                // For reference coding with intercept:
                // Last level (reference): contrast = [1, 0, 0, ..., 0]
                // Level i: contrast = [1, 0, ..., 1 (at start+i), ..., 0]
                double[] meansEst = new double[numLevels];
                double[] meansSE = new double[numLevels];
                var contrasts = new MathNet.Numerics.LinearAlgebra.Vector<double>[numLevels];

                for (int li = 0; li < numLevels; li++)
                {
                    // Each contrast weights the intercept and, for a non-reference level, that
                    // level's indicator; every other coefficient gets weight 0. For levels [b, a,
                    // c] with start 1, level a gives L[0] = 1 and L[2] = 1, while c gives only
                    // L[0] = 1.
                    var L = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n);
                    L[0] = 1.0; // intercept
                    if (li < numLevels - 1)
                    {
                        // The indicator column for this level
                        int idCol = start + li;
                        L[idCol] = 1.0;
                    }
                    contrasts[li] = L;

                    double est = L.DotProduct(solverResult.Beta);
                    var temp = solverResult.BetaCov.Multiply(L);
                    // The variance L'·Cov·L is clamped at 0 before the square root.
                    double var = L.DotProduct(temp);
                    double se = Math.Sqrt(Math.Max(var, 0));

                    meansEst[li] = est;
                    meansSE[li] = se;

                    // EMM intervals use the residual df N − n, floored at 1, not the Satterthwaite
                    // values.
                    double dfForEmm = Math.Max(N - n, 1);
                    var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, dfForEmm);
                    double tCrit = tDist.InverseCumulativeDistribution(1 - alpha / 2);

                    result.EMMs.Add(new LmmEMM
                    {
                        EffectName = name,
                        Level = levels[li],
                        Estimate = est,
                        SE = se,
                        CILower = est - tCrit * se,
                        CIUpper = est + tCrit * se
                    });
                }

                // Pairwise comparisons between EMMs: EMM(li) - EMM(lj)
                int numPairs = numLevels * (numLevels - 1) / 2;
                for (int li = 0; li < numLevels; li++)
                {
                    for (int lj = li + 1; lj < numLevels; lj++)
                    {
                        // The difference contrast is the difference of the two level contrasts, so
                        // its variance includes their covariance.
                        var diffL = contrasts[li] - contrasts[lj];
                        double diff = meansEst[li] - meansEst[lj];
                        var tempDiff = solverResult.BetaCov.Multiply(diffL);
                        double varDiff = diffL.DotProduct(tempDiff);
                        double seDiff = Math.Sqrt(Math.Max(varDiff, 0));
                        // A zero SE gives t 0 and a NaN p-value.
                        double tDiff = seDiff > 0 ? diff / seDiff : 0;
                        double dfDiff = Math.Max(N - n, 1);
                        var tDistDiff = new MathNet.Numerics.Distributions.StudentT(0, 1, dfDiff);
                        double pDiff = seDiff > 0 ? 2 * (1 - tDistDiff.CumulativeDistribution(Math.Abs(tDiff))) : double.NaN;
                        // Bonferroni multiplies by the number of pairs and caps at 1; with 3
                        // levels there are 3 pairs, so p = 0.02 becomes 0.06. A NaN p stays NaN.
                        pDiff = Math.Min(pDiff * numPairs, 1.0); // Bonferroni

                        result.EMMPairwise.Add(new LmmEMMPairwise
                        {
                            EffectName = name,
                            Level1 = levels[li],
                            Level2 = levels[lj],
                            Difference = diff,
                            SE = seDiff,
                            tStatistic = tDiff,
                            PValue = pDiff
                        });
                    }
                }
            }
        }

        // ---- Bootstrap Confidence Intervals for Variance Components ----
        if (parameter.PerformBootstrapCI && solverResult.Beta != null)
        {
            // At least 100 replicates run, whatever BootstrapSamples says.
            int B = Math.Max(parameter.BootstrapSamples, 100);
            int nRandom = parameter.RandomEffectColumnNames.Count;
            // One slot per replicate, each written only by its own iteration, so no locking is
            // needed; a failed replicate leaves null.
            var bootstrapVarCompSamples = new double[B][];
            // nRandom random effects + 1 residual = nRandom + 1 variance components

            var pPar = new System.Threading.Tasks.ParallelOptions { CancellationToken = cancellationToken };
            try
            {
                // Parametric bootstrap: each replicate simulates a response from the fitted values
                // plus fresh residual noise and fresh random-effect draws, then refits the model.
                System.Threading.Tasks.Parallel.For(0, B, pPar, b =>
                {
            // Interlocked.Increment gives each replicate its own seed. Because the counter is
            // static and never reset, repeated calls in one process draw different samples.
            var rng2 = new Random(System.Threading.Interlocked.Increment(ref _bootstrapSeed));

            // Simulate response from fitted model + random effects
            var simY = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(N);
            // Fixed effects contribution
            for (int i = 0; i < N; i++)
                simY[i] = solverResult.Fitted[i] +
                    MathNet.Numerics.Distributions.Normal.Sample(rng2, 0,
                        Math.Sqrt(solverResult.ResidualVariance));

            // Add random effects
            for (int re = 0; re < nRandom; re++)
            {
                // Only the named random effects are simulated, with one normal draw per level
                // shared by every row of that level; slope blocks get no draws.
                var sigmaRe = Math.Sqrt(solverResult.VarianceComponents[re]);
                var levels = randomLevels[re];
                var reEffects = new double[levels.Count];
                for (int l = 0; l < levels.Count; l++)
                    reEffects[l] = MathNet.Numerics.Distributions.Normal.Sample(rng2, 0, sigmaRe);

                // Labels are built the same way as randomLevels, so the combined nested labels of
                // level 0 are found.
                var reData = RandomEffectLabels(parameter, re);
                for (int i = 0; i < N; i++)
                {
                    int lvl = levels.IndexOf(reData[i]);
                    if (lvl >= 0) simY[i] += reEffects[lvl];
                }
            }

            // Refit model on bootstrap sample
            try
            {
                // Refits run with at most 50 iterations and ten times the tolerance.
                var bootResult = LmmSolver.FitREML(X, ZBlocks, simY,
                    Math.Min(parameter.MaxIterations, 50), parameter.Tolerance * 10);
                var compSample = new double[nRandom + 1];
                for (int re = 0; re < nRandom; re++)
                    compSample[re] = bootResult.VarianceComponents[re];
                compSample[nRandom] = bootResult.ResidualVariance;
                // The sample holds the nRandom component variances followed by the residual
                // variance.
                bootstrapVarCompSamples[b] = compSample;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Bootstrap iteration {Iteration} failed, skipping", b);
                bootstrapVarCompSamples[b] = null;
            }
                });
            }
            catch (OperationCanceledException) { throw; }

            // Cancellation leaves the parallel loop as an exception and is rethrown; otherwise
            // each component gets a percentile interval from the valid replicates.
            result.BootstrapVarCI = new List<(string, double, double)>();
            double alphaBoot = (1.0 - parameter.ConfidenceLevel / 100.0) / 2.0;
            for (int comp = 0; comp <= nRandom; comp++)
            {
                string compName = comp < nRandom
                    ? parameter.RandomEffectColumnNames[comp]
                    : "Residual";

                var validSamples = bootstrapVarCompSamples
                    .Where(v => v != null)
                    .Select(v => v![comp])
                    .OrderBy(v => v)
                    .ToArray();

                // A component with fewer than 10 valid replicates gets no interval.
                if (validSamples.Length >= 10)
                {
                    // At 95 % with 200 valid samples, alphaBoot is 0.025, so the bounds are the
                    // sorted values at indices 5 and 194; both indices are clamped into the array.
                    int lowerIdx = (int)(alphaBoot * validSamples.Length);
                    int upperIdx = (int)((1.0 - alphaBoot) * validSamples.Length) - 1;
                    lowerIdx = Math.Max(0, Math.Min(lowerIdx, validSamples.Length - 1));
                    upperIdx = Math.Max(0, Math.Min(upperIdx, validSamples.Length - 1));
                    result.BootstrapVarCI.Add((compName,
                        validSamples[lowerIdx], validSamples[upperIdx]));
                }
            }
        }

        // ---- Influence diagnostics: Cook's distance, leverage ----
        if (parameter.ComputeObservationDiagnostics && result.Residuals != null)
        {
            try
            {
                // Hat matrix diagonal: h_ii = x_i' (X'X)^{-1} x_i
                var iXtX = X.TransposeThisAndMultiply(X).Inverse();
                // Leverage uses the ordinary least-squares hat matrix built from X alone, with no
                // random-effect weighting.
                result.Leverage = new double[N];
                result.CooksDistance = new double[N];
                var sigma2 = result.ResidualVariance;

                for (int i = 0; i < N; i++)
                {
                    var xi = X.Row(i);
                    result.Leverage[i] = xi.DotProduct(iXtX.Multiply(xi));

                    // Cook's distance: D_i = r_i^2 / (p * s^2) * h_ii / (1-h_ii)^2
                    double r = result.Residuals[i];
                    double h = result.Leverage[i];
                    double denom = (1.0 - h);
                    // The squared standardized residual r²/(σ²(1 − h)) times h/(n(1 − h)) gives D
                    // = r²h/(nσ²(1 − h)²), with n fixed columns. For r = 2, σ² = 4, h = 0.5 and n
                    // = 2 this is 4·0.5/(2·4·0.25) = 1. Rows whose 1 − h is at or below 1e-10 get
                    // 0.
                    double standardizedResid = denom > 1e-10 ? r / (Math.Sqrt(sigma2) * Math.Sqrt(denom)) : 0;
                    result.CooksDistance[i] = denom > 1e-10
                        ? (standardizedResid * standardizedResid * h) / (n * denom)
                        : 0;
                }
            }
            catch (Exception ex)
            {
                // A failure, for example a singular X'X, is logged, and the leverage and Cook's
                // arrays may be left partly filled or unset.
                _logger.LogError(ex, "LmmManager error");
            }
        }

        // ---- Homoscedasticity (between groups): whole distribution ----
        if (parameter.PerformHomoscedasticity && result.Residuals != null)
        {
            if (parameter.RandomEffectData?.Count > 0)
            {
            try
            {
                // Group residuals by first random effect
                var groupName = parameter.RandomEffectData![0];
                // Residuals are grouped by the first random-effect column.
                var groups = new Dictionary<string, List<double>>();
                for (int i = 0; i < N; i++)
                {
                    string grp = groupName[i];
                    if (!groups.ContainsKey(grp)) groups[grp] = new List<double>();
                    groups[grp].Add(result.Residuals[i]);
                }

                var groupValues = groups.Values.Select(v => v.ToArray()).ToArray();
                // At least two groups are needed; the Brown-Forsythe statistic and p-value are
                // stored in the Levene fields.
                if (groupValues.Length >= 2)
                {
                    var lev = VarianceTests.VarianceTests.BrownForsythe(groupValues);
                    result.LeveneStatistic = lev.Statistic;
                    result.LevenePValue = lev.PValue;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LmmManager error");
            }
            }
            // Residuals-Kernel wird unten gemeinsam erzeugt (QQ / ResidualVsFitted).
        }

        // ---- Group influence analysis (LME-specific) ----
        if (parameter.PerformGroupInfluence)
        {
            if (parameter.RandomEffectData?.Count > 0)
            {
            // Leave-one-group-out: for each distinct value of the first random-effect column, the
            // model is refitted without that group's rows.
            result.GroupInfluence = new List<(string, double, double)>();
            var groupName = parameter.RandomEffectData![0];
            var uniqueGroups = groupName.Distinct().ToList();

            foreach (var grp in uniqueGroups)
            {
                try
                {
                    // Find rows not belonging to this group
                    var keepRows = new List<int>();
                    for (int i = 0; i < N; i++)
                        if (groupName[i] != grp) keepRows.Add(i);

                    // A group is skipped when fewer than n + 2 rows would remain.
                    if (keepRows.Count < n + 2) continue;

                    int reducedN = keepRows.Count;
                    var XReduced = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(reducedN, n);
                    var uReduced = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(reducedN);

                    for (int i = 0; i < reducedN; i++)
                    {
                        uReduced[i] = y[keepRows[i]];
                        for (int j = 0; j < n; j++)
                            XReduced[i, j] = X[keepRows[i], j];
                    }

                    // Build reduced Z blocks
                    var ZReduced = new List<MathNet.Numerics.LinearAlgebra.Matrix<double>>();
                    // Z blocks keep all their columns, so the columns of levels that occur only in
                    // the dropped rows become all zeros.
                    for (int re = 0; re < ZBlocks.Count; re++)
                    {
                        int zCols = ZBlocks[re].ColumnCount;
                        var Zr = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(reducedN, zCols);
                        for (int i = 0; i < reducedN; i++)
                            for (int j = 0; j < zCols; j++)
                                Zr[i, j] = ZBlocks[re][keepRows[i], j];
                        ZReduced.Add(Zr);
                    }

                    // The refit runs with at most 50 iterations and ten times the tolerance.
                    var reducedResult = LmmSolver.FitREML(XReduced, ZReduced, uReduced,
                        Math.Min(parameter.MaxIterations, 50), parameter.Tolerance * 10);

                    int reducedParams = n + parameter.RandomEffectColumnNames.Count + 1;
                    // The reduced AIC counts n + named random effects + 1 parameters and is
                    // compared with the full model's AIC.
                    var deltaAic = -2 * reducedResult.LogLikelihood + 2 * reducedParams - result.AIC;

                    double deltaBeta = 0;
                    if (reducedResult.Beta != null && solverResult.Beta != null)
                    {
                        var diff = reducedResult.Beta - solverResult.Beta;
                        // Δβ is the squared change in coefficients divided by n·σ²; for a change
                        // vector (1, 1) with n = 2 and σ² = 1 it is 1.
                        deltaBeta = diff.DotProduct(diff) / (n * result.ResidualVariance);
                    }

                    result.GroupInfluence.Add((grp, deltaAic, deltaBeta));
                }
                catch (Exception ex)
                {
                    // A failing group is only logged and has no entry in the table.
                    _logger.LogError(ex, "LmmManager error");
                }
            }
            }
        }

        // ---- Durbin-Watson: whole distribution (residual autocorrelation test) ----
        if (parameter.PerformDurbinWatson && result.Residuals != null)
        {
            double dw = 0;
            double sum2 = 0;

            // Residuals are taken in input row order, so the differences also span the boundaries
            // between subjects.
            for (int i = 0; i < N; i++)
            {
                sum2 += result.Residuals[i] * result.Residuals[i];
                if (i > 0)
                {
                    double diff = result.Residuals[i] - result.Residuals[i - 1];
                    dw += diff * diff;
                }
            }

            // All-zero residuals give 2, the value for no autocorrelation.
            result.DurbinWatsonStatistic = sum2 > 0 ? dw / sum2 : 2.0;

            // Approximate p-value using normal approximation
            double expectedDW = 2.0; // For no autocorrelation
            // The normal approximation uses a standard deviation of sqrt(4/N): for N = 100 it is
            // 0.2, so DW = 1.6 gives z = −2.
            double sdDW = Math.Sqrt(4.0 / N);

            // Standardized DW
            double zDW = (result.DurbinWatsonStatistic - expectedDW) / sdDW;
            result.DurbinWatsonPValue = PValueHelpers.TwoSidedNormal(zDW);
        }

        // ---- APA Text Formatting ----
        if (parameter.ShowAPAFormat)
        {
            var apa = new System.Text.StringBuilder();
            // Invariant culture keeps a decimal point in these numbers whatever the user's locale.
            apa.Append(System.Globalization.CultureInfo.InvariantCulture, $"N = {N}, ");
            // The R² part appears only when MarginalR2 is not NaN.
            if (!double.IsNaN(result.MarginalR2))
                apa.Append(System.Globalization.CultureInfo.InvariantCulture, $"R²m = {Math.Round(result.MarginalR2, 3)}, R²c = {Math.Round(result.ConditionalR2, 3)}, ");
            apa.Append(System.Globalization.CultureInfo.InvariantCulture, $"AIC = {Math.Round(result.AIC, 1)}, BIC = {Math.Round(result.BIC, 1)}");

            // Significance is judged against parameter.Alpha, not the confidence level; NaN
            // p-values fail the comparison and are left out.
            var sigFx = result.FixedEffects.Where(fe => fe.Name != "Intercept" && fe.PValue < parameter.Alpha).ToList();
            if (sigFx.Count > 0)
            {
                apa.Append(". Significant: ");
                foreach (var fe in sigFx)
                {
                    var pStr = fe.PValue < 0.001 ? "< .001" : $"= {Math.Round(fe.PValue, 3)}";
                    apa.Append(System.Globalization.CultureInfo.InvariantCulture, $"{fe.Name} (b = {Math.Round(fe.Coefficient, 3)}, t = {Math.Round(fe.tStatistic, 2)}, p {pStr}); ");
                }
            }
            // Trailing spaces and semicolons from the last entry are trimmed.
            result.APAText = apa.ToString().TrimEnd(' ', ';');
        }

        // ---- Assumption summary (Stage 0L) ----
        if (parameter.ShowAssumptionSummary)
        {
            // In this route the summary is built before the normality tests run further down, so
            // its normality row is normally added by that later section.
            result.AssumptionSummary = new List<(string, string, string)>();

            result.AssumptionSummary.Add((
                "Convergence",
                result.Converged ? "OK" : "Violated",
                result.Converged ? $"Converged in {result.Iterations} iterations" : "Did NOT converge"));

            if (result.NormalDistributionTestResult != null)
            {
                bool normOk = result.NormalDistributionTestResult.ShapiroWilksPassed;
                double swp = result.NormalDistributionTestResult.ShapiroWilksPValue;
                // A passed test is OK; a failed one with p at or above 0.01 is a warning, and
                // below 0.01 a violation.
                result.AssumptionSummary.Add((
                    "Normality of Residuals",
                    normOk ? "OK" : (swp >= 0.01 ? "Warning" : "Violated"),
                    $"Shapiro-Wilk p = {Math.Round(swp, 4)}"));
            }

            // Levene p at or above 0.05 is OK, from 0.01 up to 0.05 a warning, and below 0.01 a
            // violation.
            if (!double.IsNaN(result.LeveneStatistic))
                result.AssumptionSummary.Add((
                    "Homoscedasticity",
                    result.LevenePValue >= 0.05 ? "OK" : (result.LevenePValue >= 0.01 ? "Warning" : "Violated"),
                    $"Levene p = {Math.Round(result.LevenePValue, 4)}"));

            if (!double.IsNaN(result.DurbinWatsonStatistic))
            {
                // DW strictly between 1.5 and 2.5 counts as OK; anything else is only a warning,
                // never a violation.
                bool dwOk = result.DurbinWatsonStatistic > 1.5 && result.DurbinWatsonStatistic < 2.5;
                result.AssumptionSummary.Add((
                    "No Autocorrelation",
                    dwOk ? "OK" : "Warning",
                    $"DW = {Math.Round(result.DurbinWatsonStatistic, 3)}"));
            }
        }

        // ---- Omnibus summary (Stage 0M) ----
        if (parameter.ShowOmnibusSummary)
        {
            result.OmnibusSummary = new List<(string, string, double, double, string)>();

            // Each test's verdict compares its p-value with parameter.Alpha.
            if (!double.IsNaN(result.DurbinWatsonStatistic))
                result.OmnibusSummary.Add(("Durbin-Watson", "DW", result.DurbinWatsonStatistic,
                    result.DurbinWatsonPValue,
                    result.DurbinWatsonPValue < parameter.Alpha ? "Autocorrelation" : "OK"));

            if (!double.IsNaN(result.LeveneStatistic))
                result.OmnibusSummary.Add(("Levene", "F", result.LeveneStatistic, result.LevenePValue,
                    result.LevenePValue < parameter.Alpha ? "Heteroscedastic" : "OK"));

            if (result.NormalDistributionTestResult != null)
                result.OmnibusSummary.Add(("Shapiro-Wilk", "W",
                    result.NormalDistributionTestResult.ShapiroWilksTestStatistic,
                    result.NormalDistributionTestResult.ShapiroWilksPValue,
                    result.NormalDistributionTestResult.ShapiroWilksPassed ? "OK" : "Non-normal"));
        }

        // ---- Residual plot data (Stage 0N) ----
        if (parameter.ShowResidualPlotData && result.Residuals != null)
        {
            // Q-Q plot: sorted residuals vs normal quantiles
            var sortedResid = result.Residuals.OrderBy(r => r).ToArray();
            result.QQPlotData = new List<(double, double)>();
            for (int i = 0; i < N; i++)
            {
                // Plotting positions (i + 0.5)/N: for N = 4 they are 0.125, 0.375, 0.625 and
                // 0.875, paired with the sorted residuals.
                double p = (i + 0.5) / N;
                double q = MathNet.Numerics.Distributions.Normal.InvCDF(0, 1, p);
                result.QQPlotData.Add((q, sortedResid[i]));
            }

            // Residual vs fitted
            result.ResidualVsFitted = new List<(double, double)>();
            // Fitted values are read whenever residuals exist; the pairs keep input row order.
            for (int i = 0; i < N; i++)
                result.ResidualVsFitted.Add((result.PredictedValues![i], result.Residuals[i]));
        }

        // ---- Reproduction code (Stage 0Q) ----
        if (parameter.ShowReproductionCode)
        {
            // The generated code lists only random intercepts, and the Python model uses only the
            // first random effect as its grouping, whatever slopes or nesting were fitted.
            string depVar = parameter.NumericColumnName ?? "Y";
            string fixedEffects = string.Join(" + ", parameter.FixedEffectColumnNames);
            string randomEffects = string.Join(" + ",
                parameter.RandomEffectColumnNames.Select(r => $"(1 | {r})"));

            result.RCode =
                $"# R code\n" +
                $"library(lme4)\nlibrary(lmerTest)\n\n" +
                $"model <- lmer({depVar} ~ {fixedEffects} + {randomEffects}, data=df, REML=TRUE)\n" +
                $"summary(model)\n" +
                $"anova(model, type=3, ddf=\"Satterthwaite\")\n" +
                $"confint(model, level={parameter.ConfidenceLevel / 100.0})\n" +
                $"# ICC\nperformance::icc(model)\n" +
                $"# R²\nMuMIn::r.squaredGLMM(model)\n";

            result.PythonCode =
                $"# Python code\n" +
                $"import statsmodels.formula.api as smf\n\n" +
                $"model = smf.mixedlm(\"{depVar} ~ {fixedEffects}\", data=df, groups=df[\"{parameter.RandomEffectColumnNames.FirstOrDefault() ?? "Group"}\"]).fit(reml=True)\n" +
                $"print(model.summary())\n";
        }

        // ---- Normal Distribution Tests (Shapiro-Wilk, etc.) ----
        if (parameter.PerformNormalDistributionTests && result.Residuals != null)
        {
            var normParam = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestParameter
            {
                Alpha = parameter.Alpha, Residuals = result.Residuals
            };
            var normResult = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestResult();
            // The residuals run through the shared normal-distribution tests with the analysis
            // alpha, and the full result object is stored.
            Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestComputation.Compute(normParam, normResult, _logger);
            result.NormalDistributionTestResult = normResult;

            // Update assumption summary with normality result (SW was computed after assumption summary)
            if (result.AssumptionSummary != null)
            {
                // If an assumption summary exists, its normality row is replaced, or inserted at
                // index 1 right after the convergence row.
                int swIdx = result.AssumptionSummary.FindIndex(a => a.Item1 == "Normality of Residuals");
                if (swIdx < 0)
                {
                    bool normOk = normResult.ShapiroWilksPassed;
                    double swp = normResult.ShapiroWilksPValue;
                    result.AssumptionSummary.Insert(1, (
                        "Normality of Residuals",
                        normOk ? "OK" : (swp >= 0.01 ? "Warning" : "Violated"),
                        $"Shapiro-Wilk p = {Math.Round(swp, 4)}"));
                }
                else
                {
                    bool normOk = normResult.ShapiroWilksPassed;
                    double swp = normResult.ShapiroWilksPValue;
                    result.AssumptionSummary[swIdx] = (
                        "Normality of Residuals",
                        normOk ? "OK" : (swp >= 0.01 ? "Warning" : "Violated"),
                        $"Shapiro-Wilk p = {Math.Round(swp, 4)}");
                }
            }

            // Update omnibus summary with SW
            if (result.OmnibusSummary != null)
            {
                // The omnibus Shapiro-Wilk row is replaced in place or appended.
                int swIdx = result.OmnibusSummary.FindIndex(o => o.Item1 == "Shapiro-Wilk");
                var swEntry = ("Shapiro-Wilk", "W", normResult.ShapiroWilksTestStatistic,
                    normResult.ShapiroWilksPValue,
                    normResult.ShapiroWilksPassed ? "OK" : "Non-normal");
                if (swIdx >= 0)
                    result.OmnibusSummary[swIdx] = swEntry;
                else
                    result.OmnibusSummary.Add(swEntry);
            }
        }

        // ---- Subject trajectories and population curves ----
        try
        {
        // Trajectories take the first random-effect column as subject, the first numeric fixed
        // effect as time and the raw outcome; the null-conditional checks guard each list.
        if (parameter.RandomEffectColumnNames?.Count > 0 && parameter.RandomEffectData?.Count > 0
            && parameter.FixedEffectNumData?.Count > 0)
        {
            string[] subjectIds = parameter.RandomEffectData[0];
            double[] timeValues = parameter.FixedEffectNumData[0];
            double[] outcomeVals = parameter.NumericVector;

            result.SubjectTrajectories = new Dictionary<string, List<(double time, double value)>>();
            // The loop stops at the shortest of the three arrays, and empty subject ids are
            // skipped.
            for (int i = 0; i < Math.Min(Math.Min(subjectIds.Length, timeValues.Length), outcomeVals.Length); i++)
            {
                var subId = subjectIds[i];
                if (string.IsNullOrEmpty(subId)) continue;
                if (!result.SubjectTrajectories.ContainsKey(subId))
                    result.SubjectTrajectories[subId] = new List<(double, double)>();
                result.SubjectTrajectories[subId].Add((timeValues[i], outcomeVals[i]));
            }

            // Population (marginal) curve: fitted values ordered by time
            if (result.PredictedValues != null)
            {
                var popPairs = new List<(double Time, double Pred)>();
                for (int i = 0; i < Math.Min(timeValues.Length, result.PredictedValues.Length); i++)
                    popPairs.Add((timeValues[i], result.PredictedValues[i]));

                // The population curve pairs time with fitted values, sorted by time; OrderBy
                // keeps input order among equal times.
                result.PopulationCurve = popPairs.OrderBy(pp => pp.Time).ToList();
            }
        }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "LmmManager error");
        }

        // ---- Robust (Sandwich) Standard Errors ----
        // Computes standard errors that are robust to within-subject correlation
        // using the cluster-robust sandwich estimator.
        if (parameter.ComputeRobustSE && solverResult.Beta != null && solverResult.BetaCov != null
            && result.Residuals != null)
        {
            if (parameter.RandomEffectData?.Count > 0)
            {
            try
            {
                // Bread: (X'X)^{-1}
                var Htr = X.TransposeThisAndMultiply(X).Inverse();

                // Cluster-robust covariance: V_robust = (X'X)^{-1}
                //   * (sum_g X_g' e_g e_g' X_g) * (X'X)^{-1}
                // Clusters are the levels of the first random effect
                var subjectIdCol = parameter.RandomEffectData[0];
                // Clusters come from Distinct over the first random-effect column, and each
                // cluster's rows are found by a full scan, so the cost grows with clusters times
                // N.
                var uniqueSubjects = subjectIdCol.Distinct().ToList();
                int numSubjects = uniqueSubjects.Count;

                // Accumulate meat matrix
                var meat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, n);
                foreach (var sub in uniqueSubjects)
                {
                    var rows = new List<int>();
                    for (int i = 0; i < N; i++)
                        if (subjectIdCol[i] == sub) rows.Add(i);

                    // eVec is the cluster's score Σ x_r·e_r over its rows; its outer product adds
                    // that cluster's share to the meat.
                    var eVec = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(n);
                    foreach (var r in rows)
                        for (int j = 0; j < n; j++)
                            eVec[j] += X[r, j] * result.Residuals[r];

                    meat += eVec.OuterProduct(eVec);
                }

                // With 10 clusters the meat is scaled by 10/9; a single cluster gets no scaling.
                if (numSubjects > 1)
                    meat = meat.Multiply(numSubjects / (double)(numSubjects - 1)); // Small-sample correction

                // The sandwich puts the OLS bread (X'X)⁻¹ on both sides of the meat built from the
                // model residuals.
                var robustCov = Htr.Multiply(meat).Multiply(Htr);

                result.RobustSE = new double[n];
                for (int i = 0; i < n; i++)
                    result.RobustSE[i] = robustCov[i, i] > 0 ? Math.Sqrt(robustCov[i, i]) : 0;
            }
            catch (Exception ex)
            {
                // A failure, for example a singular X'X, is logged and RobustSE may be left unset.
                _logger.LogError(ex, "LmmManager error");
            }
            }
        }

        // ---- Prediction Intervals ----
        // Computes prediction intervals for predicted values using the formula:
        // PI = P ± t * sqrt(Var(P)) where Var(P) = x' * Cov(beta) * x + sigma_epsilon
        if (parameter.ComputePredictionIntervals && result.PredictedValues != null
            && solverResult.BetaCov != null)
        {
            try
            {
                // The added variance is the residual variance plus the variances of the named
                // random effects listed in RandomEffects.
                double sigmaEpsilon = result.ResidualVariance
                    + result.RandomEffects.Sum(r => r.Variance);

                double alpha = 1.0 - parameter.ConfidenceLevel / 100.0;
                // Prediction intervals use the residual df N − n, floored at 1.
                double dfForPred = Math.Max(N - n, 1);
                var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, dfForPred);
                double tCrit = tDist.InverseCumulativeDistribution(1 - alpha / 2);

                result.PredictionLower = new double[N];
                result.PredictionUpper = new double[N];

                for (int i = 0; i < N; i++)
                {
                    var xi = X.Row(i);
                    // The prediction SE is sqrt(x'·Cov(β)·x + added variance); with x'·Cov·x = 0.5
                    // and an added variance of 3.5 it is 2.
                    double sePred = Math.Sqrt(xi.DotProduct(solverResult.BetaCov.Multiply(xi)) + sigmaEpsilon);

                    result.PredictionLower[i] = result.PredictedValues[i] - tCrit * sePred;
                    result.PredictionUpper[i] = result.PredictedValues[i] + tCrit * sePred;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LmmManager error");
            }
        }

        // ---- Model Comparison Tables ----
        if (parameter.PerformModelComparison && result.LRTests != null && result.LRTests.Count > 0)
        {
            // The table needs the likelihood-ratio results, so it stays empty unless those tests
            // ran.
            result.ModelComparisonSteps = new List<(string, double, double, double, double)>();
            foreach (var (name, start, count, isCat) in fixedEffectRanges)
            {
                // FirstOrDefault on a tuple list returns a default tuple with a null name when
                // nothing matches, which is why Item1 is checked.
                var lrt = result.LRTests.FirstOrDefault(l => l.Item1 == name);
                if (lrt.Item1 != null)
                {
                    // The reduced log-likelihood is recovered from the LRT statistic as
                    // logLik_full − stat/2.
                    double reducedLogLik = solverResult.LogLikelihood - lrt.Item2 / 2.0;
                    // The reduced model drops the effect's count columns; for n = 5, count 2 and
                    // one random effect it has 5 parameters.
                    int reducedParams = n - count + parameter.RandomEffectColumnNames.Count + 1;
                    double reducedAIC = -2 * reducedLogLik + 2 * reducedParams;
                    // Each row stores the name, full AIC, reduced AIC, LRT statistic and LRT
                    // p-value.
                    result.ModelComparisonSteps.Add((name, result.AIC, reducedAIC, lrt.Item2, lrt.Item4));
                }
            }
        }

        // ---- Logging ----
        {
            // The logged effect is the first non-intercept fixed effect, or the intercept if there
            // is none; with no fixed effects NaN values are logged.
            var effect  = result.FixedEffects.FirstOrDefault(e => e.Name != "Intercept") ?? result.FixedEffects.FirstOrDefault();
            _logger.LogAnalysisCompleted("LinearMixedModel", result.N,
                effect?.tStatistic ?? double.NaN, effect?.PValue ?? double.NaN);
        }
        return result;
    }

    /// <summary>
    /// Shared by every instance and by the static helpers.
    /// </summary>
    private static readonly ILogger<LmmManager> _logger = LogHost.For<LmmManager>();
    // Bootstrap: fester Start-Seed, pro Iteration ein eigener Seed statt eines shared `Random`.
    private static int _bootstrapSeed = 42;

    /// <summary>
    /// Returns the labels of random effect reIdx as they appear in randomLevels. For index 0 in
    /// nested mode with at least two columns these are the "second:first" labels built like the
    /// nested Z block; otherwise the raw column is returned.
    /// </summary>
    private static string[] RandomEffectLabels(LmmParameter parameter, int reIdx)
    {
        var reData = parameter.RandomEffectData![reIdx];
        if (reIdx != 0 || !parameter.NestedRandomEffects || parameter.RandomEffectColumnNames.Count < 2)
            return reData;
        var inner = parameter.RandomEffectData[1];
        var labels = new string[reData.Length];
        for (int i = 0; i < reData.Length; i++)
            labels[i] = inner[i] + ":" + reData[i];
        return labels;
    }

    // =====================================================================
    //  MMRM (repeated measures with an analytic residual covariance)
    // =====================================================================

    /// <summary>Column metadata used to build least-squares-mean contrasts.</summary>
    private sealed class ColMeta
    {
        /// <summary>
        /// Only column 0 is marked as intercept, and BuildContrast gives it weight 1 in every
        /// contrast.
        /// </summary>
        public bool IsIntercept;
        public bool IsNumeric;        // numeric covariate / mean-centered column -> evaluated at its own mean
        public string? Factor;        // factor name
        public string? Level;          // factor level for indicator columns
        /// <summary>
        /// Components always have lower column indices than the interaction column, because
        /// interactions are appended after their parts.
        /// </summary>
        public int[]? Components;      // column indices of product components (interaction columns)
        public double Mean;            // column mean for numeric columns
    }

    /// <summary>
    /// Builds the MMRM design — repeated-measures grouping factor is used for the residual
    /// covariance rather than a random-effect design — and fits it via <see cref="MmrmSolver"/>. Returns null
    /// if the repeated factor is unusable (e.g. it is not a categorical fixed effect), in
    /// which case the caller falls back to the random-effects LMM path.
    /// </summary>
    private LmmResult? PerformMmrm(
        LmmParameter parameter,
        LmmResult result,
        MathNet.Numerics.LinearAlgebra.Matrix<double> X,
        List<string> fixedColNames,
        List<(string name, int start, int count, bool isCat)> fixedEffectRanges,
        Dictionary<string, List<string>> categoricalLevels,
        Dictionary<int, int[]> interactionComposition,
        MmrmCovarianceStructure structure,
        CancellationToken cancellationToken)
    {
        // N comes from the result that PerformLmm filled in; p is the full design width, including
        // interaction columns.
        int N = result.N;
        int p = X.ColumnCount;
        var y = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(parameter.NumericVector);

        // The repeated-measures factor defines the visit
        string visitFactor = parameter.RepeatedMeasuresFactor!;

        // The repeated factor must be one of the categorical fixed effects, so its levels define
        // the visits and its indicator columns are already in X.
        if (!categoricalLevels.TryGetValue(visitFactor, out var visitLevels))
        {
            result.ValidationWarnings.Add($"Repeated factor '{visitFactor}' is not a categorical fixed effect; MMRM not applied.");
            return null;
        }
        // There are G visits, so the residual covariance matrix is G × G.
        int G = visitLevels.Count;

        var fixedIdx = parameter.FixedEffectColumnNames.IndexOf(visitFactor);
        // Returns null without a warning if the name is absent from the fixed-effect list.
        if (fixedIdx < 0) return null;

        // Categorical effects are counted the same way as in PerformLmm to find the factor's raw
        // data.
        int visitVarOff = parameter.FixedEffectIsCategorical.Take(fixedIdx).Count(c => c);
        var visitRawVals = parameter.FixedEffectCatData![visitVarOff];

        // Map visit values to integer visit levels (factor order)
        var visitLevel = new int[N];
        // The visit index follows the level order in categoricalLevels, so visit 0 is the first
        // level seen in the data.
        for (int i = 0; i < N; i++)
            visitLevel[i] = visitLevels.IndexOf(visitRawVals[i]);

        // Identify subjects from the first random-effect grouping factor
        var subjectCol = parameter.RandomEffectData![0];
        var subjectIndex = new int[N];
        var subjectMap = new Dictionary<string, int>();
        for (int i = 0; i < N; i++)
        {
            // Subjects get dense indices 0, 1, 2 and so on in order of first appearance.
            if (!subjectMap.TryGetValue(subjectCol[i], out var g1)) { g1 = subjectMap.Count; subjectMap[subjectCol[i]] = g1; }
            subjectIndex[i] = g1;
        }

        // Verify no subject appears twice at the same visit
        var seenPairs = new HashSet<(int subj, int visit)>();
        for (int i = 0; i < N; i++)
        {
            // HashSet.Add returns false for a repeated pair, so a second row for the same subject
            // and visit ends the MMRM route.
            if (!seenPairs.Add((subjectIndex[i], visitLevel[i])))
            {
                result.ValidationWarnings.Add("MMRM requires a single observation per subject per level of the repeated factor; duplicates found — falling back to a random-effects model.");
                return null;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Fit
        int maxIter = parameter.MaxIterations <= 0 ? 100 : parameter.MaxIterations;
        double tol = parameter.Tolerance <= 0 ? 1e-7 : parameter.Tolerance;
        var fit = MmrmSolver.Fit(X, y, subjectIndex, visitLevel, G, structure, maxIter, tol);

        result.Converged = fit.Converged;
        result.Iterations = fit.Iterations;
        result.NumFixedParams = p;
        result.REMLLogLikelihood = fit.REMLLogLikelihood;
        result.LogLikelihood = fit.LogLikelihood;
        result.CovarianceStructureUsed = structure.ToString();

        // Residual covariance display
        result.ResidualCovarianceStructure = structure.ToString();
        result.ResidualCovarianceParamCount = fit.CovarianceParameterCount;
        result.PredictedValues = fit.Fitted.ToArray();
        result.Residuals = fit.Residuals.ToArray();

        // Report the overall residual variance as the mean of the within-structure diagonal
        double meanDiag = 0;
        // The reported residual variance is the mean of the G diagonal variances; for diagonals 4,
        // 6 and 8 it is 6.
        for (int g = 0; g < G; g++) meanDiag += fit.ResidualCovariance[g, g];
        meanDiag = G > 0 ? meanDiag / G : 0;
        result.ResidualVariance = meanDiag;
        result.ResidualStdDev = Math.Sqrt(Math.Max(meanDiag, 0));
        result.ResidualCovarianceMatrix = new double[G, G];
        for (int i = 0; i < G; i++)
            for (int j = 0; j < G; j++)
                result.ResidualCovarianceMatrix[i, j] = fit.ResidualCovariance[i, j];
        result.RepeatedFactorLevels = visitLevels.ToArray();

        // Parameters are the p fixed columns plus the covariance parameters the solver reports; no
        // random-effect variances are counted.
        int numParams = p + fit.CovarianceParameterCount;
        result.AIC = -2.0 * fit.LogLikelihood + 2.0 * numParams;
        result.BIC = -2.0 * fit.LogLikelihood + Math.Log(N) * numParams;

        // ---- Fixed effects with Satterthwaite df ----
        double alphaT = 1.0 - parameter.ConfidenceLevel / 100.0;
        for (int i = 0; i < p; i++)
        {
            // A unit contrast picks coefficient i, so its df comes from the same Satterthwaite
            // routine the LS means use.
            var Lb = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(p);
            Lb[i] = 1;
            double dfSatt = SatterthwaiteDf(Lb, fit, N, p);

            double stdErr = fit.BetaCov[i, i] > 0 ? Math.Sqrt(fit.BetaCov[i, i]) : 0;
            double tVal = stdErr > 0 ? fit.Beta[i] / stdErr : 0;
            var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, Math.Max(dfSatt, 1.0));
            double pVal = stdErr > 0 ? 2 * (1 - tDist.CumulativeDistribution(Math.Abs(tVal))) : double.NaN;
            double tCrit = tDist.InverseCumulativeDistribution(1 - alphaT / 2.0);

            result.FixedEffects.Add(new LmmFixedEffect
            {
                Name = fixedColNames[i],
                Coefficient = fit.Beta[i],
                StdError = stdErr,
                tStatistic = tVal,
                PValue = pVal,
                CILower = fit.Beta[i] - tCrit * stdErr,
                CIUpper = fit.Beta[i] + tCrit * stdErr,
                SatterthwaiteDf = dfSatt
            });
        }

        // ---- Type III F-tests for fixed effects ----
        if (parameter.PerformTypeIIITests)
        {
            foreach (var (name, start, count, isCat) in fixedEffectRanges)
            {
                // Lblock holds the term's coefficients and CIblock their covariance block.
                var Lblock = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(count);
                var CIblock = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(count, count);
                double denDfAccum = 0;
                for (int j = 0; j < count; j++)
                {
                    Lblock[j] = fit.Beta[start + j];
                    var Lrow = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(p);
                    Lrow[start + j] = 1;
                    denDfAccum += SatterthwaiteDf(Lrow, fit, N, p);
                    for (int k = 0; k < count; k++)
                        CIblock[j, k] = fit.BetaCov[start + j, start + k];
                }
                // The denominator df is the mean of the per-column Satterthwaite values; a term
                // with no columns falls back to the residual df.
                double denDf = count > 0 ? denDfAccum / count : Math.Max(N - p, 1);

                double wald = 0;
                try
                {
                    var CIinv = CIblock.Inverse();
                    wald = Lblock.ToRowMatrix().Multiply(CIinv).Multiply(Lblock.ToColumnMatrix())[0, 0];
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "MMRM Type III: singular contrast covariance");
                }
                // A singular block leaves the Wald value at 0, so F is 0 and p stays 1.
                double fStat = count > 0 ? wald / count : 0;
                double pVal = 1.0;
                if (fStat > 0 && count > 0 && denDf > 0)
                {
                    try { pVal = 1 - new MathNet.Numerics.Distributions.FisherSnedecor(count, denDf).CumulativeDistribution(fStat); }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "MMRM Type III: F-distribution evaluation failed");
                    }
                }
                result.TypeIIIEffects.Add(new Dortetro.Analysis.TwoWayAnova.AnovaEffect
                {
                    FactorIndices = [],
                    Name = name,
                    Df = count,
                    F = fStat,
                    PValue = pVal
                });
            }
        }

        // ---- Least-squares means at each visit ----
        BuildLeastSquaresMeans(parameter, result, X, fixedColNames, fixedEffectRanges,
            categoricalLevels, interactionComposition, fit, visitFactor, visitLevels,
            N, p, alphaT);

        // Shapiro-Wilk on residuals for assumption summary
        if (parameter.PerformNormalDistributionTests && result.Residuals != null)
        {
            var normParam = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestParameter
            {
                Alpha = parameter.Alpha,
                Residuals = result.Residuals
            };
            var normResult = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestResult();
            Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestComputation.Compute(normParam, normResult, _logger);
            result.NormalDistributionTestResult = normResult;
        }

        if (parameter.ShowAssumptionSummary)
        {
            // The MMRM summary is built from scratch and holds at most a convergence row and a
            // normality row.
            result.AssumptionSummary = new List<(string, string, string)>
            {
                ("Convergence", result.Converged ? "OK" : "Violated",
                    result.Converged ? $"Converged in {result.Iterations} iterations" : "Did NOT converge")
            };
            if (result.NormalDistributionTestResult != null)
            {
                bool normOk = result.NormalDistributionTestResult.ShapiroWilksPassed;
                double swp = result.NormalDistributionTestResult.ShapiroWilksPValue;
                result.AssumptionSummary.Add((
                    "Normality of Residuals",
                    normOk ? "OK" : (swp >= 0.01 ? "Warning" : "Violated"),
                    $"Shapiro-Wilk p = {Math.Round(swp, 4)}"));
            }
        }

        // ---- Logging ----
        {
            var effect = result.FixedEffects.FirstOrDefault(e => e.Name != "Intercept") ?? result.FixedEffects.FirstOrDefault();
            _logger.LogAnalysisCompleted("LinearMixedModel", result.N,
                effect?.tStatistic ?? double.NaN, effect?.PValue ?? double.NaN);
        }
        // The MMRM result skips the other optional diagnostics of the random-effects route.
        return result;
    }

    /// <summary>
    /// Builds the column composition map for interaction columns: a mapping from design
    /// column index to the column indices of fixed-effect columns that were multiplied
    /// together to form that interaction column. Appends each interaction term to
    /// <paramref name="fixedEffectRanges"/>.
    /// </summary>
    internal static Dictionary<int, int[]> BuildInteractionColumns(
        LmmParameter parameter, int N,
        List<double[]> xCols, List<string> fixedColNames,
        List<(string name, int start, int count, bool isCat)> fixedEffectRanges,
        LmmResult result)
    {
        var composition = new Dictionary<int, int[]>();
        if (string.IsNullOrWhiteSpace(parameter.InteractionTerms))
            return composition;

        // Terms are separated by commas and components by colons, so "A:B, A:C" gives two terms; a
        // component can only match an effect name that contains no colon.
        var terms = parameter.InteractionTerms.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var term in terms)
        {
            var comps = term.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // A term with a single component is ignored.
            if (comps.Length < 2) continue;
            var componentCols = new List<List<int>>(); // per component: its column(s)
            bool valid = true;
            foreach (var comp in comps)
            {
                // FirstOrDefault on a tuple list returns a default tuple whose name is null when
                // nothing matches.
                var range = fixedEffectRanges.FirstOrDefault(r => r.name == comp);
                if (range.name == null)
                {
                    result.ValidationWarnings.Add($"Interaction '{term}': '{comp}' is not a fixed effect; term skipped.");
                    valid = false;
                    break;
                }
                var cols = new List<int>();
                for (int i = range.start; i < range.start + range.count && i < xCols.Count; i++)
                    cols.Add(i);
                // A component without columns, such as a one-level factor, drops the term without
                // a warning.
                if (cols.Count == 0) { valid = false; break; }
                componentCols.Add(cols);
            }
            if (!valid) continue;

            // Cartesian product of all component column choices: for a categorical factor with
            // r levels the model includes r-1 indicator columns, so each component contributes
            // a set of columns and their products must ALL be formed to preserve the full
            // interaction space.
            var combos = new List<List<int>>() { new List<int>() };
            // A factor with 3 levels (2 columns) times a numeric covariate gives 2 products; times
            // another 3-level factor it gives 4.
            foreach (var compCols in componentCols)
            {
                var newCombos = new List<List<int>>();
                foreach (var col in combos)
                    foreach (var choice in compCols)
                        newCombos.Add(new List<int>(col) { choice });
                combos = newCombos;
            }

            // New columns are appended one after another from here, so the term's range starts at
            // rangeStart and spans addedCount columns.
            int rangeStart = xCols.Count;
            int addedCount = 0;
            foreach (var combo in combos)
            {
                var prod = new double[N];
                bool allConst = true;
                for (int i = 0; i < N; i++)
                {
                    double v = 1.0;
                    foreach (var c in combo) v *= xCols[c][i];
                    prod[i] = v;
                    if (v != 0) allConst = false;
                }
                // Products that are zero in every row, for example indicators of levels that never
                // occur together, are dropped, so a term can own fewer columns than the full
                // product count.
                if (allConst) continue; // all-zero column - skip this combo

                // composition maps the new column index to its component columns; BuildColumnMeta
                // and BuildContrast read it for the LS means.
                composition[xCols.Count] = combo.ToArray();
                xCols.Add(prod);
                // Names join the component names with colons, for example "A[a1]:x".
                fixedColNames.Add(string.Join(":", combo.Select(c => fixedColNames[c])));
                addedCount++;
            }

            if (addedCount > 0)
                fixedEffectRanges.Add((term, rangeStart, addedCount, true));
        }
        return composition;
    }

    // ------------------------------------------------------------------

    /// <summary>Builds per-column metadata used to construct LS-mean design contrasts.</summary>
    private static List<ColMeta> BuildColumnMeta(
        MathNet.Numerics.LinearAlgebra.Matrix<double> X,
        List<(string name, int start, int count, bool isCat)> ranges,
        Dictionary<string, List<string>> categoricalLevels,
        Dictionary<int, int[]> interactionComposition)
    {
        int p = X.ColumnCount;
        var meta = new ColMeta[p];

        // Intercept
        meta[0] = new ColMeta { IsIntercept = true };

        // Ranges whose start is an interaction column are left to the second pass.
        foreach (var (name, start, count, isCat) in ranges)
        {
            if (interactionComposition.ContainsKey(start)) continue; // handled below
            if (isCat && categoricalLevels.TryGetValue(name, out var levels))
            {
                // Indicator i stands for level i, which matches the reference coding in which the
                // last level has no column.
                for (int i = 0; i < count && i < levels.Count; i++)
                    meta[start + i] = new ColMeta { Factor = name, Level = levels[i] };
            }
            else
            {
                // A numeric effect owns one column, tagged with that column's sample mean.
                meta[start] = new ColMeta { IsNumeric = true, Factor = name, Mean = ColumnMean(X, start) };
            }
        }

        foreach (var (index, comps) in interactionComposition)
            meta[index] = new ColMeta { Components = comps };

        // Anything still unassigned (e.g. centered columns) is numeric at its mean
        for (int j = 0; j < p; j++)
        {
            // Any column still without metadata is treated as numeric and held at its mean.
            if (meta[j] == null)
                meta[j] = new ColMeta { IsNumeric = true, Mean = ColumnMean(X, j) };
        }

        return meta.ToList();
    }

    /// <summary>
    /// Plain mean of one column; a matrix with no rows gives 0.
    /// </summary>
    private static double ColumnMean(MathNet.Numerics.LinearAlgebra.Matrix<double> X, int col)
    {
        double s = 0;
        for (int i = 0; i < X.RowCount; i++) s += X[i, col];
        return X.RowCount > 0 ? s / X.RowCount : 0;
    }

    /// <summary>
    /// Builds a least-squares-mean design contrast: the treatment factor is evaluated at a
    /// specific level (None = averaged over its levels), the repeated factor
    /// at a specific visit, and every other factor averaged over its levels.
    /// </summary>
    private static MathNet.Numerics.LinearAlgebra.Vector<double> BuildContrast(
        List<ColMeta> meta, string? treatmentFactor, string? gLevel,
        string visitFactor, string vLevel,
        Dictionary<string, int> factorLevelCounts)
    {
        int p = meta.Count;
        var L = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(p);
        // Columns are filled in index order, so each interaction column multiplies weights its
        // components already hold.
        for (int j = 0; j < p; j++)
        {
            var m = meta[j];
            if (m.IsIntercept) { L[j] = 1; continue; }

            // For treatment level a1 at visit v2, the A[a1] and visit[v2] weights are 1, so their
            // product column also gets 1.
            if (m.Components != null)
            {
                double prod = 1;
                foreach (var c in m.Components) prod *= L[c];
                L[j] = prod;
                continue;
            }

            // Numeric columns are held at their mean. Indicators get 1 for the chosen treatment
            // level or visit and 0 otherwise, so the reference level of either factor leaves all
            // its indicators at 0. With no treatment factor, its columns go to the averaging
            // branch, where a 3-level factor gives each indicator 1/3.
            if (m.IsNumeric) { L[j] = m.Mean; continue; }

            // Categorical indicator column
            if (treatmentFactor != null && m.Factor == treatmentFactor)
                L[j] = m.Level == gLevel ? 1.0 : 0.0;
            else if (m.Factor == visitFactor)
                L[j] = m.Level == vLevel ? 1.0 : 0.0;
            else
                // Remaining factors are averaged: 1/L per level (reference coding averaging approx.)
                L[j] = 1.0 / Math.Max(factorLevelCounts.GetValueOrDefault(m.Factor!, 1), 1);
        }
        return L;
    }

    /// <summary>
    /// Returns the estimate L'β, its SE from L'·Cov·L clamped at 0, the Satterthwaite df and a
    /// two-sided interval at confAlpha; the df is floored at 1 for the t quantile.
    /// </summary>
    private static (double est, double se, double df, double lo, double hi) EstimateContrast(
        MathNet.Numerics.LinearAlgebra.Vector<double> L, MmrmSolverResult fit, int N, int p, double confAlpha)
    {
        double est = L.DotProduct(fit.Beta);
        double se = Math.Sqrt(Math.Max(L.DotProduct(fit.BetaCov.Multiply(L)), 0));
        double df = SatterthwaiteDf(L, fit, N, p);
        double tCrit = new MathNet.Numerics.Distributions.StudentT(0, 1, Math.Max(df, 1.0))
            .InverseCumulativeDistribution(1 - confAlpha / 2.0);
        return (est, se, df, est - tCrit * se, est + tCrit * se);
    }

    /// <summary>
    /// Fills LeastSquaresMeans either per treatment level and visit, with differences against the
    /// reference treatment at each visit, or per visit alone when no usable treatment factor is
    /// set.
    /// </summary>
    private static void BuildLeastSquaresMeans(
        LmmParameter parameter, LmmResult result,
        MathNet.Numerics.LinearAlgebra.Matrix<double> X,
        List<string> fixedColNames,
        List<(string name, int start, int count, bool isCat)> fixedEffectRanges,
        Dictionary<string, List<string>> categoricalLevels,
        Dictionary<int, int[]> interactionComposition,
        MmrmSolverResult fit,
        string visitFactor, List<string> visitLevels,
        int N, int p, double confAlpha)
    {
        var meta = BuildColumnMeta(X, fixedEffectRanges, categoricalLevels, interactionComposition);
        var factorLevelCounts = categoricalLevels.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
        var means = new List<LmmLsMean>();

        string? treatmentFactor = parameter.TreatmentFactor;
        // The treatment factor must differ from the visit factor and be a categorical fixed
        // effect.
        if (!string.IsNullOrWhiteSpace(treatmentFactor) && treatmentFactor != visitFactor
            && categoricalLevels.TryGetValue(treatmentFactor, out var gLevels))
        {
            // Reference level = last factor level (SAS/JMP convention)
            var refLevel = gLevels[gLevels.Count - 1];
            // The reference treatment is the last level in first-appearance order, the same level
            // that has no indicator column.
            result.LsMeansReferenceTreatment = refLevel;

            foreach (var vLevel in visitLevels)
            {
                // Reference contrast at this visit (for difference vs reference)
                var refContrast = BuildContrast(meta, treatmentFactor, refLevel, visitFactor, vLevel, factorLevelCounts);

                foreach (var gLevel in gLevels)
                {
                    var L = BuildContrast(meta, treatmentFactor, gLevel, visitFactor, vLevel, factorLevelCounts);
                    var (est, se, df, lo, hi) = EstimateContrast(L, fit, N, p, confAlpha);

                    var lsm = new LmmLsMean
                    {
                        Treatment = gLevel,
                        RepeatedLevel = vLevel,
                        Estimate = est,
                        SE = se,
                        Df = df,
                        CILower = lo,
                        CIUpper = hi,
                        IsReference = gLevel == refLevel
                    };

                    if (gLevel != refLevel)
                    {
                        // Contrast mean(g, v) - mean(ref, v) at this visit
                        var contrast = L - refContrast;
                        // The difference contrast L − refContrast gives mean(g, v) − mean(ref, v),
                        // with a variance that includes their covariance.
                        var (dEst, dSe, dDf, dLo, dHi) = EstimateContrast(contrast, fit, N, p, confAlpha);
                        var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, Math.Max(dDf, 1.0));
                        lsm.Difference = dEst;
                        lsm.DifferenceSE = dSe;
                        lsm.DifferenceCILower = dLo;
                        lsm.DifferenceCIUpper = dHi;
                        // The two-sided p uses a t distribution with the difference's own df; a
                        // zero SE gives NaN.
                        lsm.DifferencePValue = dSe > 0 ? 2 * (1 - tDist.CumulativeDistribution(Math.Abs(dEst / dSe))) : double.NaN;
                    }
                    means.Add(lsm);
                }
            }
        }
        else
        {
            // No treatment factor: LS means = mean at each repeated level
            foreach (var vLevel in visitLevels)
            {
                // Without a treatment factor every row is marked as reference and carries an empty
                // treatment name.
                var L = BuildContrast(meta, null, null, visitFactor, vLevel, factorLevelCounts);
                var (est, se, df, lo, hi) = EstimateContrast(L, fit, N, p, confAlpha);
                means.Add(new LmmLsMean
                {
                    Treatment = "",
                    RepeatedLevel = vLevel,
                    Estimate = est,
                    SE = se,
                    Df = df,
                    CILower = lo,
                    CIUpper = hi,
                    IsReference = true
                });
            }
        }

        result.LeastSquaresMeans = means;
    }

    /// <summary>
    /// Satterthwaite denominator df for a single fixed-effect contrast <c>L'beta</c>,
    /// using the delta method with analytic derivatives of the REML information matrix
    /// with respect to the residual-covariance parameters.
    /// </summary>
    private static double SatterthwaiteDf(MathNet.Numerics.LinearAlgebra.Vector<double> L, MmrmSolverResult fit, int N, int p)
    {
        // The residual df, used whenever the covariance-parameter information is missing, the
        // contrast variance is not positive, or the calculation throws.
        double classicalDf = Math.Max(N - p, 1);
        if (fit.CovarianceParameterCov == null || fit.FixedInfoDerivatives == null)
            return classicalDf;
        try
        {
            var CIL = fit.BetaCov.Multiply(L);                      // C(beta) * L
            double varContrast = L.DotProduct(CIL);                  // L' C L
            if (varContrast <= 0) return classicalDf;

            int np = fit.FixedInfoDerivatives.Length;
            var g = MathNet.Numerics.LinearAlgebra.Vector<double>.Build.Dense(np);
            // The i-th gradient entry is (CL)'·D_i·(CL), where D_i is the solver's i-th derivative
            // matrix.
            for (int i = 0; i < np; i++)
                g[i] = CIL.DotProduct(fit.FixedInfoDerivatives[i].Multiply(CIL)); // (C L)' d(A) (C L)

            double gVg = g.DotProduct(fit.CovarianceParameterCov.Multiply(g));
            if (gVg <= 1e-12) return classicalDf;

            // df = 2·v²/(g'Vg); for v = 0.5 and g'Vg = 0.05 it is 10. A non-finite value or one
            // below 1 gives 1, and values above N are capped at N.
            double df = 2.0 * varContrast * varContrast / gVg;
            if (!double.IsFinite(df) || df < 1) return 1.0;
            return Math.Min(df, N);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MMRM Satterthwaite df failed; using residual df"); return classicalDf;
        }
    }

    /// <summary>
    /// Satterthwaite denominator degrees of freedom via numerical differentiation
    /// of beta variance w.r.t. the variance components.
    /// </summary>
    internal static double[]? ComputeSatterthwaiteDf(
        MathNet.Numerics.LinearAlgebra.Matrix<double> X,
        List<MathNet.Numerics.LinearAlgebra.Matrix<double>> ZBlocks,
        LmmSolverResult solver,
        int N, int p)
    {
        // One df per fixed column; a coefficient with non-positive variance gets the residual df.
        double[] dfs = new double[p];
        int numRe = ZBlocks.Count;

        // Numerical derivative step size
        const double eps = 0.0001;

        try
        {
            // Each coefficient needs two ComputeBetaVariance_i calls per variance parameter, and
            // each call inverts an N × N matrix.
            for (int i = 0; i < p; i++)
            {
                double betaVar = solver.BetaCov[i, i];
                if (betaVar <= 0)
                {
                    dfs[i] = Math.Max(N - p, 1);
                    continue;
                }

                // Compute gradient of beta variance w.r.t. variance components
                double gradSum = 0;
                // j runs over every Z block, slope blocks included, and then over the residual
                // variance at index numRe.
                for (int j = 0; j < numRe + 1; j++)
                {
                    // Vary the j-th variance component
                    double base_j = j < numRe ? solver.VarianceComponents[j] : solver.ResidualVariance;
                    // Central difference with a relative step: for a component of 4 the step is
                    // 0.0004, evaluated at 4.0004 and 3.9996; the lower point is floored at 1e-10.
                    double hj = eps * Math.Max(base_j, 1e-6);
                    double varPlus = base_j + hj;
                    double varMinus = base_j - hj;
                    if (varMinus < 1e-10) varMinus = 1e-10;

                    double betaVarPlus = ComputeBetaVariance_i(X, ZBlocks, solver.VarianceComponents,
                        solver.ResidualVariance, N, p, i, j, varPlus);
                    double betaVarMinus = ComputeBetaVariance_i(X, ZBlocks, solver.VarianceComponents,
                        solver.ResidualVariance, N, p, i, j, varMinus);

                    // Dividing by varPlus − varMinus keeps the slope correct when the lower point
                    // was floored.
                    double grad = (betaVarPlus - betaVarMinus) / (varPlus - varMinus);

                    // Asymptotic variance of the variance component estimate
                    // Var(θ_est) ≈ 2*θ^2, a common approximation for ML/REML variance estimates
                    double thetaVal = j < numRe ? solver.VarianceComponents[j] : solver.ResidualVariance;
                    // Each variance estimate is given variance 2θ², so the delta-method sum is Σ
                    // grad²·2θ².
                    double thetaVar = 2.0 * thetaVal * thetaVal;
                    gradSum += grad * grad * thetaVar;
                }

                // Satterthwaite df = 2 * (betaVar)^2 / gradSum
                dfs[i] = gradSum > 0 ? 2.0 * betaVar * betaVar / gradSum : Math.Max(N - p, 1);
                // Ensure df is at least 1 and at most N - p
                dfs[i] = Math.Max(dfs[i], 1.0);
                // The value is raised to at least 1 and then capped at N − p.
                dfs[i] = Math.Min(dfs[i], N - p); // Never exceed classical df
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Satterthwaite df estimation failed, falling back to classical df");
            // Fallback: uniform df = N - p
            for (int i = 0; i < p; i++)
                dfs[i] = Math.Max(N - p, 1);
        }

        return dfs;
    }

    /// <summary>Helper: beta variance for parameter (i,i) with a perturbed variance component.</summary>
    internal static double ComputeBetaVariance_i(
        MathNet.Numerics.LinearAlgebra.Matrix<double> X,
        List<MathNet.Numerics.LinearAlgebra.Matrix<double>> ZBlocks,
        double[] varComps, double residVar, int N, int p,
        int betaIdx, int thetaIdx, double thetaVal)
    {
        // Builds V = Σ θ_r·Z_r·Z_r' + σ²I with one parameter replaced by thetaVal; a thetaIdx
        // equal to the block count replaces the residual variance.
        int totalRandom = ZBlocks.Count;

        var gMat = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(N, N);
        for (int re = 0; re < totalRandom; re++)
        {
            double comp = (re == thetaIdx) ? thetaVal : varComps[re];
            gMat += ZBlocks[re].Multiply(ZBlocks[re].Transpose()).Multiply(comp);
        }
        double sig2 = (thetaIdx == totalRandom) ? thetaVal : residVar;
        for (int i = 0; i < N; i++)
            gMat[i, i] += sig2;

        try
        {
            var vInv = gMat.Inverse();
            var xtvinvX = X.TransposeThisAndMultiply(vInv).Multiply(X);
            // Returns element (betaIdx, betaIdx) of (X'V⁻¹X)⁻¹; a singular matrix is logged and
            // gives 0.
            return xtvinvX.Inverse()[betaIdx, betaIdx];
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Beta variance computation failed (singular matrix), returning 0"); return 0;
        }
    }

    /// <summary>
    /// Divides the Wald value by the numerator df: a Wald of 6 on 3 columns gives F = 2, and a
    /// non-positive count gives 0.
    /// </summary>
    internal static double ComputeFStatistic(double wald, int count)
    {
        // F-statistic = Wald statistic / degrees of freedom
        if (count <= 0) return 0;
        return wald / count;
    }
}
