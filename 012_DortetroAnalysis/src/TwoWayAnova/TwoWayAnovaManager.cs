/*
 * Fits a factorial ANOVA with two to six factors by ordinary least squares, using an effect-coded
 * design matrix that holds every main effect and every interaction, and then derives a wide set of
 * follow-up statistics from that one fit. PerformTwoWayAnova does all the work in a single pass:
 * it collects factor levels, computes descriptive cell and marginal statistics, fits the full
 * model, gets per-effect sums of squares for the chosen SS type, and can apply HC3 robust F tests
 * and a split-plot error split. Most helpers are static functions over the shared values, factor
 * columns and design matrix, while the permutation, validation, summary and code-generation
 * helpers write straight into the result. Order matters, because the split-plot step may replace
 * SSE, dfE and MSE, and most later stages read the replaced values.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.MultipleComparisons;
using Dortetro.Analysis.NormalDistributionTests;
using Dortetro.Analysis.OneWayAnova;
using Dortetro.Analysis.VarianceTests;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;

namespace Dortetro.Analysis.TwoWayAnova
{
    /// <summary>
    /// Instances hold no state of their own; the only field is the static logger, so all per-run
    /// data lives in locals and in the returned result.
    /// </summary>
    public class TwoWayAnovaManager
    {
        private static readonly ILogger<TwoWayAnovaManager> _logger = LogHost.For<TwoWayAnovaManager>();

        /// <summary>
        /// Reads values[i] and factors[k][i] for every i below values.Length, so each factor column
        /// must have at least as many entries as the numeric vector, and FactorColumnNames must
        /// have at least K names. Returns a result with no statistics when values is null, there
        /// are fewer than two factors or there are no values, and throws above six factors.
        /// </summary>
        public TwoWayAnovaResult PerformTwoWayAnova(TwoWayAnovaParameter parameter, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = new TwoWayAnovaResult();
            var values = parameter.NumericVector;
            var factors = parameter.FactorData;
            // K is the number of factor columns and N the number of observations; effects, cell
            // keys and design columns are all derived from these two counts.
            int K = factors.Count;
            int N = values?.Length ?? 0;
            if (values == null || K < 2 || N == 0) return result;
            if (K > 6) throw new InvalidOperationException("N-Way ANOVA supports at most 6 factors.");

            // Collect levels per factor
            var allLevels = new List<List<string>>();
            for (int k = 0; k < K; k++)
            {
                var levels = new List<string>();
                // Levels are collected in first-seen order, and this order matters later: in the
                // effect coding the last level of each factor is the one coded -1 in every column.
                for (int i = 0; i < N; i++) if (!levels.Contains(factors[k][i])) levels.Add(factors[k][i]);
                // Apply user-defined level order (e.g., "Sham->TBI") if set for this factor.
                if (parameter.FactorLevelOrders != null
                    && parameter.FactorLevelOrders.TryGetValue(k, out var order)
                    && order != null && order.Count > 0)
                {
                    // Reordering happens before any statistic is computed, so a level order
                    // changes the coding, the dummy column order and the order of all per-level
                    // outputs.
                    levels = ReorderByCategoryOrder(levels, order);
                }
                allLevels.Add(levels);
            }

            // Effect names and many output dictionaries are keyed by these names, which are looked
            // up by factor index throughout the method.
            result.FactorNames = new List<string>(parameter.FactorColumnNames);
            result.FactorLevels = allLevels;

            // ── Cell Means, Marginal Means ──
            double grandMean = values.Average();
            result.GrandMean = grandMean;

            // A cell key joins the levels of all K factors with "|", so only combinations that
            // really occur in the data get an entry; combinations with no observations are absent
            // rather than present with a count of zero.
            var cellData = new Dictionary<string, List<double>>();
            for (int i = 0; i < N; i++)
            {
                string key = CellKey(i, factors, K);
                if (!cellData.ContainsKey(key)) cellData[key] = new List<double>();
                cellData[key].Add(values[i]);
            }
            foreach (var cell in cellData)
            {
                result.CellMeans[cell.Key] = cell.Value.Average();
                result.CellCounts[cell.Key] = cell.Value.Count;
                // Cell SDs use the n-1 denominator, and a cell with a single observation reports
                // an SD of 0 instead of dividing by zero.
                if (cell.Value.Count > 1)
                {
                    double m = cell.Value.Average();
                    result.CellSDs[cell.Key] = Math.Sqrt(cell.Value.Sum(v => (v - m) * (v - m)) / (cell.Value.Count - 1));
                }
                else result.CellSDs[cell.Key] = 0;
            }

            // Marginal statistics are taken over the raw observations of each level, so in an
            // unbalanced design a level's mean is weighted by its cell counts. Keys have the form
            // "factorIndex:level", for example "1:TBI" for level TBI of the second factor.
            for (int k = 0; k < K; k++)
                foreach (var level in allLevels[k])
                {
                    var vals = new List<double>();
                    for (int i = 0; i < N; i++) if (factors[k][i] == level) vals.Add(values[i]);
                    if (vals.Count > 0)
                    {
                        string key = $"{k}:{level}";
                        double m = vals.Average();
                        result.MarginalMeans[key] = m;
                        result.MarginalCounts[key] = vals.Count;
                        result.MarginalSDs[key] = vals.Count > 1
                            ? Math.Sqrt(vals.Sum(v => (v - m) * (v - m)) / (vals.Count - 1))
                            : 0;
                    }
                }

            // ── Effect specifications: main effects + interactions ──
            var effectSpecs = new List<int[]>(); // factor indices per effect
            // Effects are listed by order and then lexicographically within an order; for K=3 this
            // gives [0],[1],[2],[0,1],[0,2],[1,2],[0,1,2], so there are 2^K-1 effects, and the
            // same order sets the design column blocks and result.Effects.
            for (int order = 1; order <= K; order++)
                foreach (var combo in Combinations(K, order))
                    effectSpecs.Add(combo);

            // Build design matrix
            var effectColRange = new List<(int start, int cols)>();
            // Column 0 is the intercept, so the first effect block starts at column 1.
            int totalCols = 1;
            foreach (var spec in effectSpecs)
            {
                int cols = 1;
                // An effect needs the product of (levels-1) over its factors. For two factors with
                // 2 and 3 levels, A needs 1 column, B needs 2 and A×B needs 2, giving ranges
                // (1,1), (2,2), (4,2) and totalCols 6. A factor with one level still gets one
                // column.
                foreach (int f in spec) cols *= Math.Max(allLevels[f].Count - 1, 1);
                effectColRange.Add((totalCols, cols));
                totalCols += cols;
            }

            // The column count grows as a product of level counts, so large interactions are
            // refused before the N×totalCols matrix is allocated.
            if (totalCols > 500)
                throw new InvalidOperationException($"Design matrix too large ({totalCols} columns). Reduce factor levels.");

            // Each row gets 1 in the intercept and then the effect-coded values of every effect
            // block, written in place by FillInteractionDummies at the block's start column.
            var X = Matrix<double>.Build.Dense(N, totalCols);
            for (int i = 0; i < N; i++)
            {
                X[i, 0] = 1; // Intercept
                for (int e = 0; e < effectSpecs.Count; e++)
                {
                    var spec = effectSpecs[e];
                    int startCol = effectColRange[e].start;
                    FillInteractionDummies(i, spec, allLevels, factors, X, startCol);
                }
            }

            var y = Vector<double>.Build.DenseOfArray(values);
            // The fit uses the normal equations, with the explicit inverse of X'X, which the hat
            // matrix, the HC3 sandwich and the standard errors reuse later.
            var XtX = X.TransposeThisAndMultiply(X);
            Matrix<double> XtXinv;
            // If inversion throws, the method stops and returns a result holding only the levels,
            // cell and marginal descriptives filled so far.
            try { XtXinv = XtX.Inverse(); }
            catch (Exception ex)
            {
                _logger.LogSingularDesignMatrix(double.NaN, "empty result (no fallback solver in two-way ANOVA)");
                _logger.LogDebug(ex, "Two-way ANOVA: singular design matrix, returning empty result");
                _logger.LogAnalysisAborted("TwoWayAnova", "singular design matrix");
                return result;
            }

            // betaHat = (X'X)^-1 X'y; fitted values and residuals come from it, and SSE is their
            // squared length.
            var betaHat = XtXinv.Multiply(X.TransposeThisAndMultiply(y));
            var fitted = X.Multiply(betaHat);
            var residuals = y - fitted;
            double SSE = residuals.DotProduct(residuals);
            // SST is the total sum of squares about the grand mean and feeds R², the effect sizes
            // and the null model in the model comparison.
            double SST = values.Sum(v => Math.Pow(v - grandMean, 2));

            // Degrees of freedom: all design columns count as parameters; DfE is kept at least 1.
            int effectiveParams = totalCols;
            // Every design column counts as one parameter, including the intercept. For N=12 and
            // totalCols=6, dfE=6; when there are no more observations than columns, dfE is forced
            // to 1 so that MSE stays finite.
            int dfE = N - effectiveParams;
            if (dfE < 1) dfE = 1;

            double MSE = SSE / dfE;

            int dfT = N - 1;
            result.SSE = SSE;
            result.DfE = dfE;
            result.MSE = MSE;
            result.SST = SST;
            result.DfT = dfT;
            result.RSquared = SST > 0 ? 1 - SSE / SST : 0;
            int p = totalCols - 1;
            // p is the number of non-intercept columns; adjusted R² is only applied when N exceeds
            // p+1, otherwise plain R² is reported.
            result.AdjustedRSquared = N > p + 1 ? 1 - (1 - result.RSquared) * (N - 1.0) / (N - p - 1.0) : result.RSquared;
            result.Residuals = residuals.ToArray();
            result.FittedValues = fitted.ToArray();

            // Extract leverage (Hat matrix diagonal) for diagnostics
            var H = X.Multiply(XtXinv).Multiply(X.Transpose());
            var leverage = new double[N];
            for (int i = 0; i < N; i++)
                leverage[i] = H[i, i];
            result.Leverage = leverage;

            // Compute standardized residuals and Cook's Distance
            result.StudentizedResiduals = new double[N];
            result.CooksDistance = new double[N];
            int outlierCount = 0;

            for (int i = 0; i < N; i++)
            {
                double lever = leverage[i];
                double res = result.Residuals[i];
                double dDenom = 1.0 - lever;
                // Leverage close to 1 would make 1-h zero; clamping the denominator keeps both the
                // studentized residual and Cook's distance finite.
                if (Math.Abs(dDenom) < 1e-12) dDenom = 1e-12; // floating point protection
                double sqrtTerm = Math.Sqrt(MSE * dDenom);
                result.StudentizedResiduals[i] = sqrtTerm > 0 ? res / sqrtTerm : 0.0;
                // Cook's distance is e²h / (p·MSE·(1-h)²), with p taken as all design columns; it
                // is 0 when MSE is 0, for example on a perfect fit.
                result.CooksDistance[i] = (effectiveParams > 0 && MSE > 0) 
                    ? (res * res * lever) / (effectiveParams * MSE * dDenom * dDenom) 
                    : 0.0;
                // An observation counts as an outlier when the absolute studentized residual
                // exceeds 3; this count drives the outlier line of the assumption summary.
                if (Math.Abs(result.StudentizedResiduals[i]) > 3.0) outlierCount++;
            }
            result.NOutliers = outlierCount;

            // ── HC3 Robust SE (heteroscedasticity-consistent, C16) ──
            Matrix<double>? Vhc3 = null;
            // The robust covariance is built only when equal variances are not assumed, and its
            // only use is to replace each effect's F further down.
            if (!parameter.AssumeEqualVariances)
            {
                // HC3: V = (X'X)^{-1} · X' diag(e_i² / (1-h_i)²) X · (X'X)^{-1}
                var Hdiag = X.Multiply(XtXinv).Multiply(X.Transpose());
                var dRes2 = Matrix<double>.Build.Dense(N, N);
                for (int i = 0; i < N; i++)
                {
                    double lev = Hdiag[i, i];
                    double denom = 1.0 - lev;
                    if (Math.Abs(denom) < 1e-12) denom = 1e-12;
                    // Each diagonal entry is the squared residual inflated by 1/(1-h)², using the
                    // same 1e-12 clamp as the diagnostics above.
                    dRes2[i, i] = residuals[i] * residuals[i] / (denom * denom);
                }
                var meat = X.TransposeThisAndMultiply(dRes2).Multiply(X);
                Vhc3 = XtXinv.Multiply(meat).Multiply(XtXinv);
            }

            // ── Effects with configurable SS type (1=Sequential, 2=Marginal, 3=Adjusted, 4=Wald) ──
            double dfErr = Math.Max(dfE, 1);
            double ssErrFull = SSE;
            int ssType = parameter.SSType;
            // Any SS type outside 1..4 is treated as type 3.
            if (ssType < 1 || ssType > 4) ssType = 3;

            // Treatment-coded design matrix (intercept + dummy-coded effects
            // with REFERENCE level = alphabetically first). Used in SSType=4 mode.
            Matrix<double>? XTreat = null;
            Vector<double>? betaTreat = null;
            Matrix<double>? XtXinvTreat = null;
            // Type 4 refits the same column layout with reference-level coding and takes the Wald
            // statistic of each block from that fit; if that matrix cannot be inverted the method
            // falls back to type 3 and clears the treatment-coded state.
            if (ssType == 4)
            {
                try
                {
                    XTreat = Matrix<double>.Build.Dense(N, totalCols);
                    for (int i = 0; i < N; i++)
                    {
                        XTreat[i, 0] = 1; // Intercept
                        for (int e = 0; e < effectSpecs.Count; e++)
                        {
                            var spec = effectSpecs[e];
                            int startCol = effectColRange[e].start;
                            FillInteractionDummiesTreatment(i, spec, allLevels, factors, XTreat, startCol);
                        }
                    }
                    XtXinvTreat = XTreat.TransposeThisAndMultiply(XTreat).Inverse();
                    betaTreat = XtXinvTreat.Multiply(XTreat.TransposeThisAndMultiply(y));
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Treatment-coded design singular for SSType=4; falling back to mode 3");
                    ssType = 3;
                    XTreat = null; betaTreat = null; XtXinvTreat = null;
                }
            }

            // === Pre-compute RSS of the nested models for sequential SS ===
            // Keep columns: 0..0, 0..m1-1, 0..m2-1, ..., 0..m1+m2+...+mK-1 in order of effectSpecs
            double[]? prefixRss = null;
            // Sequential SS needs the RSS of each nested prefix of the column blocks: prefixRss[0]
            // is intercept-only, and prefixRss[i+1] adds the first i+1 effect blocks, so effect
            // idx gets prefixRss[idx] - prefixRss[idx+1].
            if (ssType == 1)
            {
                prefixRss = new double[effectSpecs.Count + 1];
                prefixRss[0] = TotalRssWith(X, y, N, 1); // intercept only
                int accCols = 1;
                for (int i = 0; i < effectSpecs.Count; i++)
                {
                    accCols += effectColRange[i].cols;
                    prefixRss[i + 1] = TotalRssWith(X, y, N, accCols);
                }
            }

            // === Wald SS mode (SSType=4): per-effect SS from the treatment-coded fit ===
            // Wald: SS = β̂_T' · ((X'X)^{-1}_TT)^{-1} · β̂_T
            foreach (var (spec, idx) in effectSpecs.Select((s, i) => (s, i)))
            {
                // start and cols locate the effect's block in the design matrix, and cols is also
                // the effect's numerator degrees of freedom.
                var (start, cols) = effectColRange[idx];
                double ssEffect;
                switch (ssType)
                {
                    case 1: ssEffect = Math.Max(0, prefixRss![idx] - prefixRss![idx + 1]); break;
                    // Type 2 compares models that leave out every higher-order term containing the
                    // effect, and type 3 (the default) drops only the effect's own block from the
                    // full model.
                    case 2: ssEffect = ComputeTypeIISS(idx, effectSpecs, effectColRange, totalCols, X, y, N); break;
                    case 4: ssEffect = WaldSS(betaTreat!, XtXinvTreat!, start, cols); break;
                    default: ssEffect = ComputeTypeIIISS(start, cols, totalCols, X, y, N, ssErrFull); break;
                }
                double ss = ssEffect;
                if (ss < 0) ss = 0;
                int df = cols;
                // The F statistic divides the effect's mean square by the full-model MSE; with MSE
                // 0 it stays 0 and the p-value below stays 1.
                double ms = df > 0 ? ss / df : 0;
                double f = MSE > 0 && df > 0 ? ms / MSE : 0;

                // HC3: override F with the robust Wald F using V_hc3 instead of XtXinv
                if (Vhc3 is not null)
                {
                    // Only F is replaced: SS, MS and the effect sizes still come from the chosen
                    // SS type, and the robust F always uses the effect-coded betaHat whatever the
                    // SS type.
                    f = WaldF(betaHat, Vhc3, start, cols);
                }

                double pValue = 1.0;
                // The p-value is the upper tail of F(df, dfErr); a zero F, or a failure in the
                // distribution code, leaves it at 1.
                if (df > 0 && dfErr > 0 && f > 0)
                {
                    try { pValue = 1.0 - new FisherSnedecor(df, dfErr).CumulativeDistribution(f); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute effect p-value from F distribution"); }
                }
                // Effects are added in effectSpecs order, so result.Effects[i] matches
                // effectSpecs[i] and effectColRange[i]; later code depends on this index match.
                result.Effects.Add(new AnovaEffect
                {
                    FactorIndices = spec,
                    Name = string.Join(" × ", spec.Select(factorIdx => result.FactorNames[factorIdx])),
                    SS = ss, Df = df, MS = ms, F = f, PValue = pValue
                });
            }

            // ── Split-Plot adjustment: entferne Subject-Variance vom Within-SS (C15) ──
            // Für designs mit Subject-within-factor-A:
            //   SS_within_total = SS_error + SS_subject_within
            //   Wir ziehen SS_subject_between ab (aus Treatment-Mitteln berechnet), was MSW
            //   als F-Test für B-Haupteffekt und Interaktion korrekt macht.
            _logger.LogDebug(
                "Split-plot check: IsSplitPlot={IsSplitPlot}, SubjectDataPresent={SubjectDataPresent}, SubjectDataLen={SubjectDataLen}, N={N}, K={K}, Effects={EffectCount}, SubjectCol={SubjectColumn}",
                parameter.IsSplitPlot, parameter.SubjectData != null, parameter.SubjectData?.Length ?? 0, N, K, result.Effects.Count, parameter.SubjectColumn);
            // The split runs only for exactly two factors, a subject label for every observation
            // and at least three effects (A, B and A×B).
            if (parameter.IsSplitPlot
                && parameter.SubjectData != null
                && parameter.SubjectData.Length == N
                && K == 2
                && result.Effects.Count >= 3)
            {
                try
                {
                    string[] subjects = parameter.SubjectData;
                    var uniqueSubjects = subjects.Distinct().ToList();
                    int nSubjects = uniqueSubjects.Count;

                    int factorA_idx = 1;
                    int factorB_idx = 0;
                    // If every subject has a single level of the first factor, the first factor is
                    // taken as the between-subject factor A and the second as B; otherwise the
                    // roles are reversed.
                    if (uniqueSubjects.All(s => Enumerable.Range(0, N).Where(i => subjects[i] == s).Select(i => factors[0][i]).Distinct().Count() == 1))
                    {
                        factorA_idx = 0;
                        factorB_idx = 1;
                    }

                    int p1 = allLevels[factorA_idx].Count;
                    int p2 = allLevels[factorB_idx].Count;

                    var subjectSumsB = new Dictionary<string, double>();
                    var subjectCountsB = new Dictionary<string, int>();
                    var subjectFactorA = new Dictionary<string, string>();
                    for (int i = 0; i < N; i++)
                    {
                        string s = subjects[i];
                        // The A level of a subject is taken from its first observation;
                        // subjectSumsB holds running sums that become subject means a few lines
                        // below.
                        if (!subjectSumsB.ContainsKey(s)) { subjectSumsB[s] = 0; subjectCountsB[s] = 0; subjectFactorA[s] = factors[factorA_idx][i]; }
                        subjectSumsB[s] += values[i];
                        subjectCountsB[s]++;
                    }
                    foreach (var s in uniqueSubjects) subjectSumsB[s] /= subjectCountsB[s];

                    var levelSumsA = new Dictionary<string, double>();
                    var levelCountsA = new Dictionary<string, int>();
                    for (int i = 0; i < N; i++)
                    {
                        string lvl = factors[factorA_idx][i];
                        if (!levelSumsA.ContainsKey(lvl)) { levelSumsA[lvl] = 0; levelCountsA[lvl] = 0; }
                        levelSumsA[lvl] += values[i];
                        levelCountsA[lvl]++;
                    }
                    foreach (var lvl in levelSumsA.Keys.ToList()) levelSumsA[lvl] /= levelCountsA[lvl];

                    // The between-subject SS is the count-weighted squared deviation of each
                    // subject's mean from the mean of its A level; it is the part of the error
                    // that belongs to subjects within A.
                    double ssSubjectBetween = 0;
                    foreach (var s in uniqueSubjects)
                    {
                        string a = subjectFactorA[s];
                        double diff = subjectSumsB[s] - levelSumsA[a];
                        ssSubjectBetween += subjectCountsB[s] * diff * diff;
                    }

                    // With 10 subjects, 2 levels of A and 3 levels of B, the subject error has
                    // 10-2=8 df and the within error has 8·(3-1)=16 df.
                    int dfSubjectBetween = nSubjects - p1;
                    double ssErrWithin = SSE - ssSubjectBetween;
                    // Subtracting the subject SS from SSE can go below zero numerically, so the
                    // within error is clamped at zero.
                    if (ssErrWithin < 0) ssErrWithin = Math.Max(0, ssErrWithin);
                    int dfErrWithin = dfSubjectBetween * (p2 - 1);
                    if (dfErrWithin < 1) dfErrWithin = 1;

                    double mswSubject = dfSubjectBetween > 0 ? ssSubjectBetween / dfSubjectBetween : 0;
                    double mswError = dfErrWithin > 0 ? ssErrWithin / dfErrWithin : 0;

                    foreach (var eff in result.Effects)
                    {
                        // Only the main effect of A is tested against the subject mean square; B
                        // and A×B are tested against the within-subject error.
                        bool hasMainA = eff.FactorIndices.Length == 1 && eff.FactorIndices[0] == factorA_idx;

                        double mseUsed;
                        double dfUsed;
                        if (hasMainA) { mseUsed = mswSubject; dfUsed = dfSubjectBetween; }
                        else { mseUsed = mswError; dfUsed = dfErrWithin; }

                        // Each effect keeps its SS and MS and gets a new F and p-value; any HC3 F
                        // computed above is overwritten here.
                        eff.F = mseUsed > 0 ? eff.MS / mseUsed : 0;
                        try { eff.PValue = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(eff.Df, dfUsed).CumulativeDistribution(eff.F); }
                        catch (Exception ex) { _logger.LogDebug(ex, "Split-plot F-distribution p-value computation failed"); eff.PValue = 1.0; }
                    }

                    // From here on SSE, dfE and MSE are the within-subject error, so the effect
                    // sizes, Tukey tests, post hoc tests, marginal means, contrasts and power all
                    // use it.
                    SSE = ssErrWithin;
                    dfE = dfErrWithin;
                    MSE = mswError;

                    result.SSE = SSE;
                    result.DfE = dfE;
                    result.MSE = MSE;
                    result.SSSubjectBetween = ssSubjectBetween;
                    result.DfSubjectBetween = dfSubjectBetween;
                    result.MSSubjectBetween = mswSubject;
                }
                catch (Exception ex)
                {
                    // A failure here only logs a warning, and the results keep the F values from
                    // the full-model fit.
                    _logger.LogWarning(ex, "Split-Plot adjustment failed");
                }
            }

            // ── Effect sizes (Partial Eta², Omega², Generalized Eta²) ──
            double totalSS = values.Sum(v => Math.Pow(v - grandMean, 2));

            // totalSS equals SST, so the generalized eta² below is each effect's SS divided by the
            // total SS.
            foreach (var eff in result.Effects)
            {
                // Partial Eta² = SS / (SS + SSerror)
                eff.PartialEtaSquared = eff.SS + SSE > 0 ? eff.SS / (eff.SS + SSE) : 0;
                // Partial Omega² = (SS - df*MSE) / (SS + (N-df)*MSE)
                double omDenom = eff.SS + (N - eff.Df) * MSE;
                eff.PartialOmegaSquared = omDenom > 0 ? (eff.SS - eff.Df * MSE) / omDenom : 0;
                // Omega² is clamped at zero because a small SS relative to df·MSE gives a negative
                // estimate.
                eff.PartialOmegaSquared = Math.Max(0, eff.PartialOmegaSquared);
                eff.GeneralizedEtaSquared = totalSS > 0 ? eff.SS / totalSS : 0;
            }

            // Tukey test per main effect
            if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups)
            {
                // One Tukey test runs per factor over its raw level groups, using the model's MSE
                // and dfE as the error term; results are keyed by factor name and later feed the
                // letter display.
                for (int k = 0; k < K; k++)
                {
                    var currentLevels = allLevels[k];
                    double[][] arrays = new double[currentLevels.Count][];
                    var labelDict = new Dictionary<string, int>();
                    for (int i = 0; i < currentLevels.Count; i++)
                    {
                        labelDict[currentLevels[i]] = i;
                        var subgroup = new List<double>();
                        for (int j = 0; j < N; j++) if (factors[k][j] == currentLevels[i]) subgroup.Add(values[j]);
                        arrays[i] = subgroup.ToArray();
                    }

                    var tukeyParam = new TukeyTestParameter
                    {
                        GroupArrays = arrays,
                        GroupIdDictionary = labelDict,
                        WithinDf = dfE,
                        WithinMeanSquares = MSE,
                        alpha = parameter.Alpha
                    };
                    result.PerFactorTukey[result.FactorNames[k]] = Tukey.PerformTukeyTest(tukeyParam);
                }
            }

            _logger.LogInformation(
                "§9b entered: K={K} cellMeans={CellMeansCount} dfE={DfE} MSE={MSE} extraPostHoc={ExtraPostHocCount}",
                K, result.CellMeans.Count, dfE, MSE, parameter.ExtraPostHoc?.Count ?? -1);

            // ── §9b multi-effect post-hoc dispatch ──
            // Build the list of keys we still need to compute, starting from the
            // user's requested keys in parameter.ExtraPostHoc.
            var extraPostHoc = parameter.ExtraPostHoc is { Count: > 0 } eph
                ? new List<PostHocKey>(eph.Distinct())
                : new List<PostHocKey>();

            // If the dispatch needs to cover interactions, expand: the full effect
            // bitmask covers every main effect AND every interaction subset.
            // Anything not already in extraPostHoc gets scheduled as a Tukey key.
            if (result.CellMeans.Count > 0 && dfE > 0 && MSE > 0)
            {
                // Each non-empty bitmask picks a subset of factors; for K=2 the masks 1, 2 and 3
                // give the effects [0], [1] and [0,1]. A Tukey key is added for each subset that
                // is not already requested, with equality decided by PostHocKey.
                for (int subsetMask = 1; subsetMask < (1 << K); subsetMask++)
                {
                    var indices = new List<int>();
                    for (int i = 0; i < K; i++)
                        if ((subsetMask & (1 << i)) != 0) indices.Add(i);
                    var effectId = new EffectId(indices);
                    var keyForEffect = new PostHocKey(effectId, "tukey");
                    if (!extraPostHoc.Contains(keyForEffect)) extraPostHoc.Add(keyForEffect);
                }
            }

            _logger.LogInformation("effectKeysToRun.Count={Count}", extraPostHoc.Count);

            // Compute every requested post-hoc test (main effects + interactions).
            if (extraPostHoc.Count > 0 && result.CellMeans.Count > 0)
            {
                foreach (var key in extraPostHoc)
                {
                    // The test is looked up by its id; unknown ids and tests that decline the
                    // effect for this K are skipped and only logged.
                    var dispatched = PostHocRegistry.GetById(key.TestId);
                    if (dispatched is null)
                    {
                        _logger.LogInformation("PostHoc {Key}: test is null, skipping", key);
                        continue;
                    }
                    if (!dispatched.SupportsEffect(K, key.Effect))
                    {
                        _logger.LogInformation("PostHoc {Key}: SupportsEffect=false", key);
                        continue;
                    }

                    // The observations are regrouped by the combined levels of the effect's
                    // factors only, so a main effect collapses over the other factors and an
                    // interaction keeps one group per observed level combination.
                    var cellsForEffect = CollapseCellsToEffect(values, factors, K, key.Effect, result.FactorNames);
                    if (cellsForEffect.Count < 2)
                    {
                        _logger.LogInformation("PostHoc {Key}: cellsForEffect.Count={Count} (<2)", key, cellsForEffect.Count);
                        continue;
                    }

                    // Per-effect MSE/df: reuse the model's MSE/df directly.
                    // But if MSE is unusable (NaN, ≤ 0) or df < 2, recompute it directly
                    // from the per-effect cell groups (pooled within-group SS).
                    double perEffectMse = MSE;
                    int perEffectDf = dfE;
                    // The pooled fallback uses only groups with at least two values. For groups
                    // [1,3] and [2,4,6] it gives SS 2+8=10 on 1+2=3 df, so MSE is about 3.33.
                    if (double.IsNaN(perEffectMse) || perEffectMse <= 0 || perEffectDf < 2)
                    {
                        var fallback = ComputePerEffectMseDf(cellsForEffect);
                        perEffectMse = fallback.mse;
                        perEffectDf = fallback.df;
                        _logger.LogInformation("PostHoc {Key}: fallback per-effect MSE={MSE} df={Df}",
                            key, perEffectMse, perEffectDf);
                    }
                    if (double.IsNaN(perEffectMse) || perEffectMse <= 0 || perEffectDf < 2)
                    {
                        _logger.LogInformation("PostHoc {Key}: unusable MSE/df even after fallback, skipping", key);
                        continue;
                    }

                    var input = new PostHocInput
                    {
                        CellGroups = cellsForEffect,
                        PooledMSE = perEffectMse,
                        ResidualDf = perEffectDf,
                        Alpha = parameter.Alpha,
                        ControlLabel = null,
                    };

                    try
                    {
                        var table = dispatched.Compute(input);
                        // The stored table keeps the requested key's effect rather than anything
                        // the test reports, so each entry lines up with its dispatch key.
                        result.PostHocResults[key] = new PostHocTable
                        {
                            TestId = table.TestId,
                            Effect = key.Effect,
                            Rows = table.Rows,
                        };
                        // Cell statistics are stored once per effect, by the first test that
                        // succeeds for it, since every test on that effect groups the data the
                        // same way.
                        if (!result.EffectCellMeans.ContainsKey(key.Effect))
                        {
                            var cellInfo = new Dictionary<string, (double Mean, double Sd, int N)>(StringComparer.Ordinal);
                            foreach (var kv in cellsForEffect)
                            {
                                var vs = kv.Value;
                                double m2 = vs.Length > 0 ? vs.Average() : 0;
                                double sd2 = vs.Length > 1 ? Math.Sqrt(vs.Sum(v => (v - m2) * (v - m2)) / (vs.Length - 1)) : 0;
                                cellInfo[kv.Key] = (m2, sd2, vs.Length);
                            }
                            result.EffectCellMeans[key.Effect] = cellInfo;
                        }
                        _logger.LogInformation("PostHoc {Key}: wrote {Count} rows", key, table.Rows.Count);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Post-hoc test failed for effect {EffectKey}", key);
                    }
                }
            }

            // Simple effects: for each factor × level of another factor
            if (K >= 2)
            {
                // For every ordered pair of different factors and every level of the fixed factor,
                // a one-way ANOVA of the tested factor runs on that level's subset, using its own
                // within-group mean square rather than the model MSE.
                result.SimpleEffects = new List<SimpleEffectResult>();
                for (int kFixed = 0; kFixed < K; kFixed++)
                    for (int kTest = 0; kTest < K; kTest++)
                    {
                        if (kTest == kFixed) continue;
                        foreach (string level in allLevels[kFixed])
                        {
                            var subValues = new List<double>();
                            var subFactors = new List<string>();
                            for (int i = 0; i < N; i++)
                            {
                                if (factors[kFixed][i] == level)
                                {
                                    subValues.Add(values[i]);
                                    subFactors.Add(factors[kTest][i]);
                                }
                            }
                            // Subsets with fewer than three observations are skipped, so some
                            // (factor, level) pairs may have no entry.
                            if (subValues.Count < 3) continue;
                            // The groups of the tested factor are sorted by name here, not by the
                            // level order used elsewhere.
                            var uGroups = subFactors.OrderBy(g => g).Distinct().ToList();
                            var subArrays = new double[uGroups.Count][];
                            for (int i = 0; i < uGroups.Count; i++)
                                subArrays[i] = subValues.Where((_, j) => subFactors[j] == uGroups[i]).ToArray();
                            double overallM = subValues.Average();
                            double ssBetween = 0;
                            foreach (var arr in subArrays)
                            {
                                double gm = arr.Average();
                                ssBetween += arr.Length * (gm - overallM) * (gm - overallM);
                            }
                            double ssWithin = 0;
                            foreach (var arr in subArrays)
                            {
                                double gm = arr.Average();
                                ssWithin += arr.Sum(v => (v - gm) * (v - gm));
                            }
                            // With a single group the between df is 0; if the F distribution
                            // cannot be built or evaluated, the p-value stays 1.
                            int dfBetween = uGroups.Count - 1, dfWithin = subValues.Count - uGroups.Count;
                            double msb = dfBetween > 0 ? ssBetween / dfBetween : 0;
                            double msw = dfWithin > 0 ? ssWithin / dfWithin : 0;
                            double fStat = msw > 0 ? msb / msw : 0;
                            double pVal = 1.0;
                            try { pVal = 1.0 - new MathNet.Numerics.Distributions.FisherSnedecor(dfBetween, dfWithin).CumulativeDistribution(fStat); }
                            catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute simple effects p-value"); }
                            result.SimpleEffects.Add(new SimpleEffectResult
                            {
                                FixedFactor = result.FactorNames[kFixed],
                                FixedLevel = level,
                                TestedFactor = result.FactorNames[kTest],
                                F = fStat, Df1 = dfBetween, Df2 = dfWithin, PValue = pVal,
                                PartialEtaSquared = (ssBetween + ssWithin) > 0 ? ssBetween / (ssBetween + ssWithin) : 0
                            });
                        }
                    }
            }

            // Estimated Marginal Means
            double alpha_ci = 1.0 - (100.0 - parameter.ConfidenceLevel) / 200.0;
            // alpha_ci turns a confidence level in percent into an upper quantile; for 95 it is 1
            // - 5/200 = 0.975, the t quantile for a two-sided interval.
            for (int k = 0; k < K; k++)
            {
                var emmEntries = new List<EMMEntry>();
                foreach (var level in allLevels[k])
                {
                    var vals = new List<double>();
                    for (int i = 0; i < N; i++) if (factors[k][i] == level) vals.Add(values[i]);
                    if (vals.Count == 0) continue;
                    double mean = vals.Average();

                    // These means are raw level means, with SE sqrt(MSE/n) taken from the model's
                    // error term; 1.96 is used when the t quantile cannot be computed.
                    double se = Math.Sqrt(MSE / vals.Count);
                    double tCrit = 1.96;
                    try { tCrit = new MathNet.Numerics.Distributions.StudentT(0, 1, dfE).InverseCumulativeDistribution(alpha_ci); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute EMM critical t-value"); }
                    emmEntries.Add(new EMMEntry
                    {
                        Level = level, Mean = mean, SE = se, N = vals.Count,
                        CILower = mean - tCrit * se, CIUpper = mean + tCrit * se
                    });
                }
                result.EstimatedMarginalMeans[result.FactorNames[k]] = emmEntries;
            }

            // EMM pairwise contrasts
            foreach (var kv in result.EstimatedMarginalMeans)
            {
                var entries = kv.Value;
                int n = entries.Count;
                if (n < 2) continue;
                // The number of pairs feeds the adjustment 1-(1-p)^m. With 3 levels m=3, so a raw
                // p of 0.02 becomes 1-0.98³ ≈ 0.0588.
                int numPairs = n * (n - 1) / 2;
                var contrasts = new List<EMMContrastEntry>();
                for (int i = 0; i < n; i++)
                    for (int j = i + 1; j < n; j++)
                    {
                        double diff = entries[i].Mean - entries[j].Mean;
                        double se = Math.Sqrt(MSE * (1.0 / entries[i].N + 1.0 / entries[j].N));
                        double t = se > 0 ? diff / se : 0;
                        double pVal = 1.0;
                        try { var td = new MathNet.Numerics.Distributions.StudentT(0, 1, dfE); pVal = 2 * (1 - td.CumulativeDistribution(Math.Abs(t))); }
                        catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute EMM contrast p-value"); }
                        double pAdj = 1.0 - Math.Pow(1.0 - pVal, numPairs);
                        // Significance here is judged against 0.05, not against parameter.Alpha.
                        contrasts.Add(new EMMContrastEntry { Level1 = entries[i].Level, Level2 = entries[j].Level, Estimate = diff, SE = se, TStatistic = t, PValue = pAdj, Significant = pAdj < 0.05 });
                    }
                result.EMMContrasts[kv.Key] = contrasts;
            }

            // Interaction contrasts (for every pair of factors)
            if (K >= 2 && result.CellMeans.Count > 0)
            {
                // For each pair of factors, every 2×2 choice of two levels from each gives one
                // difference-of-differences contrast, so factors with 2 and 3 levels give 1·3 = 3
                // contrasts.
                result.InteractionContrasts = new List<InteractionContrastEntry>();
                for (int fA = 0; fA < K; fA++)
                    for (int fB = fA + 1; fB < K; fB++)
                    {
                        var levelsA = allLevels[fA];
                        var levelsB = allLevels[fB];
                        for (int ia1 = 0; ia1 < levelsA.Count; ia1++)
                            for (int ia2 = ia1 + 1; ia2 < levelsA.Count; ia2++)
                                for (int ib1 = 0; ib1 < levelsB.Count; ib1++)
                                    for (int ib2 = ib1 + 1; ib2 < levelsB.Count; ib2++)
                                    {
                                        // I = (M[a1,b1]-M[a1,b2]) - (M[a2,b1]-M[a2,b2])
                                        double cell11 = CellMeanFor(levelsA[ia1], levelsB[ib1], fA, fB, N, values, factors);
                                        double cell12 = CellMeanFor(levelsA[ia1], levelsB[ib2], fA, fB, N, values, factors);
                                        double cell21 = CellMeanFor(levelsA[ia2], levelsB[ib1], fA, fB, N, values, factors);
                                        double cell22 = CellMeanFor(levelsA[ia2], levelsB[ib2], fA, fB, N, values, factors);
                                        // A contrast is skipped when any of its four cells has no
                                        // observations. With means 10, 6, 5 and 5 the estimate is
                                        // (10-6)-(5-5)=4.
                                        if (double.IsNaN(cell11) || double.IsNaN(cell12) || double.IsNaN(cell21) || double.IsNaN(cell22)) continue;
                                        double estimate = (cell11 - cell12) - (cell21 - cell22);
                                        int n11 = CellCountFor(levelsA[ia1], levelsB[ib1], fA, fB, N, factors);
                                        int n12 = CellCountFor(levelsA[ia1], levelsB[ib2], fA, fB, N, factors);
                                        int n21 = CellCountFor(levelsA[ia2], levelsB[ib1], fA, fB, N, factors);
                                        int n22 = CellCountFor(levelsA[ia2], levelsB[ib2], fA, fB, N, factors);
                                        // The SE adds 1/n over the four cells, scaled by the model
                                        // MSE; these p-values are not adjusted for the number of
                                        // contrasts.
                                        double se = Math.Sqrt(MSE * (1.0/Math.Max(n11,1) + 1.0/Math.Max(n12,1) + 1.0/Math.Max(n21,1) + 1.0/Math.Max(n22,1)));
                                        double t = se > 0 ? estimate / se : 0;
                                        double pVal = 1.0;
                                        try { var td = new MathNet.Numerics.Distributions.StudentT(0, 1, dfE); pVal = 2 * (1 - td.CumulativeDistribution(Math.Abs(t))); }
                                        catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute interaction contrast p-value"); }
                                        result.InteractionContrasts.Add(new InteractionContrastEntry
                                        {
                                            Factor1Level1 = $"{result.FactorNames[fA]}:{levelsA[ia1]}", Factor1Level2 = $"{result.FactorNames[fA]}:{levelsA[ia2]}",
                                            Factor2Level1 = $"{result.FactorNames[fB]}:{levelsB[ib1]}", Factor2Level2 = $"{result.FactorNames[fB]}:{levelsB[ib2]}",
                                            Estimate = estimate, SE = se, TStatistic = t, PValue = pVal, Significant = pVal < 0.05
                                        });
                                    }
                    }
            }

            // ── Type I/II SS computation (secondary informational output) ──
            try
            {
                // These tables are extra output keyed by effect name and do not change the SS in
                // result.Effects; a singular fit at any step skips the rest of that effect, so an
                // effect may be missing from both tables.
                result.TypeISS = new Dictionary<string, double>();
                result.TypeIISS = new Dictionary<string, double>();

                // Type I SS (Sequential): RSS(preceding effects) - RSS(preceding effects + this effect)
                // Type II SS (Marginal): SS_j = RSS(X_{-j}) - RSS_full
                double rssFull = SSE;
                for (int i = 0; i < effectSpecs.Count; i++)
                {
                    int keepCols = 1;
                    // keepCols counts the intercept plus every block before effect i, which gives
                    // the same nested models as prefixRss.
                    for (int k = 0; k < i; k++) keepCols += effectColRange[k].cols;
                    var XtotalReduced = X.SubMatrix(0, N, 0, keepCols);
                    Vector<double> betaR;
                    try { betaR = XtotalReduced.TransposeThisAndMultiply(XtotalReduced).Inverse().Multiply(XtotalReduced.TransposeThisAndMultiply(y)); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Type I SS: singular reduced model matrix for effect {Index}, skipping", i); continue; }
                    var fitR = XtotalReduced.Multiply(betaR);
                    var resR = y - fitR;
                    double rssWithIdx = resR.DotProduct(resR);
                    int colsWithIdx = keepCols + effectColRange[i].cols;
                    var XfullSeq = X.SubMatrix(0, N, 0, colsWithIdx);
                    Vector<double> betaF;
                    try { betaF = XfullSeq.TransposeThisAndMultiply(XfullSeq).Inverse().Multiply(XfullSeq.TransposeThisAndMultiply(y)); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Type I SS: singular full model matrix for effect {Index}, skipping", i); continue; }
                    var fitF = XfullSeq.Multiply(betaF);
                    var resF = y - fitF;
                    double rssFull2 = resF.DotProduct(resF);
                    double seqSS = rssWithIdx - rssFull2;
                    // result.Effects[i] is the effect built from effectSpecs[i], since effects
                    // were added in that order.
                    result.TypeISS[result.Effects[i].Name] = Math.Max(0, seqSS);

                    var colsToKeep = new List<int>();
                    for (int j = 0; j < 1; j++) colsToKeep.Add(j); // intercept
                    for (int e = 0; e < effectSpecs.Count; e++)
                    {
                        if (e == i) continue;
                        var (start, cols) = effectColRange[e];
                        for (int c = start; c < start + cols; c++) colsToKeep.Add(c);
                    }
                    var XreducedMarg = Matrix<double>.Build.Dense(N, colsToKeep.Count, (r, c) => X[r, colsToKeep[c]]);
                    Matrix<double> XtXinvMarg;
                    try { XtXinvMarg = XreducedMarg.TransposeThisAndMultiply(XreducedMarg).Inverse(); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Type II SS: singular model matrix for effect {Index}, skipping", i); continue; }
                    var betaRed = XtXinvMarg.Multiply(XreducedMarg.TransposeThisAndMultiply(y));
                    var fitRed = XreducedMarg.Multiply(betaRed);
                    var resRed = y - fitRed;
                    double rssRed = resRed.DotProduct(resRed);
                    // The reported value comes from ComputeTypeIISS, which leaves out the
                    // higher-order terms that contain the effect.
                    result.TypeIISS[result.Effects[i].Name] = ComputeTypeIISS(i, effectSpecs, effectColRange, totalCols, X, y, N);
                }
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Type I/II SS comparison computation failed (non-critical)"); }

            // Normal distribution tests on residuals
            if (parameter.PerformNormalDistributionTests)
            {
                // The normality tests run on the residuals of the full effect-coded fit and do not
                // change after a split-plot adjustment.
                double[] res = residuals.ToArray();
                var ndtParam = new NormalDistributionTestParameter { Alpha = parameter.Alpha, Residuals = res };
                var ndtResult = new NormalDistributionTestResult();
                NormalDistributionTestComputation.Compute(ndtParam, ndtResult, _logger);
                result.NormalDistributionTestResult = ndtResult;
            }

            // Variance tests (first factor)
            if (parameter.PerformVarianceTests && K >= 1)
            {
                // Variance homogeneity is tested only across the levels of the first factor.
                int nLevels0 = allLevels[0].Count;
                double[][] varGroups = new double[nLevels0][];
                for (int i = 0; i < nLevels0; i++)
                {
                    var subgroup = new List<double>();
                    for (int j = 0; j < N; j++) if (factors[0][j] == allLevels[0][i]) subgroup.Add(values[j]);
                    varGroups[i] = subgroup.ToArray();
                }
                var varParam = new VarianceTestParameter(parameter.Alpha, varGroups);
                var varManager = new VarianceTestManager();
                result.VarianceTestResult = varManager.PerformVarianceTest(varParam);
            }

            if (parameter.PerformFollowUpTest != FollowUpTestTypes.None && K >= 1)
            {
                int nLevels0 = allLevels[0].Count;
                double[][] gArrays = new double[nLevels0][];
                var gLabels = new Dictionary<string, int>();
                for (int i = 0; i < nLevels0; i++)
                {
                    var subgroup = new List<double>();
                    for (int j = 0; j < N; j++) if (factors[0][j] == allLevels[0][i]) subgroup.Add(values[j]);
                    gArrays[i] = subgroup.ToArray();
                    gLabels[allLevels[0][i]] = i;
                }

                // The follow-up test for the first factor is picked from two flags: all pairs or
                // against a control, and normal or not. Tukey and Dunnett use the model's MSE and
                // dfE; Dunn's test uses only the raw groups.
                if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups && parameter.AssumeNormalDistribution)
                {
                    result.TukeyTestResult = Tukey.PerformTukeyTest(new TukeyTestParameter { GroupArrays = gArrays, GroupIdDictionary = gLabels, WithinDf = dfE, WithinMeanSquares = MSE, alpha = parameter.Alpha });
                }
                else if (parameter.PerformFollowUpTest == FollowUpTestTypes.ControlGroup && parameter.AssumeNormalDistribution)
                {
                    result.DunnetsTestResult = Dunnett.PerformDunnettsTest(new DunnettsTestParameter { GroupArrays = gArrays, GroupIdDictionary = gLabels, WithinDf = dfE, WithinMeanSquares = MSE });
                }
                else if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups && !parameter.AssumeNormalDistribution)
                {
                    result.DunnsTestResult = Dunns.PerformDunnsTest(new DunnsTestParameter { GroupArrays = gArrays, GroupIdDictionary = gLabels, CompareToControlGroup = false, alpha = parameter.Alpha });
                }
                else if (parameter.PerformFollowUpTest == FollowUpTestTypes.ControlGroup && !parameter.AssumeNormalDistribution)
                {
                    result.DunnsTestResult = Dunns.PerformDunnsTest(new DunnsTestParameter { GroupArrays = gArrays, GroupIdDictionary = gLabels, CompareToControlGroup = true, alpha = parameter.Alpha });
                }
            }

            // ── C25/C26/C27: Power Analysis + Noncentral F Confidence Intervals ──
            if (parameter.ComputeEffectSizeCI || parameter.PerformPowerAnalysis)
            {
                // Power and effect-size intervals use N as the sample size in the noncentrality λ
                // = f²·N and the effect's final F and df, including any split-plot change.
                foreach (var effect in result.Effects)
                {
                    try
                    {
                        int n_eff_obs = N;

                        // (C26) Partial η² CI via noncentral F-distribution
                        if (parameter.ComputeEffectSizeCI)
                        {
                            // The noncentrality values that put the observed F at the 5th and 95th
                            // percentiles bound λ, and each is turned into partial η² as λ/(λ+N);
                            // a missing or non-positive bound reports 0.
                            double lambdaLower = StatisticalUtils.FindNoncentralityExact(effect.F, effect.Df, dfE, 0.05, 0.0001, 200);
                            double lambdaUpper = StatisticalUtils.FindNoncentralityExact(effect.F, effect.Df, dfE, 0.95, 0.0001, 200);
                            effect.EtaPCILower = double.IsNaN(lambdaLower) || lambdaLower <= 0 ? 0 : lambdaLower / (lambdaLower + n_eff_obs);
                            effect.EtaPCIUpper = double.IsNaN(lambdaUpper) || lambdaUpper <= 0 ? 0 : lambdaUpper / (lambdaUpper + n_eff_obs);
                        }

                        // (C25) Post-hoc power: P(F > F_crit | lambda = f_hat^2 * n)
                        if (parameter.PerformPowerAnalysis)
                        {
                            // Partial η² is turned into f² = η²/(1-η²); with η²=0.2 and N=40,
                            // f²=0.25 and λ=10, and power is the upper tail of the noncentral F
                            // beyond the alpha-level critical value.
                            double lambdaHat = (effect.PartialEtaSquared / (1 - effect.PartialEtaSquared)) * n_eff_obs;
                            double fCritical = new FisherSnedecor(effect.Df, dfE).InverseCumulativeDistribution(1.0 - parameter.Alpha);
                            double powerFHyp = 1.0 - StatisticalUtils.NonCentralFCdf(fCritical, effect.Df, dfE, lambdaHat);
                            effect.PostHocPower = powerFHyp;
                        }

                        // (C25) Minimum detectable effect: solve the partial η² giving power=0.8 via bisection
                        if (parameter.PerformPowerAnalysis)
                        {
                            double fCritical = new FisherSnedecor(effect.Df, dfE).InverseCumulativeDistribution(1.0 - parameter.Alpha);

                            // The search runs on partial η² = mid in [0,1), and mid is mapped to
                            // f² = mid/(1-mid), so the value returned is a partial η².
                            double lo = 0.0, hi = 1.0;
                            // Power grows with λ, so the bisection keeps the interval where power
                            // crosses 0.8; 100 halvings shrink it far below double precision.
                            for (int iter = 0; iter < 100; iter++)
                            {
                                double mid = (lo + hi) / 2.0;
                                double etaSqHyp = mid / (1 - mid);
                                double lambdaHyp = etaSqHyp * n_eff_obs;
                                double powerMid = 1.0 - StatisticalUtils.NonCentralFCdf(fCritical, effect.Df, dfE, lambdaHyp);
                                if (powerMid < 0.8) lo = mid;
                                else hi = mid;
                            }
                            effect.MinDetectableEffect = (lo + hi) / 2.0;
                        }
                    }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute power analysis"); }
                }
            }

                // ── C22: Games-Howell post hoc for unequal variances ──
                if (parameter.PerformFollowUpTest == FollowUpTestTypes.AllGroups && !parameter.AssumeEqualVariances)
                {
                    // Games-Howell runs per factor over the raw level groups when all pairs are
                    // requested and equal variances are not assumed; a failure for one factor does
                    // not stop the others.
                    for (int k = 0; k < K; k++)
                    {
                        try
                        {
                            var levels = allLevels[k];
                            double[][] arrays = new double[levels.Count][];
                            var labelDict = new Dictionary<string, int>();
                            for (int i = 0; i < levels.Count; i++)
                            {
                                labelDict[levels[i]] = i;
                                var subgroup = new List<double>();
                                for (int j = 0; j < N; j++) if (factors[k][j] == levels[i]) subgroup.Add(values[j]);
                                arrays[i] = subgroup.ToArray();
                            }
                            result.PerFactorGamesHowell[result.FactorNames[k]] = ComputeGamesHowell(arrays, labelDict);
                        }
                        catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute Games-Howell post hoc test"); }
                    }
                }

                // ── C33: Compact Letter Display ──
                if (parameter.ShowCLD && result.PerFactorTukey.Count > 0)
                {
                    // Letters can only be built from the per-factor Tukey results, so this needs
                    // the all-pairs follow-up; group names come in the factor's level order.
                    foreach (var tukeyKv in result.PerFactorTukey)
                    {
                        if (tukeyKv.Value?.TukeyResults?.Count > 0)
                        {
                            int factorIdx = result.FactorNames.IndexOf(tukeyKv.Key);
                            if (factorIdx >= 0)
                            {
                                var groupNames = allLevels[factorIdx].ToArray();
                                result.CLDPerFactor[tukeyKv.Key] = ComputeCLD(tukeyKv.Value.TukeyResults, groupNames);
                            }
                        }
                    }
                }

                // ── C34: Planned Contrasts ──
                if (parameter.PlannedContrasts?.Count > 0 && K >= 1)
                {
                    try
                    {
                        // Planned contrasts apply to the first factor only; each coefficient
                        // vector must have one entry per level of that factor.
                        var factorLevels = allLevels[0];
                        double[][] contrastGroups = new double[factorLevels.Count][];
                        for (int i = 0; i < factorLevels.Count; i++)
                        {
                            var sub = new List<double>();
                            for (int j = 0; j < N; j++) if (factors[0][j] == factorLevels[i]) sub.Add(values[j]);
                            contrastGroups[i] = sub.ToArray();
                        }
                        result.ContrastResults = ComputeContrasts(parameter.PlannedContrasts, contrastGroups, MSE, dfE);
                    }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute planned contrasts"); }
                }

                // ── C28: Bayes Factor (JZS) ──
                if (parameter.PerformBayesian)
                {
                    foreach (var effect in result.Effects)
                    {
                        try { result.BayesFactors[effect.Name] = ComputeJZSBayesFactor(effect.F, effect.Df, dfE, N); }
                        catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute JZS Bayes factor"); }
                    }
                }

                // ── C23/C31/C39: Permutation Tests, Model Comparison, Validation Warnings ──
                if (parameter.PerformPermutationF)
                {
                    // Cancellation is passed on to the caller, while any other failure only logs
                    // and leaves the permutation p-values empty.
                    try { ComputePermutationTests(parameter, result, values, factors, allLevels, cancellationToken); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute permutation tests"); }
                }

                if (parameter.PerformModelComparisonAIC)
                {
                    try { ComputeModelComparison(result, N); }
                    catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute model comparison AIC/BIC"); }
                }

                // Warnings run last among the checks because they read the normality, variance and
                // power results computed above.
                ComputeValidationWarnings(parameter, result);

                // ── C01: Assumption Summary, C03: Reproduction Code ──
                if (parameter.ShowOmnibusSummary)
                {
                    ComputeAssumptionSummary(parameter, result);
                }

                if (parameter.ShowReproductionCode)
                {
                    GenerateReproductionCode(parameter, result);
                }

                // The first effect is the main effect of the first factor, which is what the
                // completion log reports.
                AnovaEffect? primaryEffect = result.Effects?.FirstOrDefault();
                _logger.LogAnalysisCompleted("TwoWayAnova", values?.Length ?? 0, primaryEffect?.F ?? double.NaN, primaryEffect?.PValue ?? double.NaN);
                return result;
        }

        /// <summary>
        /// Each pair uses Welch's separate variances and Satterthwaite degrees of freedom, with no
        /// pooled MSE. Group names come from the label dictionary ordered by index, so the indices
        /// must match the positions in groupArrays.
        /// </summary>
        private static GamesHowellTestResult ComputeGamesHowell(
            double[][] groupArrays,
            Dictionary<string, int> groupLabels)
        {
            var result = new GamesHowellTestResult();
            int k = groupArrays.Length;
            if (k < 2) return result;

            int numPairs = k * (k - 1) / 2;
            string[] names = groupLabels.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToArray();

            for (int i = 0; i < k; i++)
                for (int j = i + 1; j < k; j++)
                {
                    double mI = groupArrays[i].Average();
                    double mJ = groupArrays[j].Average();
                    int nI = groupArrays[i].Length;
                    int nJ = groupArrays[j].Length;

                    // A pair is skipped when either group has fewer than two values, because a
                    // sample variance needs n-1 > 0.
                    if (nI < 2 || nJ < 2) continue;

                    double varI = groupArrays[i].Sum(x => (x - mI) * (x - mI)) / (nI - 1);
                    double varJ = groupArrays[j].Sum(x => (x - mJ) * (x - mJ)) / (nJ - 1);
                    double diff = mI - mJ;
                    double se = Math.Sqrt(varI / nI + varJ / nJ);
                    double t = se > 0 ? diff / se : 0;

                    double v_i2n = (varI / nI + varJ / nJ);
                    double v_i2n2 = Math.Pow(varI / nI, 2) / (nI - 1) + Math.Pow(varJ / nJ, 2) / (nJ - 1);
                    // Satterthwaite df: with variance 4 and n 4 against variance 9 and n 9, both
                    // terms are 1, so df = 2² / (1/3 + 1/8) ≈ 8.73.
                    double df = v_i2n2 > 0 ? Math.Pow(v_i2n, 2) / v_i2n2 : 1.0;

                    double pVal;
                    try
                    {
                        var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, df);
                        pVal = 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(t)));
                    }
                    catch (Exception ex) { _logger.LogDebug(ex, "Games-Howell p-value computation failed, defaulting to 1.0"); pVal = 1.0; }
                    // The same adjustment 1-(1-p)^m as the marginal-mean contrasts, clamped to
                    // [0,1]; significance uses 0.05.
                    double pAdj = 1.0 - Math.Pow(1.0 - pVal, numPairs);
                    pAdj = Math.Min(1.0, Math.Max(0.0, pAdj));

                    // Critical t for significance
                    double tCrit;
                    try
                    {
                        var tDist = new MathNet.Numerics.Distributions.StudentT(0, 1, df);
                        // The interval uses the unadjusted 97.5% t quantile, so it is a 95%
                        // interval per pair, not adjusted for the number of pairs.
                        tCrit = tDist.InverseCumulativeDistribution(0.975);
                    }
                    catch (Exception ex) { _logger.LogDebug(ex, "Games-Howell critical t-value computation failed, defaulting to 1.96"); tCrit = 1.96; }

                    result.Results.Add(new GamesHowellEntry
                    {
                        GroupName1 = names[i],
                        GroupName2 = names[j],
                        MeanDifference = diff,
                        SE = se,
                        TStatistic = t,
                        DF = Math.Round(df, 1),
                        PValue = pAdj,
                        CILower = diff - tCrit * se,
                        CIUpper = diff + tCrit * se,
                        Significant = pAdj < 0.05
                    });
                }

            return result;
        }

        /// <summary>
        /// Assigns letters greedily. Each pass takes, in groupNames order, the remaining groups
        /// that are not significantly different from any group already taken, then adds already
        /// lettered groups that are compatible with all of them, so a group can get several letters.
        /// </summary>
        private static Dictionary<string, string> ComputeCLD(
            List<TukeyResultEntry> tukeyResults,
            string[] groupNames)
        {
            // Pairs are stored in the orientation Tukey reported them, so each compatibility check
            // below looks up both orders.
            var sigPairs = new HashSet<(string, string)>();
            foreach (var r in tukeyResults)
            {
                if (r.IsSignificantlyDifferent)
                    sigPairs.Add((r.GroupName1, r.GroupName2));
            }

            var cld = new Dictionary<string, string>();
            char currentLetter = 'a';

            // Start every group with an empty letter string
            foreach (string g in groupNames)
                cld[g] = "";

            var remaining = new HashSet<string>(groupNames);
            while (remaining.Count > 0)
            {
                var group = new List<string>();
                foreach (string g in groupNames)
                {
                    if (!remaining.Contains(g)) continue;
                    // The first remaining group in groupNames order always joins the empty list,
                    // so each pass removes at least one group and the loop ends.
                    bool canJoin = group.All(existing =>
                        !sigPairs.Contains((existing, g)) &&
                        !sigPairs.Contains((g, existing)));
                    if (canJoin)
                        group.Add(g);
                }
                // Groups that already have a letter are added to the current set when they are
                // compatible with all of it. For groups a, b, c with only a–c significant, a and b
                // get 'a'; in the next pass c starts the set and b joins it, giving a:"a", b:"ab",
                // c:"b".
                foreach (string g in groupNames)
                {
                    if (remaining.Contains(g)) continue;
                    bool canJoin = group.All(existing =>
                        !sigPairs.Contains((existing, g)) &&
                        !sigPairs.Contains((g, existing)));
                    if (canJoin)
                        group.Add(g);
                }

                foreach (string g in group)
                {
                    cld[g] += currentLetter;
                }

                foreach (string g in group)
                    remaining.Remove(g);

                currentLetter++;
                // At most 26 letters are given; groups still remaining after 'z' get no more
                // letters.
                if (currentLetter > 'z') break;
            }

            return cld;
        }

        /// <summary>
        /// Each contrast estimate is Σ cᵢ·meanᵢ with SE sqrt(MSE·Σ cᵢ²/nᵢ). For coefficients
        /// (1,-1,0), means 10 and 8 and five values per group, the estimate is 2 and the SE is
        /// sqrt(0.4·MSE).
        /// </summary>
        private static List<ContrastResult> ComputeContrasts(
            List<PlannedContrast> contrasts,
            double[][] groupArrays,
            double mse, int dfE)
        {
            var results = new List<ContrastResult>();
            int k = groupArrays.Length;

            foreach (var c in contrasts)
            {
                // Contrasts whose coefficient count does not match the number of groups are
                // dropped without any message.
                if (c.Coefficients == null || c.Coefficients.Length != k) continue;

                double psi = 0, sumCj2n = 0;
                for (int i = 0; i < k; i++)
                {
                    psi += c.Coefficients[i] * groupArrays[i].Average();
                    // An empty group makes Average throw, and the caller's catch then logs it and
                    // does not assign ContrastResults.
                    sumCj2n += c.Coefficients[i] * c.Coefficients[i] / groupArrays[i].Length;
                }

                double se = Math.Sqrt(mse * sumCj2n);
                double t = se > 0 ? psi / se : 0;

                double pVal;
                try { pVal = 2.0 * (1.0 - new MathNet.Numerics.Distributions.StudentT(0, 1, dfE).CumulativeDistribution(Math.Abs(t))); }
                catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute planned contrast p-value"); pVal = 1.0; }

                double tCrit;
                try { tCrit = new MathNet.Numerics.Distributions.StudentT(0, 1, dfE).InverseCumulativeDistribution(0.975); }
                catch (Exception ex) { _logger.LogDebug(ex, "Failed to compute planned contrast critical t-value"); tCrit = 1.96; }

                results.Add(new ContrastResult
                {
                    Name = c.Name,
                    Coefficients = c.Coefficients,
                    Estimate = psi,
                    SE = se,
                    TStatistic = t,
                    DF = dfE,
                    PValue = pVal,
                    CILower = psi - tCrit * se,
                    CIUpper = psi + tCrit * se,
                    Significant = pVal < 0.05
                });
            }

            return results;
        }

        private static double ComputeJZSBayesFactor(double fStat, int df1, int df2, int N)
        {
            return StatisticalUtils.ComputeJZSBayesFactor(fStat, df1, df2, N);
        }

        private void ComputePermutationTests(TwoWayAnovaParameter param, TwoWayAnovaResult result,
            double[] values, List<string[]> factors, List<List<string>> allLevels, CancellationToken cancellationToken = default)
        {
            int N = values.Length;
            // The permutation count is clamped to 1000..100000, and the value actually used is
            // reported back.
            int R = Math.Clamp(param.PermutationN, 1000, 100000);
            result.PermutationCount = R;
            // A fixed seed means repeated runs on the same input draw the same permutations and
            // give the same p-values; the buffer is reused for every shuffle.
            var random = new Random(42);
            var sigma = new double[N];

            foreach (var effect in result.Effects)
            {
                cancellationToken.ThrowIfCancellationRequested();

                double observedF = effect.F;
                int countAbove = 0;

                // Main effects are re-tested with a one-way F over the factor's levels, computed
                // from scratch on the shuffled values.
                if (effect.FactorIndices.Length == 1)
                {
                    int facIdx = effect.FactorIndices[0];
                    var levels = allLevels[facIdx];

                    for (int r = 0; r < R; r++)
                    {
                        // Cancellation is checked every 256 permutations to keep the check cheap
                        // inside the loop.
                        if ((r & 255) == 0) cancellationToken.ThrowIfCancellationRequested();

                        Array.Copy(values, sigma, N);
                        // A Fisher–Yates shuffle of the whole response vector, which removes every
                        // factor association at once.
                        for (int i = N - 1; i > 0; i--)
                        {
                            int j = random.Next(i + 1);
                            double tmp = sigma[i]; sigma[i] = sigma[j]; sigma[j] = tmp;
                        }

                        double grandMean = sigma.Average();
                        double ssb = 0, ssw = 0;
                        var groups = new List<double[]>();
                        foreach (var level in levels)
                        {
                            var subgroup = new List<double>();
                            for (int j = 0; j < N; j++)
                                if (factors[facIdx][j] == level) subgroup.Add(sigma[j]);
                            if (subgroup.Count == 0) continue;
                            double gm = subgroup.Average();
                            ssb += subgroup.Count * (gm - grandMean) * (gm - grandMean);
                            ssw += subgroup.Sum(v => (v - gm) * (v - gm));
                        }
                        int df1 = levels.Count - 1, df2 = N - levels.Count;
                        double msb = df1 > 0 ? ssb / df1 : 0;
                        double msw = df2 > 0 ? ssw / df2 : 0;
                        double F = msw > 0 ? msb / msw : 0;
                        // The tolerance 1e-10 counts permuted F values equal to the observed F
                        // within rounding as being at least as large.
                        if (F >= observedF - 1e-10) countAbove++;
                    }
                }
                else
                {
                    for (int r = 0; r < R; r++)
                    {
                        if ((r & 255) == 0) cancellationToken.ThrowIfCancellationRequested();

                        Array.Copy(values, sigma, N);
                        for (int i = N - 1; i > 0; i--)
                        {
                            int j = random.Next(i + 1);
                            double tmp = sigma[i]; sigma[i] = sigma[j]; sigma[j] = tmp;
                        }

                        // Group the shuffled values by the effect's combined factor levels
                        double grandMean = sigma.Average();
                        double ssb = 0, ssw = 0;
                        var cellGroups = new Dictionary<string, List<double>>();
                        for (int i = 0; i < N; i++)
                        {
                            // Interactions are re-tested with a one-way F across the joint cells
                            // of the effect's factors, which is the same grouping
                            // CollapseCellsToEffect uses.
                            var keyParts = new string[effect.FactorIndices.Length];
                            for (int j = 0; j < effect.FactorIndices.Length; j++)
                                keyParts[j] = factors[effect.FactorIndices[j]][i];
                            string key = string.Join("|", keyParts);
                            if (!cellGroups.ContainsKey(key)) cellGroups[key] = new List<double>();
                            cellGroups[key].Add(sigma[i]);
                        }

                        foreach (var kvGroup in cellGroups.Values)
                        {
                            double gm = kvGroup.Average();
                            ssb += kvGroup.Count * (gm - grandMean) * (gm - grandMean);
                        }
                        // The within SS is the total SS minus the between SS, which saves a second
                        // pass over the cells.
                        ssw = sigma.Sum(v => (v - grandMean) * (v - grandMean)) - ssb;

                        int df1 = cellGroups.Count - 1, df2 = N - cellGroups.Count;
                        double msb = df1 > 0 ? ssb / df1 : 0;
                        double msw = df2 > 0 ? ssw / df2 : 0;
                        double F = msw > 0 ? msb / msw : 0;
                        if (F >= observedF - 1e-10) countAbove++;
                    }
                }

                // The p-value is the share of permutations reaching the observed F, the effect's
                // final F after any HC3 or split-plot change.
                result.PermutationPValues[effect.Name] = (double)countAbove / R;
            }
        }

        /// <summary>
        /// AIC and BIC use the Gaussian log-likelihood form N·ln(SSE/N) plus a penalty on k = model
        /// df + 1 for the variance. For N=20 and SSE=40 the first term is 20·ln 2 ≈ 13.86.
        /// </summary>
        private static void ComputeModelComparison(TwoWayAnovaResult result, int N)
        {
            result.ModelComparisonAIC = new List<(string, double, double)>();

            // Pre-compute totals to avoid O(E²) LINQ in loops below
            int sumAllDf = result.Effects.Sum(e => e.Df);
            int sumMainDf = result.Effects.Where(e => e.FactorIndices.Length == 1).Sum(e => e.Df);

            double sseFull = result.SSE;
            // The full model's df is the sum of the effect dfs plus the intercept.
            int dfFull = sumAllDf + 1;
            double aicFull = N * Math.Log(sseFull / N) + 2 * (dfFull + 1);
            double bicFull = N * Math.Log(sseFull / N) + Math.Log(N) * (dfFull + 1);
            result.ModelComparisonAIC.Add(("Full Model", aicFull, bicFull));

            // The main-effects-only SSE is built by adding the interaction SS back into the full
            // SSE instead of refitting, so it depends on the SS type used for the effects.
            double sseMainOnly = sseFull;
            foreach (var e in result.Effects)
                if (e.FactorIndices.Length > 1) sseMainOnly += e.SS;

            int dfMainOnly = sumMainDf + 1;
            double aicMainOnly = N * Math.Log(sseMainOnly / N) + 2 * (dfMainOnly + 1);
            double bicMainOnly = N * Math.Log(sseMainOnly / N) + Math.Log(N) * (dfMainOnly + 1);
            result.ModelComparisonAIC.Add(("Main Effects Only", aicMainOnly, bicMainOnly));

            double sstAll = result.SST;
            // The null model has only an intercept and a variance, so k=2, which gives the
            // constant 4 for AIC and 2·ln N for BIC.
            double aicNull = N * Math.Log(sstAll / N) + 4;
            double bicNull = N * Math.Log(sstAll / N) + Math.Log(N) * 2;
            result.ModelComparisonAIC.Add(("Null (no factors)", aicNull, bicNull));
        }

        /// <summary>
        /// Rebuilds the warning list from scratch each time, from the cell counts, the normality
        /// and Levene results and each effect's power; fixed cut-offs are used throughout.
        /// </summary>
        private void ComputeValidationWarnings(TwoWayAnovaParameter param, TwoWayAnovaResult result)
        {
            result.ValidationWarnings = new List<string>();

            // CellCounts only holds observed combinations, so this counts entries stored as zero.
            int emptyCells = result.CellCounts.Values.Count(c => c == 0);
            if (emptyCells > 0)
                result.ValidationWarnings.Add($"{emptyCells} empty cell(s) — ANOVA results may be unreliable.");

            int smallCells = result.CellCounts.Values.Count(c => c > 0 && c < 5);
            if (smallCells > 0)
                result.ValidationWarnings.Add($"{smallCells} cell(s) have N < 5 — low statistical power.");

            if (result.CellCounts.Count > 0)
            {
                var nonZeroCounts = result.CellCounts.Values.Where(v => v > 0).ToList();
                if (nonZeroCounts.Count > 0)
                {
                    // The balance ratio compares the largest and smallest non-empty cell; a ratio
                    // above 3 adds a warning.
                    double maxMin = (double)nonZeroCounts.Max() / Math.Max(1, nonZeroCounts.Min());
                    if (maxMin > 3)
                        result.ValidationWarnings.Add($"Highly unbalanced design (max/min cell ratio = {maxMin:F1}). Type III SS recommended.");
                }
            }

            if (result.NormalDistributionTestResult != null && !double.IsNaN(result.NormalDistributionTestResult.ShapiroWilksPValue) && result.NormalDistributionTestResult.ShapiroWilksPValue < 0.05)
                result.ValidationWarnings.Add("Residual normality violated (Shapiro-Wilk). Consider transformation or permutation test.");

            if (result.VarianceTestResult != null && !double.IsNaN(result.VarianceTestResult.LevenePValue) && result.VarianceTestResult.LevenePValue < 0.05)
                result.ValidationWarnings.Add("Variance homogeneity violated (Levene). Consider HC3 correction.");

            foreach (var eff in result.Effects)
            {
                // Low power is reported only for non-significant effects whose power is a real
                // number below 0.5.
                if (!double.IsNaN(eff.PostHocPower) && eff.PostHocPower < 0.5 && eff.PValue > param.Alpha)
                    result.ValidationWarnings.Add($"{eff.Name}: very low power ({eff.PostHocPower:F2}). Study may be underpowered.");
            }
        }

        /// <summary>
        /// Each assumption gets a row with status PASS, FAIL, WARN or N/A; normality and variance
        /// rows show N/A when their tests were not run or gave NaN.
        /// </summary>
        private void ComputeAssumptionSummary(TwoWayAnovaParameter param, TwoWayAnovaResult result)
        {
            result.AssumptionSummary = new List<(string Assumption, string Status, string Detail)>();

            if (result.NormalDistributionTestResult != null && !double.IsNaN(result.NormalDistributionTestResult.ShapiroWilksPValue))
            {
                double p = result.NormalDistributionTestResult.ShapiroWilksPValue;
                result.AssumptionSummary.Add(("Normality (Shapiro-Wilk)", p >= 0.05 ? "PASS" : "FAIL", 
                    p >= 0.05 ? $"p = {p:F3}" : $"p = {p:F3} — consider transformation or permutation test"));
            }
            else
            {
                result.AssumptionSummary.Add(("Normality", "N/A", "Not tested"));
            }

            if (result.VarianceTestResult != null && !double.IsNaN(result.VarianceTestResult.LevenePValue))
            {
                double p = result.VarianceTestResult.LevenePValue;
                result.AssumptionSummary.Add(("Homoscedasticity (Levene)", p >= 0.05 ? "PASS" : "FAIL", 
                    p >= 0.05 ? $"p = {p:F3}" : $"p = {p:F3} — use HC3 correction"));
            }
            else
            {
                result.AssumptionSummary.Add(("Homoscedasticity", "N/A", "Not tested"));
            }

            if (result.CellCounts.Count > 0)
            {
                var nonZero = result.CellCounts.Values.Where(v => v > 0).ToList();
                if (nonZero.Count > 0)
                {
                    double ratio = (double)nonZero.Max() / Math.Max(1, nonZero.Min());
                    // Balance is PASS only for equal cell counts, WARN up to a max/min ratio of
                    // 1.5 and FAIL above that; a 6-versus-4 design, ratio 1.5, is WARN.
                    result.AssumptionSummary.Add(("Design Balance", ratio <= 1.0 ? "PASS" : ratio <= 1.5 ? "WARN" : "FAIL",
                        ratio <= 1.0 ? "Balanced" : $"Ratio {ratio:F1} — Type III SS recommended"));
                }
            }

            result.AssumptionSummary.Add(("Outliers (|stud. resid.| > 3)", result.NOutliers == 0 ? "PASS" : "WARN",
                result.NOutliers == 0 ? "No outliers" : $"{result.NOutliers} outlier(s) detected"));
        }

        /// <summary>
        /// Produces R and Python scripts that mirror the analysis, with column names and the SS
        /// type put into the text as they are; the scripts refer to a data frame named df.
        /// </summary>
        private void GenerateReproductionCode(TwoWayAnovaParameter param, TwoWayAnovaResult result)
        {
            string factorFormula = string.Join(" * ", param.FactorColumnNames);
            string depVar = param.NumericColumnName ?? "Y";

            // R code (uses car::Anova)
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("library(car)");
            sb.AppendLine("library(emmeans)");
            sb.AppendLine();
            // The R formula joins the factors with "*", which asks for all main effects and
            // interactions, the same effect set as the design matrix here.
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"model <- aov({depVar} ~ {factorFormula}, data = df)");
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"Anova(model, type = {param.SSType})");
            sb.AppendLine();
            
            foreach (string fac in param.FactorColumnNames)
            {
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"emmeans(model, pairwise ~ {fac}, adjust = \"tukey\")");
            }

            if (param.PerformSimpleEffects && param.FactorColumnNames.Count >= 2)
            {
                sb.AppendLine();
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"# Simple effects");
                sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"emmeans(model, pairwise ~ {param.FactorColumnNames[0]} | {param.FactorColumnNames[1]})");
            }

            result.RCode = sb.ToString();

            // Python code (uses statsmodels)
            sb.Clear();
            sb.AppendLine("import statsmodels.api as sm");
            sb.AppendLine("from statsmodels.formula.api import ols");
            sb.AppendLine();
            
            // In the statsmodels formula each factor is wrapped in C(...) so it is treated as
            // categorical.
            var interactionTerms = string.Join(" * ", param.FactorColumnNames.Select(f => $"C({f})"));
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"model = ols('{depVar} ~ {interactionTerms}', data=df).fit()");
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture, $"sm.stats.anova_lm(model, typ={param.SSType})");

            result.PythonCode = sb.ToString();
        }

        /// <summary>
        /// Pools within-group SS and df over groups with at least two values; with no such group
        /// the MSE is NaN, which the caller rejects as unusable.
        /// </summary>
        private static (double mse, int df) ComputePerEffectMseDf(System.Collections.Generic.Dictionary<string, double[]> cellGroups)
        {
            double ssw = 0;
            int dfw = 0;
            foreach (var kv in cellGroups.Values)
            {
                if (kv == null || kv.Length < 2) continue;
                double mean = kv.Average();
                foreach (var v in kv) ssw += (v - mean) * (v - mean);
                dfw += kv.Length - 1;
            }
            double mse = dfw > 0 ? ssw / dfw : double.NaN;
            return (mse, dfw);
        }

        /// <summary>
        /// k here is the observation index; the key joins that observation's level in every factor,
        /// for example "a|x" for levels a and x.
        /// </summary>
        private static string CellKey(int k, List<string[]> factors, int K)
        {
            var parts = new string[K];
            for (int i = 0; i < K; i++) parts[i] = factors[i][k];
            return string.Join("|", parts);
        }

        /// <summary>
        /// Reorder an observed-distinct-value list to follow the given canonical
        /// category order. Levels missing from the order go at the end in their
        /// original observation order. Levels not present in the data are dropped.
        /// </summary>
        private static List<string> ReorderByCategoryOrder(List<string> present, IReadOnlyList<string> order)
        {
            // Present [TBI, Sham, X] with order [Sham, TBI, Y] gives [Sham, TBI, X]: Y is dropped
            // because it was not observed, X comes last, and names repeated in the order are added
            // only once.
            var presentSet = new HashSet<string>(present, StringComparer.Ordinal);
            var ordered = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>(present.Count);
            foreach (var canonical in order)
            {
                if (presentSet.Contains(canonical) && ordered.Add(canonical))
                    result.Add(canonical);
            }
            foreach (var leftover in present)
                if (ordered.Add(leftover))
                    result.Add(leftover);
            return result;
        }

        /// <summary>
        /// Groups observations by their levels in the effect's factors only, keyed with the same
        /// "|" join as CellKey but over a subset of factors.
        /// </summary>
        private static Dictionary<string, double[]> CollapseCellsToEffect(
            double[] values, List<string[]> factors, int K,
            EffectId effect, List<string> factorNames)
        {
            var indices = effect.FactorIndices.ToArray();
            var dict = new Dictionary<string, List<double>>(StringComparer.Ordinal);
            for (int i = 0; i < values.Length; i++)
            {
                var parts = new string[indices.Length];
                for (int j = 0; j < indices.Length; j++) parts[j] = factors[indices[j]][i];
                var key = string.Join("|", parts);
                if (!dict.TryGetValue(key, out var bucket)) { bucket = new List<double>(); dict[key] = bucket; }
                bucket.Add(values[i]);
            }
            // The lists are copied to arrays for the post hoc input, and the result keeps the
            // ordinal comparer.
            return dict.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray(), StringComparer.Ordinal);
        }

        /// <summary>
        /// Yields every k-subset of 0..n-1 in lexicographic order, returning a copy each time
        /// because combo is changed between yields.
        /// </summary>
        private static IEnumerable<int[]> Combinations(int n, int k)
        {
            int[] combo = new int[k];
            for (int i = 0; i < k; i++) combo[i] = i;
            while (true)
            {
                yield return (int[])combo.Clone();
                // Finds the rightmost position that can still grow, increments it and resets the
                // positions after it; for n=3 and k=2 this gives [0,1], [0,2], [1,2], and then no
                // position can grow.
                int i = k - 1;
                while (i >= 0 && combo[i] == n - k + i) i--;
                if (i < 0) break;
                combo[i]++;
                for (int j = i + 1; j < k; j++) combo[j] = combo[j - 1] + 1;
            }
        }

        /// <summary>Mean of the observations in the cell (levelA of factor fA, levelB of factor fB); NaN if the cell is empty.</summary>
        private static double CellMeanFor(string levelA, string levelB, int fA, int fB, int N, double[] values, List<string[]> factors)
        {
            // Scans all N observations on every call, so each interaction contrast costs four full
            // passes for the means and four for the counts.
            double sum = 0;
            int count = 0;
            for (int i = 0; i < N; i++)
            {
                if (factors[fA][i] == levelA && factors[fB][i] == levelB)
                {
                    sum += values[i];
                    count++;
                }
            }
            return count > 0 ? sum / count : double.NaN;
        }

        /// <summary>Number of observations in the cell (levelA of factor fA, levelB of factor fB), at least 1.</summary>
        private static int CellCountFor(string levelA, string levelB, int fA, int fB, int N, List<string[]> factors)
        {
            int count = 0;
            for (int i = 0; i < N; i++)
            {
                if (factors[fA][i] == levelA && factors[fB][i] == levelB) count++;
            }
            // The floor of 1 keeps the SE formula from dividing by zero, although a contrast with
            // an empty cell is already skipped through the NaN mean.
            return Math.Max(count, 1);
        }

        /// <summary>RSS of OLS fit using only the first <paramref name="columnsKeep"/> columns of X (including index 0 = intercept).</summary>
        private static double TotalRssWith(Matrix<double> X, Vector<double> y, int N, int columnsKeep)
        {
            // Refits only the leading columns, which matches the sequential layout where each
            // effect block follows the blocks before it in effectSpecs order.
            try
            {
                var Xred = X.SubMatrix(0, N, 0, columnsKeep);
                // A singular prefix throws here and the caller gets NaN.
                var betaR = Xred.TransposeThisAndMultiply(Xred).Inverse().Multiply(Xred.TransposeThisAndMultiply(y));
                var resR = y - Xred.Multiply(betaR);
                return resR.DotProduct(resR);
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Sequential RSS refit failed for {Cols} columns", columnsKeep); return double.NaN; }
        }

        /// <summary>
        /// Type III SS is the increase in RSS when the effect's block is removed while every other
        /// block, including higher-order terms, stays in the model.
        /// </summary>
        private static double ComputeTypeIIISS(int startCol, int numCols, int totalCols,
            Matrix<double> X, Vector<double> y, int N, double rssFull)
        {
            // Keep all columns EXCEPT those of the current effect (startCol .. startCol+numCols-1)
            var keepCols = new List<int>(totalCols - numCols);
            for (int c = 0; c < totalCols; c++)
            {
                if (c < startCol || c >= startCol + numCols) keepCols.Add(c);
            }

            // When the column filter removes nothing, or removes everything, there is no model
            // comparison to make, and 0 is returned.
            if (keepCols.Count == 0 || keepCols.Count == totalCols) return 0.0;

            try
            {
                var Xred = Matrix<double>.Build.Dense(N, keepCols.Count, (r, ci) => X[r, keepCols[ci]]);
                var beta = Xred.TransposeThisAndMultiply(Xred).Inverse().Multiply(Xred.TransposeThisAndMultiply(y));
                var residuals = y - Xred.Multiply(beta);
                double rssReduced = residuals.DotProduct(residuals);
                // rssFull is the full-model SSE passed in by the caller; a failed reduced fit is
                // reported as 0.
                return rssReduced - rssFull;
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Type III reduced-model fit failed"); return 0.0; }
        }

        // Type II SS (Marginal): SS_j = RSS(X_{-j}) - RSS_full
        // Marginal: exclude the effect's spec AND any higher-order effects that contain it
        private static double ComputeTypeIISS(
            int idx,
            List<int[]> effectSpecs,
            List<(int start, int cols)> effectColRange,
            int totalCols, Matrix<double> X, Vector<double> y, int N)
        {
            // True when outer is a strictly higher-order effect holding every factor of inner; for
            // inner [0] it matches [0,1] and [0,2] but not [0] or [1,2].
            bool Contains(int[] outer, int[] inner)
            {
                if (outer.Length <= inner.Length) return false;
                foreach (int f in inner)
                    if (Array.IndexOf(outer, f) < 0) return false;
                return true;
            }

            var cols = effectSpecs[idx];
            var colsReduced = new List<int> { 0 }; // intercept
            var allCols = new List<int> { 0 }; // intercept + all effects

            for (int i = 0; i < effectSpecs.Count; i++)
            {
                var (start, numCols) = effectColRange[i];
                // Higher-order terms containing the effect are left out of both models. For A in a
                // two-factor design the comparison is intercept+A+B against intercept+B; for the
                // top interaction nothing is left out and the result equals type III.
                if (Contains(effectSpecs[i], cols)) continue; // superset of effect being tested: skip
                for (int c = start; c < start + numCols; c++) allCols.Add(c);
                if (i != idx)
                    for (int c = start; c < start + numCols; c++) colsReduced.Add(c);
            }

            // Equal column lists mean the effect added no columns, so the SS is 0.
            if (colsReduced.Count == allCols.Count) return 0.0;

            double rssReduced = RssWrapper(colsReduced);
            double rssFull    = RssWrapper(allCols);

            double ss = rssReduced - rssFull;
            // A failed fit gives NaN, which is reported as 0; negative rounding noise is clamped
            // to 0.
            return double.IsNaN(ss) ? 0.0 : Math.Max(0.0, ss);

            double RssWrapper(List<int> keepCols)
            {
                try
                {
                    var Xred = Matrix<double>.Build.Dense(N, keepCols.Count, (r, ci) => X[r, keepCols[ci]]);
                    var betaR = Xred.TransposeThisAndMultiply(Xred).Inverse()
                                   .Multiply(Xred.TransposeThisAndMultiply(y));
                    var resR = y - Xred.Multiply(betaR);
                    return resR.DotProduct(resR);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Type II reduced-model fit failed");
                    return double.NaN;
                }
            }
        }

        /// <summary>
        /// Build treatment-coded (reference-level) dummy codes: one column per combination of
        /// non-reference levels of the factors in the effect. Reference level = alphabetically first by
        /// ordinal comparer (matches the convention used by R <c>contr.treatment</c> defaults).
        /// </summary>
        private static void FillInteractionDummiesTreatment(
            int obsIdx, int[] factorIndices,
            List<List<string>> allLevels,
            List<string[]> factors,
            Matrix<double> X, int startCol)
        {
            // Only the observation's position among the ordinally sorted levels is used (stored in
            // slot 0); sizes hold levels-1 per factor, with a minimum of 1.
            int n = factorIndices.Length;
            var sortedLevels = new int[n][];
            var sizes = new int[n];
            for (int i = 0; i < n; i++)
            {
                int fIdx = factorIndices[i];
                var sortedNames = allLevels[fIdx].OrderBy(s => s, StringComparer.Ordinal).ToList();
                sortedLevels[i] = new int[sortedNames.Count];
                int myLevel = sortedNames.IndexOf(factors[fIdx][obsIdx]);
                sortedLevels[i][0] = myLevel;
                sizes[i] = Math.Max(sortedNames.Count - 1, 1);
            }

            int combinedSize = sizes.Aggregate(1, (a, b) => a * b);
            var combo = new int[n];
            for (int c = 0; c < combinedSize; c++)
            {
                double val = 1.0;
                for (int i = 0; i < n; i++)
                {
                    // A column is 1 only when, for every factor, the sorted index equals combo+1,
                    // so the reference level (index 0) gives an all-zero row. For levels b, a, c
                    // sorted as a, b, c: a gives (0,0), b gives (1,0) and c gives (0,1).
                    val *= sortedLevels[i][0] == combo[i] + 1 ? 1.0 : 0.0;
                }
                X[obsIdx, startCol + c] = val;
                // The combination advances like an odometer with the last factor fastest, the same
                // column order FillInteractionDummies uses, so both codings share effectColRange.
                for (int j = n - 1; j >= 0; j--)
                {
                    combo[j]++;
                    if (combo[j] < sizes[j]) break;
                    combo[j] = 0;
                }
            }
        }

        /// <summary>
        /// Writes one observation's sum-to-zero codes for one effect block: each column is the
        /// product of the per-factor codes of one combination of non-last levels.
        /// </summary>
        private static void FillInteractionDummies(int obsIdx, int[] factorIndices,
            List<List<string>> allLevels, List<string[]> factors,
            Matrix<double> X, int startCol)
        {
            int n = factorIndices.Length;
            // Get the level value for each factor of this observation
            var levelValues = new int[n];
            var sizes = new int[n];
            var sizesOrdered = new int[n];
            for (int i = 0; i < n; i++)
            {
                int fIdx = factorIndices[i];
                // Level indices follow allLevels order, so the last level in that list is the one
                // coded -1.
                levelValues[i] = allLevels[fIdx].IndexOf(factors[fIdx][obsIdx]);
                sizesOrdered[i] = allLevels[fIdx].Count;
                sizes[i] = Math.Max(allLevels[fIdx].Count - 1, 1);
            }

            // Generate all combinations of factors for interaction columns
            int combinedSize = sizes.Aggregate(1, (a, b) => a * b);
            var combo = new int[n];

            for (int c = 0; c < combinedSize; c++)
            {
                double val = 1.0;
                for (int i = 0; i < n; i++)
                {
                    // For a factor with levels A, B, C: A gives (1,0), B gives (0,1) and C gives
                    // (-1,-1). An interaction column multiplies these codes, so an observation at
                    // C×C gets +1 in every interaction column.
                    if (levelValues[i] == combo[i])
                        val *= 1.0; // effect coding
                    else if (levelValues[i] == sizesOrdered[i] - 1)
                        val *= -1.0; // sum-to-zero coding
                    else
                        val *= 0.0;
                }
                X[obsIdx, startCol + c] = val;

                // Increment combo
                for (int j = n - 1; j >= 0; j--)
                {
                    // Odometer increment with the last factor fastest: for two 2-column factors
                    // the columns are ordered (0,0), (0,1), (1,0), (1,1).
                    combo[j]++;
                    if (combo[j] < sizes[j]) break;
                    combo[j] = 0;
                }
            }
        }

        /// <summary>
        /// Joint Wald-SS for a dummy-coded q-block: SS = β̂'_T · ((X'X)^{-1}_{TT})^{-1} · β̂_T.
        /// </summary>
        private static double WaldSS(
            Vector<double> beta, Matrix<double> XtXinv, int start, int q)
        {
            // The coefficient block and the matching q×q block of (X'X)^-1 are copied out so the
            // quadratic form can be taken over that block alone.
            if (q <= 0) return 0.0;
            var bT = Vector<double>.Build.Dense(q);
            var bSub = Matrix<double>.Build.Dense(q, q);
            for (int r = 0; r < q; r++)
            {
                bT[r] = beta[start + r];
                for (int c = 0; c < q; c++)
                    bSub[r, c] = XtXinv[start + r, start + c];
            }
            try
            {
                // If the block cannot be inverted the SS is reported as 0, which makes F 0 and the
                // p-value 1.
                var inv = bSub.Inverse();
                // β̂^T · V_TT^{-1} · β̂
                var tmp = inv.Multiply(bT);  // V_TT^{-1} · β̂
                return bT.DotProduct(tmp);    // β̂^T · (above)
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Wald SS computation failed (singular matrix), returning 0"); return 0.0; }
        }

        /// <summary>
        /// Wald F-test: Wald SS of the block divided by (q · MSE).
        /// </summary>
        private static double WaldF(
            Vector<double> beta, Matrix<double> XtXinv, int start, int q, double mse)
        {
            // A non-positive or NaN MSE gives F 0, and the Wald SS is computed before that check.
            double ssWald = WaldSS(beta, XtXinv, start, q);
            if (q <= 0 || !(mse > 0)) return 0.0;
            return ssWald / (q * mse);
        }

        /// <summary>
        /// Generic Wald F-test from an arbitrary variance-covariance matrix (e.g. HC3-robust).
        /// F = β̂_T^T · V^{-1}_TT · β̂_T / q where q = number of columns in range.
        /// </summary>
        private static double WaldF(
            Vector<double> beta, Matrix<double> Vhc3, int start, int q)
        {
            // Here the covariance is already on the scale of β, so no MSE is needed. For a
            // one-column block F = β²/V, the squared robust z-statistic.
            if (q <= 0) return 0.0;
            var bT = Vector<double>.Build.Dense(q);
            var vSub = Matrix<double>.Build.Dense(q, q);
            for (int r = 0; r < q; r++)
            {
                bT[r] = beta[start + r];
                for (int c = 0; c < q; c++)
                    vSub[r, c] = Vhc3[start + r, start + c];
            }
            try
            {
                var inv = vSub.Inverse();
                var tmp = inv.Multiply(bT);
                // Dividing by q turns the Wald chi-square form into an F-scaled statistic that the
                // caller compares with F(q, dfE).
                return bT.DotProduct(tmp) / q;
            }
            catch (Exception ex) { _logger.LogDebug(ex, "HC3 Wald F computation failed (singular matrix), returning 0"); return 0.0; }
        }
    }
}
