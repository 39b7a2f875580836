/*
 * Fits nonlinear curve models to each data group and then adds statistics on top of each fit. The
 * public entry method runs the core fit, which applies seed expressions, can run one pooled fit
 * for shared parameters, and then handles each group in turn: it filters the data, estimates start
 * values, runs multi-start least squares (with differential evolution as an optional fallback),
 * and computes errors, curve bands and diagnostics. After the groups come inverse predictions and
 * pooled joint statistics. Optional steps then compare groups, rank alternative function families
 * or shared-parameter sets, and run a second fit for a two-model F-test. The ParameterStartValue
 * entries on the parameter object are shared, mutable state that several steps write to, so
 * alternative fits work on copies of them.
 */
using AutoDiff;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using MathNet.Numerics.Providers.LinearAlgebra;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;
using Dortetro.Analysis.Regression;
using Dortetro.Analysis.Regression.FunctionFamilies;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Apart from the static logger, the class keeps no state of its own. Several helpers write to
    /// the ParameterStartValue entries of the parameter object they receive: seed expressions set
    /// manual start values, and the shared-parameter fit sets IsFixed. These writes stay on the
    /// caller's object after a run ends.
    /// </summary>
    public class NonlinearRegressionManager
    {
        /// <summary>
        /// One logger serves every instance, because the field is static and built once through the
        /// host's factory.
        /// </summary>
        private static readonly ILogger<NonlinearRegressionManager> _logger
            = LogHost.For<NonlinearRegressionManager>();

        /// <summary>
        /// Progress values are fractions of 1. The core fit reports up to 0.8 across the groups and
        /// 0.82 for interpolation, and each later stage reports a fixed value between 0.85 and
        /// 0.905. Cancellation is checked here only between stages. Inside the core fit the token
        /// only reaches the per-group diagnostics.
        /// </summary>
        public NonlinearRegressionResult PerformNonlinearRegression(NonlinearRegressionParameter parameter, Action<string, double>? progressCallback = null, System.Threading.CancellationToken cancellationToken = default)
        {
            progressCallback?.Invoke("Fitting model...", 0.0);
            cancellationToken.ThrowIfCancellationRequested();

            // Throws AnalysisValidationException before any fitting when no function family is
            // selected. Every later stage reads the group entries this call produces.
            NonlinearRegressionResult result = NonlinearRegression(parameter, progressCallback, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            // The extra-sum-of-squares group test needs at least two entries in parameter.Groups.
            // It reads the fitted group entries from the result just built.
            if (parameter.CompareGroups && parameter.Groups.Count > 1)
            {
                progressCallback?.Invoke("Group comparison (Extra-Sum-of-Squares F-Test)...", 0.85);
                result.GroupComparisonResults = NonlinearRegressionGroupComparator.PNonlinearGroupComparison(parameter, result);
            }

            if (parameter.ComputePairwiseTests && parameter.Groups.Count > 1)
            {
                progressCallback?.Invoke("Pairwise group tests...", 0.88);
                result.PairwiseResults = NonlinearRegressionGroupComparator.ComputePairwiseGroupTests(parameter, result);
                // The summaries are built from the pairwise results and alpha, so they exist only
                // when the pairwise tests ran.
                result.ParameterComparisonSummaries = ParameterComparisonSummaryBuilder.Build(result.PairwiseResults, parameter.Alpha);
            }

            // The outer check accepts either flag. Asking only for relative potency therefore
            // still runs the EC50 ratio tests first, before the relative potency step that
            // follows.
            if (parameter.ComputeEC50RatioTest || parameter.ComputeRelativePotency)
            {
                if (parameter.Groups.Count > 1)
                {
                    progressCallback?.Invoke("EC50 ratio tests...", 0.89);
                    NonlinearRegressionGroupComparator.ComputeEC50RatioTests(result, parameter);
                }
            }

            if (parameter.ComputeRelativePotency && parameter.Groups.Count > 1)
            {
                progressCallback?.Invoke("Relative potency...", 0.895);
                NonlinearRegressionGroupComparator.ComputeRelativePotency(result, parameter);
            }

            // This check counts result.GroupResults, which also holds the entries of groups that
            // failed to converge. The neighbouring steps count parameter.Groups instead.
            if (parameter.UseMixedEffects && result.GroupResults.Count > 1)
            {
                progressCallback?.Invoke("Mixed effects model...", 0.87);
                NonlinearRegressionGroupComparator.ComputeMixedEffects(result, parameter);
            }

            // Schild analysis needs more than two groups, stricter than the other group steps,
            // which need more than one.
            if (parameter.PerformSchildAnalysis && parameter.Groups.Count > 2)
            {
                progressCallback?.Invoke("Schild analysis...", 0.892);
                NonlinearRegressionGroupComparator.ComputeSchildAnalysis(result, parameter);
            }

            cancellationToken.ThrowIfCancellationRequested();

            if (parameter.AutoModelSelection)
            {
                progressCallback?.Invoke("Auto model selection...", 0.9);
                // Auto selection reruns the whole core fit once for every loaded function family,
                // on its own copy of the parameters. Its cost therefore grows with the number of
                // families times the number of groups.
                result.ModelSelectionResults = PerformAutoModelSelection(parameter);
                // Weights are added only when requested. ApplyAkaikeWeights returns without
                // changes when fewer than two entries exist.
                if (parameter.ComputeAkaikeWeights)
                    ApplyAkaikeWeights(result.ModelSelectionResults);

                // Model-averaged prediction buffers, sized to the first group's observations
                if (parameter.ComputeAkaikeWeights && result.ModelSelectionResults.Count > 1)
                {
                    // Only converged models whose Akaike weight is a number count here. The
                    // ranking step leaves the weights of non-converged entries unchanged.
                    var convergedModels = result.ModelSelectionResults.Where(m => m.Converged && !double.IsNaN(m.AkaikeWeight)).ToList();
                    if (convergedModels.Count > 0 && result.GroupResults.Count > 0)
                    {
                        int nPoints = result.GroupResults[0].N;
                        result.ModelAveragedPredictions = new double[nPoints];
                        result.ModelAveragedSE = new double[nPoints];
                    }
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // ---- Two-model Extra-Sum-of-Squares F-Test ----
            // Runs a second complete fit with the user's selected alternative model and computes
            // ESS F-statistic. This is what populates ModelComparisons for the
            // non-auto-selection workflow. Skipped when not configured by the UI.
            if (parameter.CompareFunctionFamily != null)
            {
                progressCallback?.Invoke("Comparing models (Extra-Sum-of-Squares F-Test)...", 0.905);
                // Adds one comparison entry per primary group to result.ModelComparisons. If the
                // alternative fit throws, the list stays unchanged.
                PerformTwoModelComparison(parameter, result);
            }

            return result;
        }

        /// <summary>
        /// Computes the Extra-Sum-of-Squares F-Test between the primary model (already fitted)
        /// and an alternative model chosen via <see cref="NonlinearRegressionParameter.CompareFunctionFamily"/>.
        /// The alternative model is fitted on a model-comparison copy of the parameters; only the
        /// per-group SS / df / R² / AICc of that fit are used.
        /// </summary>
        private void PerformTwoModelComparison(NonlinearRegressionParameter parameter, NonlinearRegressionResult primary)
        {
            // The method adds nothing when no alternative family is set or the primary fit
            // produced no group entries.
            var altFamily = parameter.CompareFunctionFamily;
            if (altFamily == null) return;
            if (primary?.GroupResults == null || primary.GroupResults.Count == 0) return;

            // The start-value collection is replaced below by fresh objects. IsFixed and
            // ManualValue writes made during the alternative fit therefore land on those copies,
            // not on the caller's entries.
            var altParams = parameter.CopyForModelComparison();
            altParams.FunctionFamily = altFamily;

            // Start-value dialog-configured manual values are for the PRIMARY model's parameters and
            // don't match the alternative's parameter list. Replace them with the alternative's own
            // start-value settings.
            altParams.ParameterStartValues = new ObservableCollection<ParameterStartValue>();

            // Copies each field and every per-group value one by one, so the alternative fit can
            // change its entries without touching the comparison settings it came from.
            foreach (var originalPsv in parameter.CompareParameterStartValues)
            {
                var newPsv = new ParameterStartValue
                {
                    ParameterName = originalPsv.ParameterName,
                    UseManualStartValue = originalPsv.UseManualStartValue,
                    ManualValue = originalPsv.ManualValue,
                    IsFixed = originalPsv.IsFixed,
                    HasLowerBound = originalPsv.HasLowerBound,
                    LowerBound = originalPsv.LowerBound,
                    HasUpperBound = originalPsv.HasUpperBound,
                    UpperBound = originalPsv.UpperBound,
                    UseLogScale = originalPsv.UseLogScale,
                    IsConstantPerGroup = originalPsv.IsConstantPerGroup,
                };
                foreach (var kv in originalPsv.PerGroupValues)
                    newPsv.PerGroupValues[kv.Key] = kv.Value;
                // The copy keeps the source order. Later steps match start values by position
                // against the alternative family's parameter list.
                altParams.ParameterStartValues.Add(newPsv);
            }

            // No alternative start values configured: one default entry per alternative parameter
            if (altParams.ParameterStartValues.Count == 0)
            {
                foreach (var paramName in altFamily.ParameterNames)
                    altParams.ParameterStartValues.Add(new ParameterStartValue { ParameterName = paramName });
            }

            NonlinearRegressionResult altResult;
            try
            {
                // The alternative fit runs without progress reporting or cancellation. Any
                // exception it throws makes the method return without adding entries.
                altResult = NonlinearRegression(altParams);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Alternative-model fit failed; skipping model comparison");
                return;
            }

            // Both parameter counts are the full length of the family's name list, fixed
            // parameters included. Each df below is therefore N minus every parameter name.
            int altParamCount = altFamily.ParameterNames.Count;
            int primaryParamCount = parameter.FunctionFamily?.ParameterNames.Count ?? 0;
            string primaryName = parameter.FunctionFamily?.Name ?? "Model 1";
            string altName = altFamily.Name;

            foreach (var groupA in primary.GroupResults)
            {
                // Pairs groups by exact name. A primary group with no same-named alternative group
                // is compared against the alternative's first group instead.
                var groupB = altResult.GroupResults?.FirstOrDefault(x => x.GroupName == groupA.GroupName)
                          ?? altResult.GroupResults?.FirstOrDefault();
                // A group is skipped only when the alternative fit returned no group entries at
                // all.
                if (groupB == null) continue;

                // Sums of squares are recomputed from the stored residuals. A group without
                // residuals gives NaN, which later marks the comparison invalid.
                double ssA = SumOfSquares(groupA.Residuals);
                double ssB = SumOfSquares(groupB.Residuals);
                // Example: a group with N = 12 under a 4-parameter model gives dfA = 8. If the
                // alternative has 3 parameters, dfB = 9.
                int dfA = groupA.N - primaryParamCount;
                int dfB = groupB.N - altParamCount;

                // Argument order is model A, the primary, then model B, the alternative.
                // BuildModelComparison decides which of the two counts as the simpler model.
                var entry = BuildModelComparison(
                    primaryName, primaryParamCount, ssA, dfA, groupA.R2, groupA.AICc, groupA.HasConverged,
                    altName, altParamCount, ssB, dfB, groupB.R2, groupB.AICc, groupB.HasConverged,
                    groupA.GroupName, parameter.Alpha, parameter.CompareModelUseAicc);

                primary.ModelComparisons.Add(entry);
            }
        }

        /// <summary>
        /// Returns NaN for null input and 0 for an empty array, so only null residuals mark a
        /// comparison invalid through the NaN check.
        /// </summary>
        private static double SumOfSquares(double[]? residuals)
        {
            if (residuals == null) return double.NaN;
            double s = 0;
            foreach (var r in residuals) s += r * r;
            return s;
        }

        // Builds the model-selection entry. "Simple" = fewer parameters; on a tie model A counts as simple.
        // Decision criterion switches between AICc (delta-IC) and F-test (F-Test) based on the flag.
        private static NonlinearModelComparisonResult BuildModelComparison(
            string nameA, int kA, double ssA, int dfA, double r2A, double aiccA, bool convA,
            string nameB, int kB, double ssB, int dfB, double r2B, double aiccB, bool convB,
            string? groupName, double alpha, bool useAicc)
        {
            // Example: kA = 4 and kB = 3 make B the simple model. With equal counts, A is taken as
            // simple and the entry becomes invalid below, because the parameter counts do not
            // differ.
            bool aIsSimple = kA <= kB;
            string simpleName = aIsSimple ? nameA : nameB;
            int kSimple = aIsSimple ? kA : kB;
            double ssSimple = aIsSimple ? ssA : ssB;
            double aiccSimple = aIsSimple ? aiccA : aiccB;
            double r2Simple = aIsSimple ? r2A : r2B;
            int dfSimple = aIsSimple ? dfA : dfB;

            string complexName = aIsSimple ? nameB : nameA;
            int kComplex = aIsSimple ? kB : kA;
            double ssComplex = aIsSimple ? ssB : ssA;
            double aiccComplex = aIsSimple ? aiccB : aiccA;
            double r2Complex = aIsSimple ? r2B : r2A;
            int dfComplex = aIsSimple ? dfB : dfA;

            var result = new NonlinearModelComparisonResult
            {
                GroupName = groupName ?? "",
                SimpleModelName = simpleName,
                SimpleParamCount = kSimple,
                SimpleSS = ssSimple,
                SimpleDf = dfSimple,
                SimpleAICc = aiccSimple,
                SimpleR2 = r2Simple,
                ComplexModelName = complexName,
                ComplexParamCount = kComplex,
                ComplexSS = ssComplex,
                ComplexDf = dfComplex,
                ComplexAICc = aiccComplex,
                ComplexR2 = r2Complex,
                Alpha = alpha,
                UsedAicc = useAicc
            };

            // An entry is valid only when both fits converged, the parameter counts and df differ,
            // and both sums of squares are positive numbers. A perfect fit with SS = 0 therefore
            // counts as invalid.
            bool bothConverged = convA && convB;
            bool paramDiff = kSimple != kComplex;
            bool dfOk = ! (dfSimple == dfComplex);
            bool ssOk = ssSimple > 0 && ssComplex > 0 && !double.IsNaN(ssSimple) && !double.IsNaN(ssComplex);

            result.IsValid = bothConverged && paramDiff && dfOk && ssOk;

            if (!result.IsValid)
            {
                // When the entry is invalid and both fits converged, the complex model is named as
                // preferred. Otherwise model A is named if it converged, and B in every other
                // case, even when B did not converge either.
                result.PreferredModelName = bothConverged
                    ? complexName
                    : (convA ? nameA : nameB);
                return result;
            }

            // The F statistic, its degrees of freedom and its p-value come from the shared group
            // comparator. Only valid entries reach this call, so DFn and DFd are never built from
            // equal parameter counts.
            var ftest = NonlinearRegressionGroupComparator.CompareModels(complexName, kComplex, ssComplex, dfComplex, simpleName, kSimple, ssSimple, dfSimple);
            result.F = ftest.F;
            result.DFn = ftest.DFn;
            result.DFd = ftest.DFd;
            result.PValue = ftest.PValue;
            result.NullHypothesis = ftest.NullHypothesis;
            result.AlternativeHypothesis = ftest.AlternativeHypothesis;
            // Store the raw comparison (Model1=complex, Model2=simple) so the caller can
            // direct it into either GroupComparisonResults or ModelComparisons.
            result.ModelName1 = complexName;
            // These lower-case members are set as they stand. Model 1 holds the complex side and
            // model 2 the simple side, matching the argument order passed to CompareModels.
            result.parameterCount1 = kComplex;
            result.ModelName2 = simpleName;
            result.parameterCount2 = kSimple;

            // Decision criterion: AICc prefers the complex model when its AICc is lower (falls back to
            // the p-value when either AICc is NaN); F-test prefers it when p-value < alpha.
            if (useAicc)
            {
                // Example in AICc mode: complex AICc −10 against simple −8 prefers the complex
                // model whatever the p-value. If either AICc is NaN, the p-value is compared with
                // alpha instead.
                result.PrefersComplexModel = !double.IsNaN(aiccComplex) && !double.IsNaN(aiccSimple)
                    ? aiccComplex < aiccSimple
                    : result.PValue < alpha;
            }
            else
            {
                result.PrefersComplexModel = result.PValue < alpha;
            }
            // The preferred name follows the decision flag, so in F-test mode a p-value exactly
            // equal to alpha keeps the simple model.
            result.PreferredModelName = result.PrefersComplexModel ? complexName : simpleName;

            return result;
        }

        /// <summary>
        /// Core pipeline. A result entry is appended for every group in parameter.Groups, in that
        /// order, whether or not the group converged. Callers that read N or group names by index
        /// depend on this order.
        /// </summary>
        private NonlinearRegressionResult NonlinearRegression(NonlinearRegressionParameter parameter, Action<string, double>? progressCallback = null, System.Threading.CancellationToken cancellationToken = default)
        {
            var result = new NonlinearRegressionResult();
            // Checked before the stopwatch starts and before any start-value entry is changed, so
            // a missing family leaves the parameter object untouched.
            if (parameter.FunctionFamily == null)
                throw new AnalysisValidationException("No function family selected. Please choose a model before running nonlinear regression.");

            var swTotal = Stopwatch.StartNew();

            // ---- Apply the family's seed expressions, then fall back to the family's derived
            // expressions when the caller supplied none. ----
            ApplySeedExpressions(parameter);
            // The default derived expressions are written back onto the parameter object. They
            // stay set for any later run that reuses the same object.
            if (string.IsNullOrWhiteSpace(parameter.DerivedParameterExpressions)
                && parameter.FunctionFamily?.DerivedExpressions is { Count: > 0 } derived)
            {
                parameter.DerivedParameterExpressions = string.Join(";", derived);
            }

            // ---- Global fit for shared parameters (Prism-style: WRSS summed across groups) ----
            var sharedStats = FitSharedParameters(parameter, progressCallback);

            // groupIdx is only used for progress reporting. It counts every group, whether or not
            // the group converged.
            int groupIdx = 0;
            int totalGroups = parameter.Groups.Count;

            foreach (var group in parameter.Groups)
            {
                var swGroup = Stopwatch.StartNew();

                // Example: with 4 groups, the third group (index 2) starts at 0.4 and has a span
                // of 0.2, so its diagnostics report between 0.4 and 0.6.
                double groupBase = (double)groupIdx / totalGroups * 0.8; // 0..80% for fitting
                double groupSpan = 0.8 / totalGroups;
                string groupLabel = totalGroups > 1 ? $" [{group}]" : "";

                progressCallback?.Invoke("Fitting" + groupLabel + "...", groupBase);

                // Each input row is a one-element array holding x. Rows are taken from the
                // complete tuples whose group label equals the current group.
                double[][] inputs = (from p in parameter.XYTuples where p.Group == @group select new double[] { p.X }).ToArray();
                double[] outputs = (from p in parameter.XYTuples where p.Group == @group select p.Y).ToArray();

                // Filter and censor data
                FilterAndCensorData(parameter, ref inputs, ref outputs);

                // Per-group constant parameters: temporarily override IsFixed/ManualValue so the
                // fit honours the constant's group value. Disposing the overlay restores the
                // shared PSVs so the next group starts from a clean state.
                using (BeginPerGroupConstantOverlay(parameter, group))
                {
                    // Rule-based start values from the group's x/y data
                    var firstColumn = ArrayExtensions.GetColumn(inputs, 0);
                    double[] startValues = RegressionUtils.GetStartValues2D(firstColumn, outputs, parameter.FunctionFamily.Rules, parameter.ParameterStartValues);

                    // Smart start-value estimation for EC50, Hill slope, Ceiling
                    // (Prism-style: derive start values from data before fitting)
                    try
                    {
                        // This replaces the rule-based array computed just before, because
                        // EstimateSmartStartValues runs the same rule step itself before refining.
                        // The earlier array survives only if smart estimation throws an arithmetic
                        // or argument exception.
                        startValues = EstimateSmartStartValues(parameter, inputs, outputs);
                    }
                    catch (ArithmeticException) { /* smart estimation is optional */ }
                    catch (ArgumentException) { /* smart estimation is optional */ }

                    // Reapply per-group overlay AFTER smart estimation: the group's own constant
                    // values take precedence over the estimated starts.
                    ReapplyPerGroupConstantsToStartValues(parameter, group, startValues);

                    // Multi-start / global optimisation fitting
                    var (rmodel, model2, converged, msTotal, msConverged, bestRSS) =
                        PerformMultiStartFitting(parameter, startValues, inputs, outputs);
                    // A fit that does not converge is dropped. The group then gets only a failure
                    // entry carrying the multi-start counts and the start values tried.
                    bool hasConverged = converged;

                    // If converged, compute core statistics and populate the result entry
                    if (hasConverged)
                    {
                    // Also returns the residuals, full Jacobian, sizes, mean squared error, error
                    // df and unscaled covariance. The diagnostics below reuse these values instead
                    // of recomputing them.
                    var groupResult = ComputeCoreStatisticsAndBuildResult(
                        rmodel, model2, parameter, inputs, outputs, startValues,
                        group, hasConverged, msTotal, msConverged, bestRSS,
                        out double[] residuals, out double[,] jacobian, out int n_, out int p_,
                        out double mse_, out int dfe_, out double[,] covarianceMatrix_);

                    // The curve grid and bands use the group's full tuple list from the parameter,
                    // so they span x values removed by the range filter or by excluded indices.
                    // They use the core fit's covariance, computed before any robust or weighted
                    // refit.
                    CalculateFunctionPoints(parameter, parameter.XYTuples, groupResult, covarianceMatrix_, model2, dfe_, parameter.Alpha);

                    // Runs before RunGroupDiagnostics. The normality tests therefore use the
                    // ordinary least-squares residuals, not those of a later robust or weighted
                    // refit.
                    RunNormalDistributionTests(groupResult, parameter, group);

                    RunGroupDiagnostics(groupResult, rmodel, model2, parameter, inputs, outputs,
                        residuals, jacobian, n_, p_, mse_, dfe_, covarianceMatrix_,
                        group, groupLabel, groupBase, groupSpan, swGroup, progressCallback, cancellationToken);

                    result.GroupResults.Add(groupResult);
                    }
                    else
                    {
                        // The failure entry has no regression, residuals or statistics. Joint
                        // statistics skip it because it is not marked converged, and the
                        // prediction step skips it because it has no regression.
                        var failedEntry = new NonlinearRegressionResultEntry
                        {
                            HasConverged = false,
                            GroupName = group,
                            MultiStartTotal = msTotal,
                            MultiStartConverged = msConverged,
                            MultiStartBestRSS = bestRSS,
                            StartValues = startValues
                        };
                        failedEntry.ValidationWarnings.Add(
                            $"Convergence failed for group '{group}': {msConverged}/{msTotal} multi-start attempts converged. " +
                            "Try different start values, a simpler model, or check the data for outliers.");
                        result.GroupResults.Add(failedEntry);
                        _logger.LogConvergenceFailed(msTotal, msConverged, 0);
                        _logger.LogWarning("[NLR] Convergence failed for group '{Group}' ({Converged}/{Total} multi-starts converged)", group, msConverged, msTotal);
                    }

                    // Time is measured per group from the stopwatch started at the top of the
                    // loop, including diagnostics and the failure path.
                    _logger.LogDebug("[NLR Profiling] [{Group}] Total group: {ElapsedMs} ms", group, swGroup.ElapsedMilliseconds);

                    // The counter only moves the progress base for the next group.
                    groupIdx++;
                } // End per-group constant overlay (BeginPerGroupConstantOverlay / End)
            }

            // interpolate unknowns
            if (parameter.IncompleteTuples.Count > 0)
            {
                progressCallback?.Invoke("Interpolating unknowns...", 0.82);
                MakePredictions(parameter.IncompleteTuples, result, parameter);
            }

            // ---- Joint analysis across all groups (Prism-style summary) ----
            ComputeJointStatistics(parameter, result);

            // Inject shared-parameter global fit standard errors into group results
            if (sharedStats != null && sharedStats.Count > 0)
                ApplySharedParameterStats(result, parameter, sharedStats);

            _logger.LogDebug("[NLR Profiling] TOTAL: {ElapsedMs} ms ({GroupCount} groups)", swTotal.ElapsedMilliseconds, totalGroups);
            var convergedCount = result.GroupResults.Count(g => g.HasConverged);
            _logger.LogAnalysisCompleted("NonlinearRegression", totalGroups, convergedCount, double.NaN);
            // Reports 1.0 at the end of the core fit. The public entry method may report lower
            // values after this for its later stages.
            progressCallback?.Invoke("Done.", 1.0);

            return result;
        }

        /// <summary>
        /// Per-group overlay of PSV values determined by each ParameterStartValue's
        /// <see cref="ParameterStartValue.IsConstantPerGroup"/> + <see cref="ParameterStartValue.PerGroupValues"/>
        /// flags. The overlay temporarily remaps Begin: psv.IsFixed = true (so the
        /// fit pins it at PerGroupValues[group]), psv.ManualValue = groupValue.
        /// End: restores the original flags + value so the next group's Begin
        /// sees the source state. Callers should wrap the group fit in <c>using</c>.
        /// </summary>
        private static PerGroupConstantOverlay BeginPerGroupConstantOverlay(NonlinearRegressionParameter parameter, string groupName)
        {
            // Returns an overlay even when no entry qualifies; disposing it then does nothing.
            // Example: PerGroupValues {"A": 2.5} while fitting group "A" sets IsFixed true and
            // ManualValue 2.5. In group "B" the entry is left as it is.
            var overlay = new PerGroupConstantOverlay();
            if (parameter.ParameterStartValues == null) return overlay;

            foreach (var psv in parameter.ParameterStartValues)
            {
                if (psv is null) continue;
                if (!psv.IsConstantPerGroup) continue;
                if (!psv.PerGroupValues.TryGetValue(groupName, out double constVal)) continue;

                // The snapshot is taken before the changes, so Dispose puts back the earlier
                // state. That includes a fixed state already set by the shared-parameter fit.
                overlay.Push(psv);
                psv.IsFixed = true;
                psv.UseManualStartValue = true;
                psv.ManualValue = constVal;
            }
            return overlay;
        }

        /// <summary>
        /// Reapply per-group constants to the startValues array AFTER smart estimation (which
        /// only sees the group's x/y data). The group's own authored value wins over the smart start.
        /// </summary>
        private static void ReapplyPerGroupConstantsToStartValues(
            NonlinearRegressionParameter parameter, string groupName, double[] startValues)
        {
            // Matches entries to parameters by name rather than by position. The j-th start value
            // is overwritten only when the entry for the j-th family parameter has a value for
            // this group.
            if (parameter.ParameterStartValues == null) return;
            var pNames = parameter.FunctionFamily?.ParameterNames;
            if (pNames == null) return;

            for (int j = 0; j < pNames.Count && j < startValues.Length; j++)
            {
                var psv = parameter.ParameterStartValues.FirstOrDefault(p => p.ParameterName == pNames[j]);
                if (psv is null) continue;
                if (!psv.IsConstantPerGroup) continue;
                if (!psv.PerGroupValues.TryGetValue(groupName, out double v)) continue;
                startValues[j] = v;
            }
        }

        // ---- Percentile (0–100) of an ascending-sorted array, linearly interpolated between neighbours. ----
        internal static double InterpolatedPercentile(double[] sortedAsc, double pct)
        {
            // Needs at least one element. Example: sorted [1,2,3,4,5] at 68.27 gives idx 2.7308,
            // lo 2, hi 3, frac 0.7308, so the result is 3·0.2692 + 4·0.7308 = 3.7308. At 100 the
            // upper index is capped at the last element.
            double idx = pct / 100.0 * (sortedAsc.Length - 1);
            int lo = (int)Math.Floor(idx);
            int hi = Math.Min(lo + 1, sortedAsc.Length - 1);
            double frac = idx - lo;
            return sortedAsc[lo] * (1.0 - frac) + sortedAsc[hi] * frac;
        }

        /// <summary>
        /// Records only IsFixed, UseManualStartValue and ManualValue. Bounds and per-group values
        /// are never changed by the overlay, so they need no restoring.
        /// </summary>
        private sealed class PerGroupConstantOverlay : IDisposable
        {
            private readonly List<(ParameterStartValue psv, bool origIsFixed, bool origUseManual, double origManualValue)> _entries = new();
            /// <summary>
            /// Each push keeps the entry's values from before the caller changes them, so restoring
            /// gives back exactly the state the group fit started from.
            /// </summary>
            public void Push(ParameterStartValue psv) =>
                _entries.Add((psv, psv.IsFixed, psv.UseManualStartValue, psv.ManualValue));
            /// <summary>
            /// Restores in the order entries were pushed and then clears the list, so a second
            /// Dispose call changes nothing.
            /// </summary>
            public void Dispose()
            {
                foreach ((ParameterStartValue psv, bool origIsFixed, bool origUseManual, double origManualValue) in _entries)
                {
                    psv.IsFixed = origIsFixed;
                    psv.UseManualStartValue = origUseManual;
                    psv.ManualValue = origManualValue;
                }
                _entries.Clear();
            }
        }

        /// <summary>
        /// Computes pooled/joint statistics across all groups (residual df, R², AIC, BIC,
        /// residual SD) — mirrors Prism's "Values analyzed" + global fit diagnostics block.
        /// </summary>
        private static void ComputeJointStatistics(NonlinearRegressionParameter parameter, NonlinearRegressionResult nlrResult)
        {
            // Leaves every joint field at its current value when there are no groups or no
            // converged groups with residuals.
            if (nlrResult.GroupResults == null || nlrResult.GroupResults.Count == 0) return;

            var converged = nlrResult.GroupResults
                .Where(g => g != null && g.HasConverged && g.Residuals != null)
                .ToList();
            if (converged.Count == 0) return;

            int jointN = 0;
            double jointSSE = 0;        // sum of squared residuals across all groups
            double sumY = 0;            // for SS_tot (use residual + predicted to recover Y)
            int totalY = 0;
            foreach (var g in converged)
            {
                // The filter above guarantees residuals exist here. Every converged group adds its
                // points to N and to the SSE.
                int n = g.Residuals!.Length;
                jointN += n;
                for (int i = 0; i < n; i++) jointSSE += g.Residuals[i] * g.Residuals[i];
                // Observed Y is rebuilt as fitted value plus residual. A group whose fitted values
                // are missing or of a different length adds to N and SSE but not to the mean or
                // the total sum of squares.
                if (g.FittedValues != null && g.FittedValues.Length == n)
                {
                    for (int i = 0; i < n; i++)
                    {
                        double yActual = g.FittedValues[i] + g.Residuals[i];
                        sumY += yActual;
                        totalY++;
                    }
                }
            }

            // When no group has usable fitted values, the mean is NaN and the loop below skips
            // every group. SS_tot stays 0 and R² becomes NaN.
            double mean = totalY > 0 ? sumY / totalY : double.NaN;
            double jointSS_Tot = 0;
            foreach (var g in converged)
            {
                if (g.FittedValues == null || g.Residuals == null) continue;
                int n = g.Residuals.Length;
                if (g.FittedValues.Length != n) continue;
                for (int i = 0; i < n; i++)
                {
                    double yActual = g.FittedValues[i] + g.Residuals[i];
                    jointSS_Tot += (yActual - mean) * (yActual - mean);
                }
            }

            // Shared parameters appear once in the model, not once per group.
            var sharedNames = string.IsNullOrWhiteSpace(parameter.SharedParameterNames)
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(
                    parameter.SharedParameterNames.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()),
                    StringComparer.OrdinalIgnoreCase);

            // Example: 4 family parameters with 1 shared leaves 3 parameters estimated separately
            // in each group.
            int paramCountModel = parameter.FunctionFamily?.ParameterNames?.Count ?? 0;
            int sharedCountInFitted = sharedNames.Count;
            int perGroupFixed = Math.Max(0, paramCountModel - sharedCountInFitted);

            // Per-group parameters count once per converged group, minus the parameters whose
            // value the user supplied as a per-group constant for that group.
            int paramCountAcross = 0;
            // Example: 3 converged groups, one of which has a per-group constant, with 1 shared
            // and 3 per-group parameters, gives 1 + 3 + 3 + 2 = 9 parameters.
            foreach (var g in converged)
            {
                var grpParams = parameter.ParameterStartValues;
                int grpCount = grpParams?.Count(psv => psv is not null
                    && psv.IsConstantPerGroup
                    && psv.PerGroupValues.ContainsKey(g.GroupName ?? "")) ?? 0;
                int paramCountInGroup = Math.Max(0, perGroupFixed - grpCount);
                paramCountAcross += paramCountInGroup;
            }

            int paramCount = sharedCountInFitted + paramCountAcross;
            // Joint df is floored at 1, so the residual SD below stays finite even when parameters
            // outnumber points.
            int jointDf = Math.Max(1, jointN - paramCount);
            // RMSE divides by the point count; Sy divides by the residual df. Sy is therefore the
            // larger of the two whenever parameters are counted.
            double jointRmse = Math.Sqrt(jointSSE / Math.Max(1, jointN));
            double jointSy = Math.Sqrt(jointSSE / jointDf);
            double jointR2 = jointSS_Tot > 0 ? 1.0 - jointSSE / jointSS_Tot : double.NaN;
            // The adjusted R² needs N − k − 1 > 0 and a defined R². Otherwise it is NaN.
            double jointAdjR2 = (jointN - paramCount - 1) > 0 && !double.IsNaN(jointR2)
                ? 1.0 - (1.0 - jointR2) * (jointN - 1.0) / (jointN - paramCount - 1.0)
                : double.NaN;

            int aParam = paramCount + 1;  // +1 for σ estimation (consistent with group-level AIC/BIC)
            // Example: N = 30, SSE = 3 and 9 parameters give k = 10, so AIC = 30·ln(0.1) + 20 =
            // −49.08. Zero SSE makes AIC and BIC NaN.
            double jointAIC = jointSSE > 0 ? jointN * Math.Log(jointSSE / jointN) + 2.0 * aParam : double.NaN;
            // This value is only the small-sample correction term. Example: 2·10·11/(30−10−1) =
            // 11.58, so the AICc stored below is −49.08 + 11.58 = −37.50. It is NaN when N ≤ k +
            // 1.
            double jointAICc = (jointN - aParam - 1) > 0
                ? 2.0 * aParam * (aParam + 1.0) / (jointN - aParam - 1.0) : double.NaN;
            double cAIC = !double.IsNaN(jointAIC) && !double.IsNaN(jointAICc)
                ? jointAIC + jointAICc : double.NaN;
            // BIC uses ln(n).
            double jointBIC = jointSSE > 0 ? jointN * Math.Log(jointSSE / jointN) + aParam * Math.Log(jointN) : double.NaN;

            // The stored JointAICc is the sum AIC + correction. Shared-parameter ranking compares
            // configurations by this value.
            nlrResult.JointN = jointN;
            nlrResult.JointParamCount = paramCount;
            nlrResult.JointDf = jointDf;
            nlrResult.JointSS = jointSSE;
            nlrResult.JointSSTotal = jointSS_Tot;
            nlrResult.JointSy = jointSy;
            nlrResult.JointRmse = jointRmse;
            nlrResult.JointR2 = jointR2;
            nlrResult.JointAdjR2 = jointAdjR2;
            nlrResult.JointAIC = jointAIC;
            nlrResult.JointAICc = cAIC;
            nlrResult.JointBIC = jointBIC;
        }

        /// <summary>
        /// Evaluates the seed-expression grammar (see <see cref="SeedExpression"/>) for every
        /// non-fixed, non-per-group parameter in the family, overriding the rule-based start
        /// value with the value returned by the expression — e.g. <c>s0 = sqrt((max - min) / rate)</c>.
        /// Expressions that fail to parse or evaluate leave the existing start value untouched.
        /// </summary>
        private static void ApplySeedExpressions(NonlinearRegressionParameter parameter)
        {
            // Does nothing unless the family defines seed expressions and there are data points.
            var family = parameter.FunctionFamily;
            if (family?.SeedExpressions == null || family.SeedExpressions.Count == 0) return;
            if (family.ParameterNames == null || parameter.ParameterStartValues == null) return;
            if (parameter.XYTuples == null || parameter.XYTuples.Count == 0) return;

            // Seeds are computed once from the pooled points of every group, before any range
            // filter or exclusion. Every group therefore starts from the same seeded values.
            double[] xAll = parameter.XYTuples.Select(t => t.X).ToArray();
            double[] yAll = parameter.XYTuples.Select(t => t.Y).ToArray();

            // Per-group constants, when present, are injected as the synthesized "group"
            // vector (one entry per group in parameter.Groups order).
            double[] groupAll = System.Array.Empty<double>();

            // Only the first entry flagged constant-per-group supplies the group vector. Groups
            // without a value for that entry get 0.
            var constPsv = parameter.ParameterStartValues.FirstOrDefault(p => p is not null && p.IsConstantPerGroup);
            if (constPsv is not null && parameter.Groups is { Count: > 0 })
            {
                groupAll = parameter.Groups.Select(g =>
                    constPsv.PerGroupValues.TryGetValue(g, out double v) ? v : 0.0).ToArray();
            }

            // Expressions are paired with parameter names by position. The shorter of the two
            // lists sets how many are evaluated.
            for (int i = 0; i < family.ParameterNames.Count && i < family.SeedExpressions.Count; i++)
            {
                string expr = family.SeedExpressions[i];
                if (string.IsNullOrWhiteSpace(expr)) continue;
                string pname = family.ParameterNames[i];

                var psv = parameter.ParameterStartValues.FirstOrDefault(p => p is not null && p.ParameterName == pname);
                // Constant-per-group and fixed parameters keep their values. This runs before the
                // shared-parameter fit, so shared parameters are still free here unless an earlier
                // run already fixed them.
                if (psv is null || psv.IsConstantPerGroup || psv.IsFixed) continue;

                // The expression receives the manual value as its current guess, or 1.0 when no
                // manual value is set.
                double currentGuess = psv.UseManualStartValue ? psv.ManualValue : 1.0;
                var result = SeedExpression.Evaluate(expr, xAll, yAll, groupAll, currentGuess);
                if (!result.Ok) continue;

                // Marking the value as manual also makes smart start estimation skip this
                // parameter. The value stays on the caller's entry after the run.
                psv.UseManualStartValue = true;
                psv.ManualValue = result.Value;
            }
        }

        /// <summary>
        /// Performs a single combined (global) least-squares fit so that parameters marked as
        /// shared are estimated once across all groups, and fixes them on the start values for
        /// the per-group fits. Returns per-parameter global-fit statistics
        /// (paramName, groupName, SE, CI_lower, CI_upper) computed from the joint covariance matrix
        /// of all estimated parameters, or null if not applicable.
        /// </summary>
        private List<(string paramName, string? groupName, double se, double ciLo, double ciHi)>? FitSharedParameters(
            NonlinearRegressionParameter parameter, Action<string, double>? progressCallback)
        {
            // A null result tells the caller there are no pooled statistics to apply. That is the
            // case when no names are given or there is only one group.
            if (string.IsNullOrWhiteSpace(parameter.SharedParameterNames)) return null;
            if (parameter.Groups.Count <= 1) return null; // pointless with single group

            try
            {
                // Keeps only names that exactly match a family parameter, case-sensitive, after
                // trimming. If none match, the pooled fit is skipped.
                var sharedNames = parameter.SharedParameterNames
                    .Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(n => parameter.FunctionFamily.ParameterNames.Any(p => string.Equals(p, n, StringComparison.Ordinal)))
                    .ToList();
                if (sharedNames.Count == 0) return null;

                progressCallback?.Invoke("Global fit (shared parameters)...", 0.05);

                // Build combined dataset
                var xAll = parameter.XYTuples.Select(t => t.X).ToArray();
                var yAll = parameter.XYTuples.Select(t => t.Y).ToArray();
                var groupIds = parameter.XYTuples.Select(t => t.Group).ToArray();

                // The model builder fills usedParams with one name per coefficient column. Shared
                // parameters keep their own name, and each free parameter gets one column per
                // group, named as shown further down.
                var usedParams = new List<string>();
                var nls = RegressionUtils.GetGlobalLeastSquaresModel(
                    parameter.FunctionFamily.Term,
                    parameter.FunctionFamily.ParameterNames.ToArray(),
                    xAll, yAll, groupIds,
                    parameter.FunctionFamily.Rules,
                    parameter.ParameterStartValues,
                    0, "x", sharedNames, usedParams);

                var matrix = RegressionUtils.GetInputMatrixForGlobal(xAll, groupIds);
                var result = nls.Learn(matrix, yAll);
                var coefs = result.Coefficients;

                // Set shared params as fixed on the PSVs so each group's fit reuses fixed values
                foreach (var sharedParam in sharedNames)
                {
                    int idx = usedParams.IndexOf(sharedParam);
                    if (idx >= 0 && idx < coefs.Length && double.IsFinite(coefs[idx]))
                    {
                        // The fixed value is written onto the caller's entry. Every later group
                        // fit starts with that parameter fixed, and it stays fixed after the run.
                        var psv = parameter.ParameterStartValues.FirstOrDefault(p => p.ParameterName == sharedParam);
                        if (psv is not null)
                        {
                            psv.IsFixed = true;
                            psv.ManualValue = coefs[idx];
                            psv.UseManualStartValue = true;
                        }
                    }
                }

                // Joint covariance matrix from the global fit (captures shared + free param correlations).
                // Each returned entry is (paramName, groupName, SE, CI_lower, CI_upper).
                var perParamStats = new List<(string paramName, string? groupName, double se, double ciLo, double ciHi)>();
                // A failure in this inner block loses only the pooled statistics. The shared
                // values fixed above stay in place.
                try
                {
                    int nj = matrix.Length;
                    int pj = coefs.Length;
                    // Needs more points than coefficients, so the residual df used for the t and F
                    // quantiles below is at least 1.
                    if (nj > pj && pj > 0)
                    {
                        var jacobian = new double[nj, pj];
                        var grad = new double[pj];
                        for (int i = 0; i < nj; i++)
                        {
                            // Each Jacobian row is the model gradient at the pooled estimate for
                            // one data row.
                            nls.Gradient(coefs, matrix[i], grad);
                            for (int k = 0; k < pj; k++) jacobian[i, k] = grad[k];
                        }

                        double rss = 0;
                        for (int i = 0; i < nj; i++)
                        {
                            double r = yAll[i] - result.Transform(matrix[i]);
                            rss += r * r;
                        }
                        // The mean squared error scales the unscaled inverse of JᵀJ into a
                        // covariance.
                        double mse = rss / (nj - pj);

                        var XtX = ArrayExtensions.TransposeAndDot(jacobian, jacobian);
                        double[,]? cov;
                        // Tries a direct inverse first. If it throws, an SVD solve against the
                        // identity gives a pseudo-inverse of a singular JᵀJ.
                        try { cov = ArrayExtensions.Inverse(XtX); }
                        catch { cov = Matrix<double>.Build.DenseOfArray(XtX).Svd(true).Solve(Matrix<double>.Build.DenseIdentity(pj)).ToArray(); }

                        int df = nj - pj;
                        double dfTCrit = df > 0
                            ? new StudentT(0, 1, df).InverseCumulativeDistribution(1.0 - parameter.Alpha / 2.0)
                            : 1.96;

                        double fCrit = df > 0
                            ? new FisherSnedecor(1, df).InverseCumulativeDistribution(1.0 - parameter.Alpha)
                            : 3.84;
                        // The profile bound is where RSS rises to rss·(1 + F/df). Example: rss 10,
                        // df 20, F(0.95; 1, 20) = 4.35 gives a threshold of 12.175.
                        double rssThreshold = rss * (1.0 + fCrit / df);

                        // These wrappers expose the pooled model to the profile bisection with
                        // coefficient vectors other than the best fit.
                        Func<double[], double[], double> evalFunc = (w, x) => nls.Function(w, x);
                        Func<double[], double[], double[]> gradFunc = (w, x) =>
                        {
                            var gradOut = new double[pj];
                            nls.Gradient(w, x, gradOut);
                            return gradOut;
                        };

                        // Groups are numbered in the order they first appear in the tuples.
                        // Free-parameter columns are looked up as name plus that number, for
                        // example top0 and top1.
                        var uniqueGroups = groupIds.Distinct().ToList();
                        var sharedSet = new HashSet<string>(sharedNames, StringComparer.Ordinal);

                        // Resolve each family parameter's column in the global fit; names without
                        // a column are skipped.
                        foreach (var pn in parameter.FunctionFamily.ParameterNames)
                        {
                            // A shared parameter gives one entry with a null group, which
                            // ApplySharedParameterStats applies to every group.
                            if (sharedSet.Contains(pn))
                            {
                                int idx = usedParams.IndexOf(pn);
                                if (idx < 0 || idx >= pj) continue;
                                var (se, ciLo, ciHi) = ProfileOrWald(idx);
                                perParamStats.Add((pn, null, se, ciLo, ciHi));
                            }
                            else
                            {
                                // Free parameter (e.g. IC50): each group gets its own column (paramName + groupIdx)
                                for (int gi = 0; gi < uniqueGroups.Count; gi++)
                                {
                                    // A free parameter gives one entry per group that has a
                                    // column. A missing column skips that group without an error.
                                    int idx = usedParams.IndexOf(pn + gi.ToString(CultureInfo.InvariantCulture));
                                    if (idx < 0 || idx >= pj) continue;
                                    var (se, ciLo, ciHi) = ProfileOrWald(idx);
                                    perParamStats.Add((pn, uniqueGroups[gi], se, ciLo, ciHi));
                                }
                            }
                        }

                        // Wald SE/CI, replaced by the profile-likelihood CI when both bounds are found.
                        (double se, double ciLo, double ciHi) ProfileOrWald(int idx)
                        {
                            // The value is the variance, the unscaled diagonal times the mean
                            // squared error. A negative or non-finite variance gives a NaN SE, and
                            // the interval collapses to the estimate.
                            double wSe = cov![idx, idx] * mse;
                            double se = wSe >= 0 && double.IsFinite(wSe) ? Math.Sqrt(wSe) : double.NaN;
                            double mle = coefs[idx];
                            double ciLo = double.IsNaN(se) ? mle : mle - dfTCrit * se;
                            double ciHi = double.IsNaN(se) ? mle : mle + dfTCrit * se;

                            if (df > 0)
                            {
                                // Example: SE 0.2, ProfileSearchRangeSE 4 and estimate 1.0 give a
                                // half-width of max(0.8, 0.5) = 0.8. The bounds are then searched
                                // in [0.2, 1.0] and [1.0, 1.8].
                                double halfWidth = double.IsNaN(se)
                                    ? Math.Max(Math.Abs(mle) * 0.5, 1e-6)
                                    : Math.Max(Math.Abs(se) * parameter.ProfileSearchRangeSE,
                                               Math.Abs(mle) * 0.5);
                                // Keeps the search interval from collapsing when both the estimate
                                // and the SE are essentially zero.
                                if (halfWidth < 1e-9) halfWidth = 1.0;
                                try
                                {
                                    double lo = NonlinearRegressionDiagnostics.ProfileBisect(
                                        evalFunc, gradFunc, coefs, idx, mle - halfWidth, mle,
                                        matrix, yAll, nj, pj, rssThreshold, parameter);
                                    double hi = NonlinearRegressionDiagnostics.ProfileBisect(
                                        evalFunc, gradFunc, coefs, idx, mle, mle + halfWidth,
                                        matrix, yAll, nj, pj, rssThreshold, parameter);
                                    // The profile interval replaces the Wald one only when both
                                    // bounds are finite and in order. A failed profile keeps the
                                    // Wald interval.
                                    if (double.IsFinite(lo) && double.IsFinite(hi) && lo < hi)
                                    { ciLo = lo; ciHi = hi; }
                                }
                                catch (Exception ex) { _logger.LogDebug(ex, "Joint profile CI failed at coef {Idx}; using Wald", idx); }
                            }
                            // A NaN SE is reported as 0, so downstream grids show zero rather than
                            // NaN for parameters whose variance could not be formed.
                            return (se: double.IsNaN(se) ? 0.0 : se, ciLo, ciHi);
                        }
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Joint covariance for shared parameters failed"); }

                // Null tells the core fit that there is nothing to overwrite on the group entries.
                return perParamStats.Count > 0 ? perParamStats : null;
            }
            catch (ArithmeticException ex)
            {
                // Only arithmetic and invalid-operation failures are caught at this level. Other
                // exception types from the pooled fit reach the caller.
                _logger.LogWarning(ex, "Shared parameter global fit arithmetic error");
                return null;
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogWarning(ex, "Shared parameter global fit invalid operation");
                return null;
            }
        }

        /// <summary>Writes the global-fit joint CIs back onto each group so the Parameter
        /// Estimates grid shows the same number the joint covariance produced.</summary>
        private static void ApplySharedParameterStats(
            NonlinearRegressionResult result, NonlinearRegressionParameter parameter,
            List<(string paramName, string? groupName, double se, double ciLo, double ciHi)> stats)
        {
            // Does nothing without a parameter list or group entries. Groups without a regression,
            // such as failed groups, are skipped.
            var pNames = parameter.FunctionFamily?.ParameterNames;
            if (pNames is null || result?.GroupResults is null) return;

            foreach (var grp in result.GroupResults)
            {
                if (grp?.Regression is null) continue;
                foreach (var (paramName, groupName, se, ciLo, ciHi) in stats)
                {
                    // Entries with a null group apply to every group. Group-specific entries apply
                    // only to the group with the exact same name.
                    if (groupName is not null && !string.Equals(groupName, grp.GroupName, StringComparison.Ordinal)) continue;

                    // The position comes from the family's name list, which assumes each group's
                    // arrays follow the family's parameter order.
                    int idx = pNames.IndexOf(paramName);
                    if (idx < 0) continue;
                    // Each existing array or list that is long enough gets the value. Wald and
                    // profile interval fields receive the same pooled bounds.
                    if (grp.StandardErrors is not null && idx < grp.StandardErrors.Length) grp.StandardErrors[idx] = se;
                    if (grp.LowerCIs is not null && idx < grp.LowerCIs.Count) grp.LowerCIs[idx] = ciLo;
                    if (grp.UpperCIs is not null && idx < grp.UpperCIs.Count) grp.UpperCIs[idx] = ciHi;
                    if (grp.ProfileCILower is not null && idx < grp.ProfileCILower.Length) grp.ProfileCILower[idx] = ciLo;
                    if (grp.ProfileCIUpper is not null && idx < grp.ProfileCIUpper.Length) grp.ProfileCIUpper[idx] = ciHi;
                }
            }
        }

        private static void FilterAndCensorData(NonlinearRegressionParameter parameter, ref double[][] inputs, ref double[] outputs)
        {
            // Works on local copies and assigns back at the end, because the lambdas below cannot
            // capture ref parameters.
            var localInputs = inputs;
            var localOutputs = outputs;

            // Range filter
            if (!double.IsNaN(parameter.XRangeMin) || !double.IsNaN(parameter.XRangeMax))
            {
                var filteredIdx = new List<int>();
                for (int i = 0; i < localInputs.Length; i++)
                {
                    var x = localInputs[i][0];
                    if (!double.IsNaN(parameter.XRangeMin) && x < parameter.XRangeMin) continue;
                    if (!double.IsNaN(parameter.XRangeMax) && x > parameter.XRangeMax) continue;
                    filteredIdx.Add(i);
                }
                localInputs = filteredIdx.Select(fi => localInputs[fi]).ToArray();
                localOutputs = filteredIdx.Select(fi => localOutputs[fi]).ToArray();
            }

            // Excluded indices (1-based)
            if (!string.IsNullOrWhiteSpace(parameter.ExcludedPointIndices))
            {
                var excludeSet = new HashSet<int>();
                // Indices are 1-based and count within this group's points after the range filter.
                // Example: "3, 5" removes that group's third and fifth remaining points. Tokens
                // that are not numbers or are below 1 are ignored.
                foreach (var idxStr in parameter.ExcludedPointIndices.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(idxStr.Trim(), out int idx) && idx >= 1) excludeSet.Add(idx - 1);
                }
                if (excludeSet.Count > 0)
                {
                    var keep = Enumerable.Range(0, localInputs.Length).Where(i => !excludeSet.Contains(i)).ToList();
                    localInputs = keep.Select(ki => localInputs[ki]).ToArray();
                    localOutputs = keep.Select(ki => localOutputs[ki]).ToArray();
                }
            }

            // Detection limits and Y-truncation
            double lowerLimit = double.NegativeInfinity;
            double upperLimit = double.PositiveInfinity;

            if (!string.IsNullOrWhiteSpace(parameter.CensoringSpec))
            {
                // Rules look like "lower=0.1;upper=100" and may be separated by semicolons or
                // commas. Keys ignore case, numbers use invariant culture, and a later rule for
                // the same key wins.
                foreach (var rule in parameter.CensoringSpec.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = rule.Split('=');
                    if (parts.Length == 2)
                    {
                        if (parts[0].Trim().ToLowerInvariant() == "lower" && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lim))
                            lowerLimit = lim;
                        if (parts[0].Trim().ToLowerInvariant() == "upper" && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double uim))
                            upperLimit = uim;
                    }
                }

                // Censoring is applied only when a spec is given. Example with lower = 0.1: a
                // value of 0.05 becomes 0.1/√2 ≈ 0.0707. With upper = 100, a value of 120 becomes
                // 100.
                for (int i = 0; i < localOutputs.Length; i++)
                {
                    if (localOutputs[i] <= lowerLimit) localOutputs[i] = lowerLimit / Math.Sqrt(2.0);
                    if (localOutputs[i] >= upperLimit) localOutputs[i] = upperLimit;
                }
            }

            inputs = localInputs;
            outputs = localOutputs;
        }

        /// <summary>Fits the model using multi-start and/or global optimisation (DE).</summary>
        private (NonlinearRegression? rmodel, NonlinearLeastSquares? model2, bool converged, int msTotal, int msConverged, double bestRSS)
            PerformMultiStartFitting(NonlinearRegressionParameter parameter, double[] startValues, double[][] inputs, double[] outputs)
        {
            // The returned model is the one with the lowest RSS among converged starts. Otherwise
            // it is the plain refit, or the one seeded by differential evolution, and it can be
            // non-converged.
            NonlinearRegression? rmodel = null;
            NonlinearLeastSquares? model2 = null;
            bool converged = false;
            double bestRSS = double.MaxValue;

            // The unperturbed start values always come first, so with MultiStartCount 0 exactly
            // one start is tried.
            var startCandidates = new List<double[]> { startValues };
            if (parameter.MultiStartCount > 0)
            {
                // The fixed seed makes the perturbed starts the same on every run, so results can
                // be reproduced.
                var rng = new Random(42);
                for (int ms = 0; ms < parameter.MultiStartCount; ms++)
                {
                    var perturbed = new double[startValues.Length];
                    for (int k = 0; k < startValues.Length; k++)
                    {
                        // Example: a start of 0.5 uses scale 1 and is drawn from [−1.5, 2.5]. A
                        // start of 100 is drawn from [−100, 300].
                        double scale = Math.Max(Math.Abs(startValues[k]), 1.0);
                        perturbed[k] = startValues[k] + scale * (rng.NextDouble() * 4.0 - 2.0);
                    }
                    startCandidates.Add(perturbed);
                }
            }

            int msTotal = startCandidates.Count;
            int msConverged = 0;
            foreach (var sv in startCandidates)
            {
                try
                {
                    var candidate = RegressionUtils.GetNonlinearLeastSquaresModel(
                        parameter.FunctionFamily.Term, sv,
                        parameter.FunctionFamily.ParameterNames.ToArray(), "x",
                        parameter.MaxIterations, parameter.Tolerance, parameter.ParameterStartValues,
                        parameter.Regularization, parameter.RegularizationLambda);

                    // Constraints are applied after learning. Fixed values are written in and
                    // bounds clamp the estimate, and the RSS below is taken at those clamped
                    // coefficients.
                    var reg = candidate.Learn(inputs, outputs);
                    ApplyParameterConstraints(reg, parameter);

                    // Only converged starts are counted and compared. With equal RSS the earlier
                    // start is kept, because the comparison is strict.
                    if (candidate.HasConverged)
                    {
                        msConverged++;
                        var preds = reg.Transform(inputs);
                        double rss = 0;
                        for (int i = 0; i < outputs.Length; i++)
                            rss += (outputs[i] - preds[i]) * (outputs[i] - preds[i]);

                        if (rss < bestRSS)
                        {
                            bestRSS = rss;
                            rmodel = reg;
                            model2 = candidate;
                            converged = true;
                        }
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Multi-start value set failed, trying next"); }
            }

            // This refit sits outside any try block, so an exception from it ends the group's fit
            // and the whole core run.
            if (!converged)
            {
                // No start converged: refit from the primary start values and keep that fit
                var defaultCandidate = RegressionUtils.GetNonlinearLeastSquaresModel(
                    parameter.FunctionFamily.Term, startValues,
                    parameter.FunctionFamily.ParameterNames.ToArray(), "x",
                    parameter.MaxIterations, parameter.Tolerance, parameter.ParameterStartValues,
                    parameter.Regularization, parameter.RegularizationLambda);
                rmodel = defaultCandidate.Learn(inputs, outputs);
                ApplyParameterConstraints(rmodel, parameter);
                model2 = defaultCandidate;
                // The fallback fit is kept even if it did not converge. The caller then records a
                // failure entry for the group.
                converged = defaultCandidate.HasConverged;
            }

            // Differential Evolution (global optimisation) when the local fits did not converge
            if (parameter.UseGlobalOptimization && !converged)
            {
                try
                {
                    // Differential evolution only proposes a start. Its best vector is refined by
                    // a normal least-squares fit, which must converge to be accepted.
                    var evolved = DifferentialEvolution(parameter, inputs, outputs);
                    if (evolved != null)
                    {
                        var m2 = RegressionUtils.GetNonlinearLeastSquaresModel(
                            parameter.FunctionFamily.Term, evolved,
                            parameter.FunctionFamily.ParameterNames.ToArray(), "x",
                            parameter.MaxIterations, parameter.Tolerance, parameter.ParameterStartValues,
                            parameter.Regularization, parameter.RegularizationLambda);
                        var reg2 = m2.Learn(inputs, outputs);
                        ApplyParameterConstraints(reg2, parameter);
                        if (m2.HasConverged)
                        {
                            rmodel = reg2;
                            model2 = m2;
                            converged = true;
                        }
                    }
                }
                catch (ArithmeticException ex) { _logger.LogWarning(ex, "Regression multi-start arithmetic error"); }
                catch (InvalidOperationException ex) { _logger.LogWarning(ex, "Regression multi-start convergence error"); }
            }

            // bestRSS reflects only the multi-start loop. It stays double.MaxValue when no start
            // converged there, even if the fallback or evolution fit converged.
            return (rmodel, model2, converged, msTotal, msConverged, bestRSS);
        }

        /// <summary>
        /// Populates the core fields of a new <see cref="NonlinearRegressionResultEntry"/>:
        /// predictions, residuals, standard errors, covariance, R², AIC/BIC, degrees of freedom.
        /// Also returns intermediate values used by downstream diagnostic methods.
        /// </summary>
        private static NonlinearRegressionResultEntry ComputeCoreStatisticsAndBuildResult(
            NonlinearRegression rmodel, NonlinearLeastSquares model2,
            NonlinearRegressionParameter parameter,
            double[][] inputs, double[] outputs,
            double[] startValues,
            string group, bool hasConverged,
            int msTotal, int msConverged, double bestRSS,
            out double[] residuals, out double[,] jacobian, out int n, out int p,
            out double mse, out int dfe,
            out double[,] covarianceMatrix)
        {
            double[] predictions = rmodel.Transform(inputs);
            residuals = ArrayExtensions.Subtract(outputs, predictions);
            n = inputs.Length;
            // p counts every coefficient, fixed ones included. The standard errors and covariance
            // below are sized p.
            p = rmodel.Coefficients.Length;
            double rss = residuals.Sum(r => r * r);

            // Indices of the free (non-fixed) parameters; all parameters when every one is fixed
            var fixedMask = new List<int>(p);
            for (int pi = 0; pi < p; pi++)
            {
                var psvFixed = parameter.ParameterStartValues != null && pi < parameter.ParameterStartValues.Count
                    ? parameter.ParameterStartValues[pi] : null;
                if (psvFixed is null || !psvFixed.IsFixed) fixedMask.Add(pi);
            }
            // When every parameter is fixed, all are treated as free so that the covariance step
            // below still has columns.
            if (fixedMask.Count == 0) { for (int pi = 0; pi < p; pi++) fixedMask.Add(pi); }
            int nFree = fixedMask.Count;
            // The residual variance divides by the free parameter count, floored at 1, so it stays
            // finite when the free parameters use up all the points.
            mse = rss / Math.Max(1, n - nFree);

            // Build jacobian over all p parameters
            jacobian = new double[n, p];
            for (int i = 0; i < n; i++)
            {
                double[] row = inputs[i];
                double[] grad = new double[p];
                model2.Gradient(rmodel.Coefficients, row, grad);
                for (int j = 0; j < p; j++) jacobian[i, j] = grad[j];
            }

            var sub = Matrix<double>.Build.Dense(n, nFree);
            for (int i = 0; i < n; i++)
                for (int j = 0; j < nFree; j++)
                    sub[i, j] = jacobian[i, fixedMask[j]];

            // The inverse of JᵀJ over free columns tries a direct inverse first and falls back to
            // an SVD solve when inversion throws.
            var subXtX = sub.TransposeThisAndMultiply(sub);
            Matrix<double> subCov;
            try { subCov = subXtX.Inverse(); }
            catch (Exception) { subCov = subXtX.Svd(true).Solve(Matrix<double>.Build.DenseIdentity(nFree)); }

            // The stored covariance is unscaled: it is not multiplied by the residual variance.
            // Rows and columns of fixed parameters stay zero. Consumers such as derived parameters
            // multiply by the residual variance themselves.
            covarianceMatrix = new double[p, p];
            double[] standardErrors = new double[p];
            for (int i = 0; i < nFree; i++)
            {
                for (int j = 0; j < nFree; j++)
                    covarianceMatrix[fixedMask[i], fixedMask[j]] = subCov[i, j];
                // SE = sqrt(diagonal · mse). A non-positive diagonal gives NaN.
                double vv = subCov[i, i] * mse;
                standardErrors[fixedMask[i]] = vv > 0 ? Math.Sqrt(vv) : double.NaN;
            }

            // Zero SE for fixed parameters and for parameters pinned at a bound.
            for (int j = 0; j < p; j++)
            {
                if (parameter.ParameterStartValues is not null && j < parameter.ParameterStartValues.Count)
                {
                    var psv = parameter.ParameterStartValues[j];
                    // Fixed parameters, and estimates within 1e-10 of an active bound, get an SE
                    // of 0. Their intervals below then have zero width.
                    if (psv.IsFixed) { standardErrors[j] = 0.0; continue; }
                    double valEst = rmodel.Coefficients[j];
                    if (psv.HasLowerBound && !double.IsNaN(psv.LowerBound) && Math.Abs(valEst - psv.LowerBound) < 1e-10)
                        standardErrors[j] = 0.0;
                    if (psv.HasUpperBound && !double.IsNaN(psv.UpperBound) && Math.Abs(valEst - psv.UpperBound) < 1e-10)
                        standardErrors[j] = 0.0;
                }
            }

            // Error df counts only free parameters, matching the residual variance above.
            dfe = n - nFree;
            int dft = n - 1;
            double sstMean = outputs.Average();
            double sst = outputs.Sum(y => Math.Pow(y - sstMean, 2));
            double rootMse = Math.Sqrt(mse);
            // R² can be negative for a fit worse than the mean. If every y is equal, sst is 0 and
            // R² becomes NaN or −∞.
            double rSquared = 1.0 - rss / sst;
            double adjRsquared = 1.0 - rss / dfe / (sst / dft);

            // The extra 1 counts the estimated residual variance as a parameter.
            int aicParams = nFree + 1;
            double gaic = RegressionDiagnosticsHelper.ComputeAIC(rss, n, aicParams);
            double gaicc = RegressionDiagnosticsHelper.ComputeAICc(rss, n, aicParams);
            double gbic = RegressionDiagnosticsHelper.ComputeBIC(rss, n, aicParams);

            // Example: dfe = 10 and alpha = 0.05 give tCrit = 2.228. With no error df, 1.96 is
            // used.
            double tCrit = dfe > 0
                ? new StudentT(0, 1, dfe).InverseCumulativeDistribution(1 - parameter.Alpha / 2.0)
                : 1.96;

            var lowerCIs = new List<double>();
            var upperCIs = new List<double>();
            for (int i = 0; i < rmodel.Coefficients.Length; i++)
            {
                lowerCIs.Add(rmodel.Coefficients[i] - tCrit * standardErrors[i]);
                upperCIs.Add(rmodel.Coefficients[i] + tCrit * standardErrors[i]);
            }

            // Several later steps replace these fields in place: a robust or weighted refit, and
            // the pooled shared-parameter statistics.
            var groupResult = new NonlinearRegressionResultEntry
            {
                Regression = rmodel,
                R2 = rSquared,
                AdjustedR2 = adjRsquared,
                RootMSE = rootMse,
                StartValues = startValues,
                StandardErrors = standardErrors,
                GroupName = group,
                N = n,
                HasConverged = hasConverged,
                Predictions = predictions,
                Residuals = residuals,
                LowerCIs = lowerCIs,
                UpperCIs = upperCIs,
                CovarianceMatrix = covarianceMatrix,
                Model = model2,
                AIC = gaic, AICc = gaicc, BIC = gbic,
                MultiStartTotal = msTotal, MultiStartConverged = msConverged, MultiStartBestRSS = bestRSS
            };

            return groupResult;
        }

        /// <summary>
        /// Runs per-group diagnostics (robust/weighted refit, runs test, lack-of-fit, CV, Bootstrap,
        /// Profile, MCMC, fitted equation, APA, robust SE, derived params, confidence regions, LOO).
        /// </summary>
        private void RunGroupDiagnostics(
            NonlinearRegressionResultEntry groupResult,
            NonlinearRegression rmodel, NonlinearLeastSquares model2,
            NonlinearRegressionParameter parameter,
            double[][] inputs, double[] outputs,
            double[] residuals, double[,] jacobian,
            int n, int p,
            double mse, int dfe,
            double[,] covarianceMatrix,
            string group, string groupLabel,
            double groupBase, double groupSpan,
            Stopwatch swGroup,
            Action<string, double>? progressCallback,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // Robust (ROUT) refit, or weighted refit for non-uniform weighting
            if (parameter.UseRobust)
                FitRobustNLS(groupResult, parameter, inputs, outputs);
            else if (parameter.WeightStructure != "Uniform")
                FitWeightedNLS(groupResult, parameter, inputs, outputs);

            // Compute FitWeights for non-OLS refits
            if (groupResult.HuberWeights != null)
            {
                // Only the robust refit sets HuberWeights, to its 0/1 outlier flags. The reported
                // fit weights after a robust fit are therefore those flags, not the Cauchy weights
                // behind its covariance.
                groupResult.FitWeights = groupResult.HuberWeights;
            }
            else if (parameter.WeightStructure != "Uniform" && groupResult.MethodUsed != "OLS")
            {
                // Rebuild weights for reporting — normalized same as fit method
                double[] fw = new double[n];
                // Weights are rebuilt from the predictions now on the entry. After a weighted
                // refit those are the refit's predictions, not the first-fit predictions that set
                // the fitting weights.
                for (int i = 0; i < n; i++)
                {
                    double pred = groupResult.Predictions![i];
                    switch (parameter.WeightStructure)
                    {
                        case "1/ŷ": fw[i] = 1.0 / Math.Max(Math.Abs(pred), 1e-8); break;
                        case "1/ŷ²": fw[i] = 1.0 / Math.Max(pred * pred, 1e-16); break;
                        default: fw[i] = 1.0; break;
                    }
                }
                double sw = fw.Sum();
                // Normalises the weights to sum to n. Example: raw weights [1, 0.5, 0.5] sum to 2
                // and become [1.5, 0.75, 0.75].
                for (int i = 0; i < n; i++) fw[i] = fw[i] * n / sw;
                groupResult.FitWeights = fw;
            }

            // Iterations used (reported as the configured cap)
            groupResult.IterationsUsed = parameter.MaxIterations;

            // Gradient norm at the solution
            try
            {
                // The gradient of RSS is −2·Σ rᵢ·∇f(xᵢ). It is evaluated with the core fit's model
                // and coefficients passed in, not any refit now stored on the entry.
                var gradSum = new double[p];
                for (int i = 0; i < n; i++)
                {
                    var jRow = new double[p];
                    model2.Gradient(rmodel.Coefficients, inputs[i], jRow);
                    double pred = rmodel.Transform(inputs[i]);
                    double res = outputs[i] - pred;
                    for (int j = 0; j < p; j++) gradSum[j] += -2.0 * res * jRow[j];
                }
                double gradNorm2 = 0;
                for (int j = 0; j < p; j++) gradNorm2 += gradSum[j] * gradSum[j];
                groupResult.GradientNorm = Math.Sqrt(gradNorm2);
            }
            catch (ArithmeticException ex) { _logger.LogWarning(ex, "Gradient norm computation arithmetic error"); }

            _logger.LogDebug("[NLR Profiling] [{Group}] Fit: {ElapsedMs} ms", group, swGroup.ElapsedMilliseconds);
            // Diagnostics start 30% into this group's progress span.
            progressCallback?.Invoke("Diagnostics" + groupLabel + "...", groupBase + groupSpan * 0.3);

            // Runs test
            if (parameter.PerformRunsTest)
                NonlinearRegressionDiagnostics.ComputeRunsTest(groupResult, ArrayExtensions.GetColumn(inputs, 0));

            // Lack of fit
            if (parameter.PerformLackOfFit)
                NonlinearRegressionDiagnostics.ComputeLackOfFit(groupResult, ArrayExtensions.GetColumn(inputs, 0), outputs);

            // Cross-validation
            if (parameter.PerformCrossValidation)
                groupResult.CVRMSE = NonlinearRegressionDiagnostics.ComputeKFoldCV(parameter, inputs, outputs, parameter.FunctionFamily);

            // Bootstrap CI
            if (parameter.ComputeBootstrapCI)
            {
                // The bootstrap is the only diagnostic that receives the cancellation token.
                progressCallback?.Invoke("Bootstrap CI (BCa)" + groupLabel + "...", groupBase + groupSpan * 0.4);
                var swBootstrap = Stopwatch.StartNew();
                NonlinearRegressionDiagnostics.ComputeBootstrapBCaCI(groupResult, parameter, inputs, outputs, parameter.FunctionFamily, cancellationToken);
                _logger.LogDebug("[NLR Profiling] [{Group}] Bootstrap CI: {ElapsedMs} ms", group, swBootstrap.ElapsedMilliseconds);
            }

            // Profile-Likelihood CI
            if (parameter.ComputeProfileCI)
            {
                // Reads the coefficients and residuals currently on the entry, which a robust or
                // weighted refit may have replaced.
                progressCallback?.Invoke("Profile Likelihood CI" + groupLabel + "...", groupBase + groupSpan * 0.6);
                var swProfile = System.Diagnostics.Stopwatch.StartNew();
                NonlinearRegressionDiagnostics.ComputeProfileLikelihoodCI(groupResult, parameter, inputs, outputs, parameter.FunctionFamily);
                _logger.LogDebug("[NLR Profiling] [{Group}] Profile CI: {ElapsedMs} ms", group, swProfile.ElapsedMilliseconds);
            }

            // Bayesian MCMC (Prism-style Bayesian curve fitting)
            if (parameter.UseBayesian)
            {
                // Runs after the refits, on the same inputs and outputs as the fit.
                progressCallback?.Invoke("Bayesian MCMC" + groupLabel + "...", groupBase + groupSpan * 0.7);
                var swMcmc = System.Diagnostics.Stopwatch.StartNew();
                NonlinearRegressionDiagnostics.ComputeBayesianMCMC(groupResult, parameter, inputs, outputs);
                _logger.LogDebug("[NLR Profiling] [{Group}] Bayesian MCMC: {ElapsedMs} ms", group, swMcmc.ElapsedMilliseconds);
            }

            // Parameter Correlation Matrix
            if (parameter.ShowParameterCorrelation)
                NonlinearRegressionDiagnostics.ComputeParameterCorrelation(groupResult);

            // Ambiguous parameters: correlation == ±1.0 (within 1e-4)
            if (groupResult.ParameterCorrelationMatrix != null)
            {
                // Any off-diagonal correlation with absolute value above 0.9999 flags the row
                // parameter. Both parameters of such a pair get flagged, since the loop visits (i,
                // j) and (j, i).
                groupResult.IsAmbiguous = new bool[p];
                for (int i = 0; i < p; i++)
                    for (int j = 0; j < p; j++)
                        if (j != i && Math.Abs(groupResult.ParameterCorrelationMatrix[i, j]) > 0.9999)
                            groupResult.IsAmbiguous[i] = true;
            }

            // Fitted Equation
            if (parameter.ShowEquation)
                groupResult.FittedEquation = NonlinearRegressionDiagnostics.BuildFittedEquation(
                    parameter.FunctionFamily, groupResult.Regression!.Coefficients, (int)parameter.RoundTo);

            // APA Format
            if (parameter.ShowAPAFormat)
                groupResult.APAText = NonlinearRegressionDiagnostics.FormatAPA(groupResult, parameter);

            // Robust SE (sandwich HC3)
            if (parameter.ComputeRobustSE)
                NonlinearRegressionDiagnostics.ComputeSandwichHC3(groupResult, jacobian, residuals, n, p);

            // Durbin-Watson
            if (parameter.PerformDurbinWatson)
                NonlinearRegressionDiagnostics.ComputeDurbinWatson(groupResult, ArrayExtensions.GetColumn(inputs, 0));

            // ED50
            if (parameter.ComputeED50)
                NonlinearRegressionDiagnostics.ComputeED50(groupResult, parameter, ArrayExtensions.GetColumn(inputs, 0), outputs);

            // Extended influence (Leverage, Cook's, DFFITS, DFBETAS)
            if (parameter.ComputeInfluenceDiagnostics)
                NonlinearRegressionDiagnostics.ComputeExtendedInfluence(groupResult, jacobian, residuals, n, p, mse);

            // Residual Plots Data (value vs residual, QQ)
            if (parameter.ShowResidualPlotData)
                NonlinearRegressionDiagnostics.ComputeResidualPlotData(groupResult);

            // Prediction/Confidence Bands
            if (parameter.ComputePredictionBands)
                NonlinearRegressionDiagnostics.ComputePredictionBands(groupResult, parameter, covarianceMatrix, model2, dfe);

            // Validation Warnings
            if (parameter.ShowValidationWarnings)
                NonlinearRegressionDiagnostics.ComputeValidationWarnings(groupResult, parameter, n, p);

            // Omnibus summary (overall diagnostic verdict)
            if (parameter.ShowOmnibusSummary)
                NonlinearRegressionDiagnostics.BuildOmnibusSummary(groupResult, parameter.Alpha);

            // Reproduction code snippets
            if (parameter.ShowReproductionCode)
                NonlinearRegressionDiagnostics.GenerateReproductionCode(groupResult, parameter);

            // Replicates test (Bartlett's test across replicate groups)
            if (parameter.PerformReplicatesTest)
                ComputeReplicatesTest(groupResult, ArrayExtensions.GetColumn(inputs, 0), outputs);

            // Breusch-Pagan heteroscedasticity test
            if (parameter.PerformHomoscedasticityTest)
                ComputeBreuschPagan(groupResult, ArrayExtensions.GetColumn(inputs, 0));

            // Assumption summary (explicit statistical testing of OLS assumptions)
            if (parameter.ShowAssumptionSummary)
                groupResult.AssumptionSummary = NonlinearRegressionDiagnostics.BuildAssumptionSummary(
                    groupResult, parameter.Alpha);

            // Parameter dependency (condition number from Jacobian)
            if (parameter.ShowParameterDependency)
                ComputeParameterDependency(groupResult, jacobian, p);

            // Per-parameter skewness indicator
            if (parameter.ShowParameterSkewness)
                ComputeHougaardSkewness(groupResult, parameter, inputs, outputs);

            // Derived parameters with delta-method CIs (from UI input or .params file, semicolon-separated)
            if (!string.IsNullOrWhiteSpace(parameter.DerivedParameterExpressions))
                ComputeDerivedParameters(groupResult, parameter, inputs, outputs);

            // Confidence regions (2D RSS contours for pairs of parameters)
            if (parameter.ComputeConfidenceRegions)
                ComputeConfidenceRegions(groupResult, parameter, inputs, outputs, parameter.FunctionFamily);

            // Leave-one-out parameter influence (N refits)
            if (parameter.ComputeLOOInfluence)
            {
                // Leave-one-out runs last, since it repeats the fit up to 100 times.
                progressCallback?.Invoke("Leave-One-Out analysis" + groupLabel + "...", groupBase + groupSpan * 0.85);
                // Uses the coefficients on the entry as starting points, which may be the ones
                // from a refit.
                ComputeLOOInfluence(groupResult, parameter, inputs, outputs, parameter.FunctionFamily);
            }
        }

        /// <summary>Runs the per-group residual normality tests when enabled.</summary>
        private void RunNormalDistributionTests(NonlinearRegressionResultEntry groupResult, NonlinearRegressionParameter parameter, string group)
        {
            // Uses whatever residuals the entry holds when called. In the core flow that means the
            // first fit's residuals, before any refit.
            if (parameter.PerformNormalDistributionTests)
            {
                var ndtParams = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestParameter
                {
                    Alpha = parameter.Alpha,
                    Residuals = groupResult.Residuals
                };
                var ndtResult = new Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestResult();
                Dortetro.Analysis.NormalDistributionTests.NormalDistributionTestComputation.Compute(ndtParams, ndtResult, _logger);
                // The group name is set after the computation, so it overrides anything the test
                // code put there.
                ndtResult.GroupName = group;
                groupResult.NormalDistributionTestResult = ndtResult;
            }
        }

        private static void ApplyParameterConstraints(NonlinearRegression regression, NonlinearRegressionParameter parameter)
        {
            // Clamps after the optimiser has finished, so clamped values are not re-optimised.
            // Entries are matched to coefficients by position.
            if (parameter.ParameterStartValues == null) return;
            if (parameter.FunctionFamily?.ParameterNames == null) return;
            int n = Math.Min(regression.Coefficients.Length, parameter.ParameterStartValues.Count);
            for (int i = 0; i < n; i++)
            {
                var psv = parameter.ParameterStartValues[i];
                if (psv.IsFixed)
                {
                    // A fixed entry always wins, even if the fit moved that coefficient. Bounds
                    // are ignored for fixed entries.
                    regression.Coefficients[i] = psv.ManualValue;
                }
                else
                {
                    // Example: lower bound 0 and estimate −0.3 give 0. The core SE step then
                    // treats the parameter as pinned and gives it SE 0.
                    if (psv.HasLowerBound && !double.IsNaN(psv.LowerBound) && regression.Coefficients[i] < psv.LowerBound)
                        regression.Coefficients[i] = psv.LowerBound;
                    if (psv.HasUpperBound && !double.IsNaN(psv.UpperBound) && regression.Coefficients[i] > psv.UpperBound)
                        regression.Coefficients[i] = psv.UpperBound;
                }
            }
        }

        /// <summary>
        /// Replicates test: Bartlett's test for equal variances across replicate groups
        /// (points sharing the same x-value). Only meaningful with more than 1 replicate per x.
        /// </summary>
        private static void ComputeReplicatesTest(NonlinearRegressionResultEntry result, double[] xValues, double[] yValues)
        {
            // Group by exact x (rounded to 8 digits to avoid floating-point noise)
            var groups = new Dictionary<long, List<double>>();
            // x values are grouped on x·1e8 rounded to a long integer, so values that differ by
            // less than about 5e-9 share a group.
            foreach (var (x, y) in xValues.Zip(yValues, (a, b) => (a, b)))
            {
                long key = (long)Math.Round(x * 100_000_000.0);
                if (!groups.ContainsKey(key)) groups[key] = new List<double>();
                groups[key].Add(y);
            }

            // Needs at least two x values with two or more replicates each. Otherwise both outputs
            // are NaN.
            var replicateGroups = groups.Values.Where(g => g.Count >= 2).ToList();
            if (replicateGroups.Count < 2)
            {
                result.ReplicatesTestF = double.NaN;
                result.ReplicatesTestP = double.NaN;
                return;
            }

            int k = replicateGroups.Count;
            int N = replicateGroups.Sum(g => g.Count);

            // Pooled MSE (within-group variance)
            double msError = replicateGroups.Sum(g =>
            {
                var mean = g.Average();
                return g.Sum(v => Math.Pow(v - mean, 2));
            }) / (N - k);

            // Bartlett's test for homogeneity of variances
            // Bartlett chi² = [ Σ(n_i-1)·ln(s_pooled²/s_i²) ] / C
            //       where c = 1 + [Σ(1/(n_i-1)) - 1/(N-k)] / (3(k-1))
            double bartlettNum = 0, c = 0;
            for (int i = 0; i < k; i++)
            {
                double ni = replicateGroups[i].Count;
                double groupMean = replicateGroups[i].Average();
                double varI = replicateGroups[i].Sum(v => Math.Pow(v - groupMean, 2)) / (ni - 1);
                // A replicate group with zero variance is floored at 1e-20, which makes its log
                // term very large.
                if (varI <= 0) varI = 1e-20;
                bartlettNum += (ni - 1) * Math.Log(msError / varI);
                c += 1.0 / (ni - 1);
            }
            // Example: k = 3 groups of 3 points gives N = 9. Then c = 1 + (1.5 − 1/6)/6 = 1.222.
            c = 1.0 + (c - 1.0 / (N - k)) / (3.0 * (k - 1));
            double bartlettF = bartlettNum / c;
            result.ReplicatesTestF = bartlettF;
            // Bartlett's chi² approximation p-value (right-tailed, k-1 df)
            result.ReplicatesTestP = 1.0 - ChiSquared.CDF(k - 1.0, bartlettF);
        }

        /// <summary>
        /// Breusch-Pagan test for heteroscedasticity (right-tailed chi-square approximation, 1 df)
        /// </summary>
        private static void ComputeBreuschPagan(NonlinearRegressionResultEntry result, double[] xValues)
        {
            // Needs at least 4 residuals. Residuals are paired with x by position, so both arrays
            // must be the same length.
            var residuals = result.Residuals!;
            int n = residuals.Length;
            if (n < 4)
            {
                result.BreuschPaganStat = double.NaN;
                result.BreuschPaganP = double.NaN;
                return;
            }

            var u2 = residuals.Select(r => r * r).ToArray();
            double u2Mean = u2.Average();
            double xMean = xValues.Average();

            // OLS on u2 ~ x
            double sumXU = 0, sumXX = 0;
            for (int i = 0; i < n; i++)
            {
                sumXU += (xValues[i] - xMean) * (u2[i] - u2Mean);
                sumXX += (xValues[i] - xMean) * (xValues[i] - xMean);
            }
            // Constant x makes the auxiliary slope undefined, so the test reports NaN.
            if (sumXX < 1e-15)
            {
                result.BreuschPaganStat = double.NaN;
                result.BreuschPaganP = double.NaN;
                return;
            }

            // Fits squared residuals on x by ordinary least squares.
            double b1 = sumXU / sumXX;
            double b0 = u2Mean - b1 * xMean;

            // Explained sum of squares of the auxiliary regression
            double ssReg = 0;
            for (int i = 0; i < n; i++)
            {
                double pred = b0 + b1 * xValues[i];
                ssReg += (pred - u2Mean) * (pred - u2Mean);
            }
            // All-zero residuals give 0/0, so the statistic is NaN.
            double lm = ssReg / (2 * u2Mean * u2Mean); // LM = ESS / (2·mean(u²)²)
            result.BreuschPaganStat = lm;
            // LM is asymptotically χ²(1) under H₀; large values indicate heteroscedasticity.
            result.BreuschPaganP = 1.0 - ChiSquared.CDF(1.0, lm);
        }

        /// <summary>
        /// Parameter dependency via Jacobian SVD condition indices
        /// </summary>
        private static void ComputeParameterDependency(NonlinearRegressionResultEntry result,
            double[,] jacobian, int p)
        {
            try
            {
                // Build Jacobian matrix as MathNet Matrix
                var jMat = Matrix<double>.Build.DenseOfArray(jacobian);
                // The singular values come back sorted in descending order. Only p of them are
                // read.
                var svd = jMat.Svd(computeVectors: true);
                var sigma = svd.S; // Vector<double>

                // Condition indices: λ_i = σ_max / σ_i
                double sigmaMax = sigma.Maximum();
                var condIndices = new double[p];
                for (int j = 0; j < p; j++)
                    condIndices[j] = sigma[j] > 0 ? sigmaMax / sigma[j] : double.PositiveInfinity;

                result.ConditionIndices = condIndices;
                result.ConditionNumber = condIndices.Max();
            }
            catch
            {
                // Any failure, including fewer Jacobian rows than parameters, leaves an empty
                // index array and a NaN condition number.
                result.ConditionIndices = new double[0];
                result.ConditionNumber = double.NaN;
            }
        }

        /// <summary>
        /// Per-parameter skewness indicator: the central finite-difference curvature of the RSS
        /// along each parameter (step = 1% of its SE), scaled by SE / (2·s²) · sqrt(1/n).
        /// </summary>
        private void ComputeHougaardSkewness(NonlinearRegressionResultEntry result, NonlinearRegressionParameter parameter,
            double[][] inputs, double[] outputs)
        {
            // Uses the regression now on the entry, which may come from a refit, with the
            // residuals stored alongside it.
            int p = result.Regression!.Coefficients.Length;
            int n = inputs.Length;
            result.HougaardSkewness = new double[p];

            try
            {
                double rssFit = result.Residuals!.Sum(r => r * r);
                // Divides by n − p with p counting all coefficients.
                double s2 = rssFit / (n - p); // MSE
                double[] theta = result.Regression.Coefficients;

                for (int j = 0; j < p; j++)
                {
                    double sj = result.StandardErrors![j];
                    // Parameters with zero or NaN SE, such as fixed ones, get NaN.
                    if (sj <= 0 || double.IsNaN(sj))
                    { result.HougaardSkewness[j] = double.NaN; continue; }

                    // The step is 1% of the parameter's SE, so its size follows each parameter's
                    // uncertainty.
                    double epsilon = sj * 0.01; // Small step for second derivative
                    double original = theta[j];

                    double rss = 0, rssPlus = 0, rssMinus = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // The coefficient is moved in place on the shared regression and restored
                        // after each point. Nothing else may read these coefficients while the
                        // loop runs.
                        var rm = result.Regression;
                        double f = rm.Transform(inputs[i]);
                        rm.Coefficients[j] = original + epsilon;
                        double fPlus = rm.Transform(inputs[i]);
                        rm.Coefficients[j] = original - epsilon;
                        double fMinus = rm.Transform(inputs[i]);
                        rm.Coefficients[j] = original;

                        rss += (outputs[i] - f) * (outputs[i] - f);
                        rssPlus += (outputs[i] - fPlus) * (outputs[i] - fPlus);
                        rssMinus += (outputs[i] - fMinus) * (outputs[i] - fMinus);
                    }

                    // Central second difference. Example: RSS values 10.02, 10 and 10.02 with a
                    // step of 0.01 give (0.04)/0.0001 = 400.
                    double d2 = (rssPlus - 2 * rss + rssMinus) / (epsilon * epsilon);
                    result.HougaardSkewness[j] = d2 * sj / (2.0 * s2) * Math.Sqrt(1.0 / n);
                }
            }
            catch
            {
                for (int j = 0; j < p; j++) result.HougaardSkewness![j] = double.NaN;
            }
        }

        /// <summary>
        /// Evaluates user-defined derived parameter expressions (semicolon-separated) using
        /// AutoDiff expression parsing, maps formula variables to fitted parameter values by
        /// name, and computes a delta-method CI using the parameter covariance matrix
        /// from the fit.
        ///
        /// <para><b>Delta method:</b> For a derived quantity g(θ), Var(g) ≈ Σ Σ g_i · V_ij · g_j
        /// where V_ij is the parameter covariance matrix. SE = sqrt(Var), CI = ĝ ± t_{n-p} · SE.</para>
        ///
        /// <para>Example derived term: <c>IC50 = ec50 * (1 / efficacy - 1)</c></para>
        /// </summary>
        private void ComputeDerivedParameters(NonlinearRegressionResultEntry result,
            NonlinearRegressionParameter parameter, double[][] inputs, double[] outputs)
        {
            if (string.IsNullOrWhiteSpace(parameter.DerivedParameterExpressions)) return;

            // The list is rebuilt on each call. Expressions that fail are left out rather than
            // added with NaN.
            result.DerivedParameters = new List<(string, double, double, double, double)>();

            var pNames = parameter.FunctionFamily!.ParameterNames;
            double[] coeffs = result.Regression!.Coefficients;
            int p = coeffs.Length;
            int n = outputs.Length;
            // df subtracts every coefficient, fixed ones too, unlike the core statistics, which
            // subtract only free ones.
            int df = n - p;
            double mse = result.Residuals!.Sum(r => r * r) / Math.Max(1, df);
            // Falls back to a normal quantile when no df remains.
            double tCrit = df > 0
                ? new StudentT(0, 1, df).InverseCumulativeDistribution(1 - parameter.Alpha / 2.0)
                : new Normal(0, 1).InverseCumulativeDistribution(1 - parameter.Alpha / 2.0);

            // Process each semicolon-separated expression
            foreach (var rawExpr in parameter.DerivedParameterExpressions.Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splits on the first '=' only, so "r = a = b" names r with formula "a = b". Text
                // without '=' is skipped.
                var parts = rawExpr.Split('=', 2);
                if (parts.Length != 2) continue;
                string derivedName = parts[0].Trim();
                string formula = parts[1].Trim();

                // Evaluate the expression at a given parameter vector.
                // Maps formula variables to parameter indices by name.
                double EvalAt(double[] z)
                {
                    var (term, varsDict) = MathExpressionParser.ParseExpression(formula);
                    // Build variable lists only for parameters that exist in this formula
                    var usedVars = new List<AutoDiff.Variable>();
                    var usedZ = new List<double>();
                    for (int k = 0; k < pNames.Count; k++)
                    {
                        if (varsDict.ContainsKey(pNames[k]))
                        {
                            usedVars.Add(varsDict[pNames[k]]);
                            usedZ.Add(z[k]);
                        }
                    }
                    // NaN when the formula names none of the family's parameters.
                    if (usedVars.Count == 0) return double.NaN;
                    var compiled = AutoDiff.TermUtils.Compile(term, usedVars.ToArray());
                    return compiled.Evaluate(usedZ.ToArray());
                }

                try
                {
                    double value = EvalAt(coeffs);

                    // Jacobian of derived quantity w.r.t. parameters via central finite differences
                    double[] grad = new double[p];
                    double fdStep = 1e-6;
                    for (int k = 0; k < p; k++)
                    {
                        // The step is relative to the coefficient's size. Example: a coefficient
                        // of 200 gets h = 2e-4; one below 1 gets 1e-6.
                        double h = fdStep * Math.Max(1.0, Math.Abs(coeffs[k]));
                        var cPlus = (double[])coeffs.Clone();
                        var cMinus = (double[])coeffs.Clone();
                        cPlus[k] += h;
                        cMinus[k] -= h;
                        grad[k] = (EvalAt(cPlus) - EvalAt(cMinus)) / (2 * h);
                    }

                    // Delta method: Var(f) = grad' · Cov(θ) · grad
                    double variance = 0;
                    // The covariance is unscaled, so the residual variance is multiplied in here.
                    // A missing or too small covariance leaves the variance at 0, giving SE 0.
                    var cov = result.CovarianceMatrix;
                    if (cov != null && cov.GetLength(0) >= p && cov.GetLength(1) >= p)
                        for (int i = 0; i < p; i++)
                            for (int j = 0; j < p; j++)
                                variance += grad[i] * cov[i, j] * mse * grad[j];

                    double se = Math.Sqrt(Math.Max(0, variance));
                    result.DerivedParameters.Add((derivedName, value, se,
                        value - tCrit * se, value + tCrit * se));
                }
                catch (Exception ex)
                {
                    // A failing expression is logged and skipped. The remaining expressions are
                    // still evaluated.
                    _logger.LogDebug(ex, "Derived parameter '{Name}' could not be computed; skipping.", derivedName);
                }
            }
        }

        /// <summary>
        /// Beyond-Wald confidence regions (2D contour on parameter pairs)
        /// </summary>
        private void ComputeConfidenceRegions(NonlinearRegressionResultEntry result,
            NonlinearRegressionParameter parameter, double[][] inputs, double[] outputs,
            Dortetro.Analysis.Regression.FunctionFamilies.FunctionFamily family)
        {
            // Needs a converged fit with at least two parameters.
            if (!result.HasConverged) return;
            int p = result.Regression!.Coefficients.Length;
            if (p < 2) return;

            var coeffs = result.Regression.Coefficients;
            double rss = result.Residuals!.Sum(r => r * r);
            int n = outputs.Length;
            int dfe = n - p;

            // Uses ConfidenceLevel as a percentage, not Alpha. Example: 95 gives 0.05.
            double alpha = 1.0 - parameter.ConfidenceLevel / 100.0;
            double F = new FisherSnedecor(2, dfe).InverseCumulativeDistribution(1 - alpha);
            // Example: rss 5, dfe 10 and F(0.95; 2, 10) = 4.10 give a threshold of 5·1.82 = 9.10.
            double rssThreshold = rss * (1 + 2 * F / dfe);

            // The compiled model takes the coefficients followed by the input values in one array.
            var compiled = new AutoDiffCompiled(
                family.Term,
                family.ParameterNames.ToArray(),
                "x");

            result.ConfidenceRegions = new List<(int, int, List<(double, double)>)>();

            // For each pair of parameters, trace the 2D region boundary
            for (int pi = 0; pi < p - 1; pi++)
            {
                for (int pj = pi + 1; pj < p; pj++)
                {
                    var ellipse = new List<(double, double)>();
                    double sePi = result.StandardErrors![pi];
                    double sePj = result.StandardErrors![pj];
                    // Pairs that include a parameter with zero or NaN SE, such as a fixed one, get
                    // no region.
                    if (sePi <= 0 || sePj <= 0 || double.IsNaN(sePi) || double.IsNaN(sePj)) continue;

                    // 72 rays spaced 5° apart around the estimate.
                    int nPoints = 72;
                    for (int pt = 0; pt < nPoints; pt++)
                    {
                        double theta = 2 * Math.PI * pt / nPoints;
                        double cosT = Math.Cos(theta), sinT = Math.Sin(theta);

                        double r = 0;
                        double rMax = Math.Max(sePi, sePj) * 6;
                        // Fifty halvings of [r, rMax] along the ray. The other parameters stay at
                        // their fitted values, not re-optimised. If RSS never reaches the
                        // threshold, the radius ends near rMax.
                        for (int iter = 0; iter < 50; iter++)
                        {
                            double rTest = (r + rMax) / 2;
                            var pGrid = (double[])coeffs.Clone();
                            pGrid[pi] = coeffs[pi] + rTest * cosT * sePi;
                            pGrid[pj] = coeffs[pj] + rTest * sinT * sePj;

                            double rssGrid = 0;
                            for (int k = 0; k < n; k++)
                            {
                                var xArr = pGrid.Concat(inputs[k]).ToArray();
                                double yPred = compiled.Evaluate(xArr);
                                rssGrid += (outputs[k] - yPred) * (outputs[k] - yPred);
                            }
                            // A point below the threshold lies inside the region, so the inner
                            // bound moves out. Otherwise the outer bound moves in.
                            if (rssGrid < rssThreshold) r = rTest; else rMax = rTest;
                        }
                        double final_r = (r + rMax) / 2;
                        ellipse.Add((coeffs[pi] + final_r * cosT * sePi,
                                     coeffs[pj] + final_r * sinT * sePj));
                    }
                    result.ConfidenceRegions.Add((pi, pj, ellipse));
                }
            }
        }

        // Leave-one-out parameter influence
        private void ComputeLOOInfluence(NonlinearRegressionResultEntry result,
            NonlinearRegressionParameter parameter, double[][] inputs, double[] outputs,
            Dortetro.Analysis.Regression.FunctionFamilies.FunctionFamily family)
        {
            // Needs a converged fit. Rows for points that are not refit stay zero.
            if (!result.HasConverged) return;
            int n = outputs.Length;
            int p = result.Regression!.Coefficients.Length;
            double[] mle = result.Regression.Coefficients;
            result.LOOParameterShifts = new double[n, p];
            // Only the first 100 points are refit. Example: with n = 250, rows 100 to 249 stay
            // zero.
            int maxPoints = Math.Min(n, 100);

            // Each parallel iteration writes only its own row i of the shift matrix, so the rows
            // do not overlap.
            Parallel.For(0, maxPoints, i =>
            {
                try
                {
                    var inputsMinusI = inputs.Where((_, idx) => idx != i).ToArray();
                    var outputsMinusI = outputs.Where((_, idx) => idx != i).ToArray();
                    var startVals = (double[])mle.Clone();
                    // Starts at the full-data estimate, with at most 200 iterations and ten times
                    // the tolerance. No start-value entries or regularisation settings are passed
                    // here.
                    var nlsLoo = RegressionUtils.GetNonlinearLeastSquaresModel(
                        family.Term, startVals, family.ParameterNames.ToArray(), "x",
                        Math.Min(parameter.MaxIterations, 200), parameter.Tolerance * 10);
                    var regLoo = nlsLoo.Learn(inputsMinusI, outputsMinusI);
                    // A leave-one-out fit that does not converge leaves its row at zero.
                    if (nlsLoo.HasConverged)
                        for (int j = 0; j < p; j++)
                            result.LOOParameterShifts[i, j] = regLoo.Coefficients[j] - mle[j];
                }
                catch (Exception ex) { _logger.LogDebug(ex, "LOO parameter shift computation failed for observation, leaving as 0"); }
            });
        }

        private void MakePredictions(List<XYTuple> incompleteTuples, NonlinearRegressionResult result, NonlinearRegressionParameter parameter)
        {
            foreach (var tuple in incompleteTuples)
            {
                // X is known and Y is missing: predict Y with a pointwise interval. Without a
                // group label, every fitted group adds a prediction.
                if (tuple.YMissing && !tuple.XMissing)
                {
                    if (tuple.GroupMissing)
                    {
                        foreach (NonlinearRegressionResultEntry r in result.GroupResults)
                        {
                            if (r.Regression != null)
                            {
                                // The interval uses df = residual count − coefficient count and
                                // the entry's current RootMSE and covariance.
                                double lwr = NonlinearRegressionDiagnostics.GetPointwiseLowerCI(new double[] { tuple.X }, r.CovarianceMatrix, r.Regression, r.Model, r.RootMSE, r.Residuals.Count() - r.Regression.Coefficients.Length, parameter.Alpha);
                                double uwr = NonlinearRegressionDiagnostics.GetPointwiseUpperCI(new double[] { tuple.X }, r.CovarianceMatrix, r.Regression, r.Model, r.RootMSE, r.Residuals.Count() - r.Regression.Coefficients.Length, parameter.Alpha);
                                var xypredictionpoi = new XYPrediction(tuple.X, r.Regression.Transform(new double[] { tuple.X }), r.GroupName, false, true, lwr, uwr);
                                result.Predictions.Add(xypredictionpoi);
                            }
                        }
                    }
                    else
                    {
                        // First throws InvalidOperationException when no group entry has the
                        // tuple's group name, which ends the whole prediction step.
                        var r = result.GroupResults.First(g => g.GroupName == tuple.Group);
                        if (r.Regression != null)
                        {
                            double predY = r.Regression.Transform(new double[] { tuple.X });
                            double lwr = NonlinearRegressionDiagnostics.GetPointwiseLowerCI(new double[] { tuple.X }, r.CovarianceMatrix, r.Regression, r.Model, r.RootMSE, r.Residuals.Count() - r.Regression.Coefficients.Length, parameter.Alpha);
                            double uwr = NonlinearRegressionDiagnostics.GetPointwiseUpperCI(new double[] { tuple.X }, r.CovarianceMatrix, r.Regression, r.Model, r.RootMSE, r.Residuals.Count() - r.Regression.Coefficients.Length, parameter.Alpha);
                            var xypredictionpoi = new XYPrediction(tuple.X, predY, r.GroupName, false, true, lwr, uwr);
                            result.Predictions.Add(xypredictionpoi);
                        }
                    }
                }
                // Y is known and X is missing: invert the curve. Each crossing of Y on the curve
                // grid gives one X estimate, so a curve that is not monotone can give several.
                if (!tuple.YMissing && tuple.XMissing)
                {
                    if (tuple.GroupMissing)
                    {
                        foreach (NonlinearRegressionResultEntry r in result.GroupResults)
                        {
                            if (r.Regression != null)
                            {
                                var regression = r.Regression;
                                var functionPoints = r.FunctionPoints;
                                // Returns grid indices i where the curve crosses Y between points
                                // i − 1 and i.
                                var interpolationPoints = SearchGridForX(functionPoints, tuple);
                                List<double> estimatedpoints = new List<double>();
                                foreach (int ipoint in interpolationPoints)
                                {
                                    // Root search between neighbouring grid x values with
                                    // tolerance 1e-8.
                                    estimatedpoints.Add(NonlinearRegressionDiagnostics.FindX(functionPoints[ipoint - 1].X, functionPoints[ipoint].X, regression, tuple.Y, 0.00000001));
                                }
                                if (estimatedpoints.Count == 0)
                                {
                                    // With no crossing, a placeholder goes in with X and both
                                    // bounds 0 and the final flag set.
                                    result.Predictions.Add(new XYPrediction(0, tuple.Y, r.GroupName, tuple.XMissing, tuple.YMissing, 0, 0, true));
                                    continue;
                                }
                                var lowerIP = SearchGridForX(r.LowerConfidenceBand, tuple);
                                var upperIP = SearchGridForX(r.UpperConfidenceBand, tuple);
                                List<double> lowerBand = new List<double>();
                                List<double> upperBand = new List<double>();
                                foreach (var ipoint in lowerIP)
                                {
                                    // Band crossings are found the same way as on the curve
                                    // itself, using the lower or upper pointwise band.
                                    lowerBand.Add(FindXForConfidenceBand(r.LowerConfidenceBand[ipoint - 1].X, r.LowerConfidenceBand[ipoint].X, tuple.Y, 0.00000001, r, true, parameter.Alpha));
                                }
                                foreach (var ipoint in upperIP)
                                {
                                    upperBand.Add(FindXForConfidenceBand(r.UpperConfidenceBand[ipoint - 1].X, r.UpperConfidenceBand[ipoint].X, tuple.Y, 0.00000001, r, false, parameter.Alpha));
                                }
                                // Both lists of band crossings are joined into one list of
                                // candidate bounds.
                                List<double> minmax = lowerBand;
                                minmax.AddRange(upperBand);
                                for (int ep = 0; ep < estimatedpoints.Count; ep++)
                                {
                                    // Example: estimate 2.0 with band crossings [1.6, 2.5, 3.1]
                                    // gives differences [−0.4, 0.5, 1.1], so the interval is [1.6,
                                    // 2.5]. A side with no crossing stays infinite.
                                    var v2 = ArrayExtensions.Subtract(minmax.ToArray(), estimatedpoints[ep]);
                                    var m1 = v2.Where(x => x < 0);
                                    double lwr = double.NegativeInfinity;
                                    if (m1 != null && m1.Any()) lwr = m1.Max() + estimatedpoints[ep];
                                    var m2 = v2.Where(x => x > 0);
                                    double uwr = double.PositiveInfinity;
                                    if (m2 != null && m2.Any()) uwr = v2.Where(x => x > 0).Min() + estimatedpoints[ep];
                                    var xypredictionpoi = new XYPrediction(estimatedpoints[ep], tuple.Y, r.GroupName, tuple.XMissing, tuple.YMissing, lwr, uwr);
                                    result.Predictions.Add(xypredictionpoi);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Same inverse prediction for one named group. First throws when no group
                        // carries the tuple's label.
                        var r = result.GroupResults.First(r => r.GroupName == tuple.Group);
                        if (r.Regression != null)
                        {
                            var regression = r.Regression;
                            var functionPoints = r.FunctionPoints;
                            var interpolationPoints = SearchGridForX(functionPoints, tuple);
                            List<double> estimatedpoints = new List<double>();
                            foreach (int ipoint in interpolationPoints)
                            {
                                estimatedpoints.Add(NonlinearRegressionDiagnostics.FindX(functionPoints[ipoint - 1].X, functionPoints[ipoint].X, regression, tuple.Y, 0.00000001));
                            }
                            if (estimatedpoints.Count == 0)
                            {
                                // The placeholder for a named group carries the tuple's group
                                // label rather than the entry's name.
                                result.Predictions.Add(new XYPrediction(0, tuple.Y, tuple.Group, tuple.XMissing, tuple.YMissing, 0, 0, true));
                                continue;
                            }
                            var lowerIP = SearchGridForX(r.LowerConfidenceBand, tuple);
                            var upperIP = SearchGridForX(r.UpperConfidenceBand, tuple);
                            List<double> lowerBand = new List<double>();
                            List<double> upperBand = new List<double>();
                            foreach (var ipoint in lowerIP)
                            {
                                lowerBand.Add(FindXForConfidenceBand(r.LowerConfidenceBand[ipoint - 1].X, r.LowerConfidenceBand[ipoint].X, tuple.Y, 0.00000001, r, true, parameter.Alpha));
                            }
                            foreach (var ipoint in upperIP)
                            {
                                upperBand.Add(FindXForConfidenceBand(r.UpperConfidenceBand[ipoint - 1].X, r.UpperConfidenceBand[ipoint].X, tuple.Y, 0.00000001, r, false, parameter.Alpha));
                            }
                            List<double> minmax = lowerBand;
                            minmax.AddRange(upperBand);
                            for (int ep = 0; ep < estimatedpoints.Count; ep++)
                            {
                                // The nearest crossing on each side of this estimate becomes its
                                // interval bound.
                                var v2 = ArrayExtensions.Subtract(minmax.ToArray(), estimatedpoints[ep]);
                                var m1 = v2.Where(x => x < 0);
                                double lwr = double.NegativeInfinity;
                                if (m1 != null)
                                {
                                    if (m1.Any()) lwr = m1.Max() + estimatedpoints[ep];
                                }
                                var m2 = v2.Where(x => x > 0);
                                double uwr = double.PositiveInfinity;
                                if (m2 != null)
                                {
                                    if (m2.Any()) uwr = v2.Where(x => x > 0).Min() + estimatedpoints[ep];
                                }
                                var xypredictionpoi = new XYPrediction(estimatedpoints[ep], tuple.Y, tuple.Group, tuple.XMissing, tuple.YMissing, lwr, uwr);
                                result.Predictions.Add(xypredictionpoi);
                            }
                        }
                    }
                }
            }
        }

        private double FindXForConfidenceBand(double from, double to, double lookingFor, double tolerance, NonlinearRegressionResultEntry result, bool isLowerBand, double alpha)
        {
            // The df passed to the band equals the residual count minus the coefficient count.
            int dof = result.Residuals.Length - result.Regression.Coefficients.Length;
            
            double Band(double x)
            {
                if (!isLowerBand)
                    return NonlinearRegressionDiagnostics.GetPointwiseUpperCI(new double[] { x }, result.CovarianceMatrix, result.Regression, result.Model, result.RootMSE, dof, alpha);
                return NonlinearRegressionDiagnostics.GetPointwiseLowerCI(new double[] { x }, result.CovarianceMatrix, result.Regression, result.Model, result.RootMSE, dof, alpha);
            }

            // Bisection assumes the band crosses the target between from and to. After 200 rounds
            // the midpoint is returned.
            for (int i = 0; i < 200; i++)
            {
                double fromY = Band(from);
                double toY = Band(to);

                // An endpoint already within tolerance of the target ends the search at once.
                if (Math.Abs(fromY - lookingFor) < tolerance) return from;
                if (Math.Abs(toY - lookingFor) < tolerance) return to;

                double middle = from + (to - from) / 2;
                // Stops when the midpoint can no longer be told apart from an endpoint at double
                // precision.
                if (middle <= from || middle >= to) return middle;

                double middleY = Band(middle);
                // Keeps the half whose endpoints lie on opposite sides of the target.
                if ((fromY - lookingFor > 0 && middleY - lookingFor > 0) || (fromY - lookingFor < 0 && middleY - lookingFor < 0))
                    from = middle;
                else
                    to = middle;
            }
            return from + (to - from) / 2;
        }

        private List<int> SearchGridForX(List<XYTuple> functionPoints, XYTuple pointOfInterest)
        {
            bool searchStart;
            // searchStart is true while the curve is at or below the target. Example: Y grid [0,
            // 2, 4, 2, 0] with target 3 records indices 2 (upward) and 3 (downward).
            if (functionPoints[0].Y - pointOfInterest.Y > 0) searchStart = false; else searchStart = true;
            List<int> interpolationPoints = new List<int>();
            for (int i = 1; i < functionPoints.Count; i++)
            {
                if (functionPoints[i].Y - pointOfInterest.Y > 0 & searchStart)
                {
                    searchStart = false;
                    interpolationPoints.Add(i);
                }
                if (functionPoints[i].Y - pointOfInterest.Y <= 0 & !searchStart)
                {
                    searchStart = true;
                    interpolationPoints.Add(i);
                }
            }
            return interpolationPoints;
        }

        private void CalculateFunctionPoints(NonlinearRegressionParameter parameter, List<XYTuple> tuples, NonlinearRegressionResultEntry result,
            double[,] covarianceMatrix, NonlinearLeastSquares model, int dfe, double alpha)
        {
            // Takes x from the group's complete tuples, before range filtering or exclusions.
            var xData = tuples.Where(t => t.Group == result.GroupName).Select(t => t.X).ToList();
            if (xData.Count == 0)
            {
                result.FunctionPoints = new List<XYTuple>();
                result.LowerConfidenceBand = new List<XYTuple>();
                result.UpperConfidenceBand = new List<XYTuple>();
                return;
            }
            double actualMin = xData.Min();
            double actualMax = xData.Max();
            double from = double.IsNaN(parameter.InterpolationXMin) ? actualMin : parameter.InterpolationXMin;
            double to = double.IsNaN(parameter.InterpolationXMax) ? actualMax : parameter.InterpolationXMax;
            // If the override range is reversed or empty, the observed data range is used instead.
            if (!(to > from)) { from = actualMin; to = actualMax; }
            // 1000 steps by default and at most 100000. The grid holds steps + 1 points, both ends
            // included.
            int steps = parameter.InterpolationPoints > 0 ? Math.Min(parameter.InterpolationPoints, 100000) : 1000;

            // Log spacing needs both ends positive. Example: from 1 to 1000 with 3 steps gives a
            // ratio of 10 and points 1, 10, 100, 1000.
            bool logScale = parameter.InterpolationLogScale && from > 0 && to > 0;
            // Example for linear spacing: 0 to 10 with 4 steps gives points 0, 2.5, 5, 7.5, 10.
            double stepSize = (to - from) / steps;
            double logRatio = logScale ? Math.Pow(to / from, 1.0 / steps) : 0;
            var functionPoints = new List<XYTuple>(steps + 1);
            var lowerBand = new List<XYTuple>(steps + 1);
            var upperBand = new List<XYTuple>(steps + 1);
            for (int i = 0; i <= steps; i++)
            {
                double x = logScale ? from * Math.Pow(logRatio, i) : from + i * stepSize;
                functionPoints.Add(new XYTuple(x, result.Regression!.Transform(new[] { x })));
                // The bands use the covariance and df handed in from the core fit, together with
                // the RootMSE now on the entry.
                double lower = NonlinearRegressionDiagnostics.GetPointwiseLowerCI(new[] { x }, covarianceMatrix,
                    result.Regression, model, result.RootMSE, dfe, alpha);
                lowerBand.Add(new XYTuple(x, lower));
                double upper = NonlinearRegressionDiagnostics.GetPointwiseUpperCI(new[] { x }, covarianceMatrix,
                    result.Regression, model, result.RootMSE, dfe, alpha);
                upperBand.Add(new XYTuple(x, upper));
            }
            result.FunctionPoints = functionPoints;
            result.LowerConfidenceBand = lowerBand;
            result.UpperConfidenceBand = upperBand;
        }

        private void FitWeightedNLS(NonlinearRegressionResultEntry result,
            NonlinearRegressionParameter parameter, double[][] inputs, double[] outputs)
        {
            // Needs a converged fit with predictions.
            if (result.Predictions == null || !result.HasConverged || result.Regression == null) return;
            int n = outputs.Length;
            int p = result.Regression.Coefficients.Length;

            // Build weights from initial predictions
            double[] rawW = new double[n];
            for (int i = 0; i < n; i++)
            {
                double pred = result.Predictions[i];
                switch (parameter.WeightStructure)
                {
                    case "1/ŷ": rawW[i] = 1.0 / Math.Max(Math.Abs(pred), 1e-8); break;
                    case "1/ŷ²": rawW[i] = 1.0 / Math.Max(pred * pred, 1e-16); break;
                    default: rawW[i] = 1.0; break;
                }
            }
            // Normalize weights so sum ≈ n (keeps weighted SSE on same scale as OLS)
            double wSum = rawW.Sum();
            for (int i = 0; i < n; i++) rawW[i] = rawW[i] * n / wSum;
            double[] sqrtW = rawW.Select(w => Math.Sqrt(w)).ToArray();

            // Weighted outputs (sqrtW * outputs)
            var weightedOutputs = new double[n];
            // Scaling both observations and model by √w turns plain least squares into weighted
            // least squares.
            for (int i = 0; i < n; i++) weightedOutputs[i] = sqrtW[i] * outputs[i];

            try
            {
                // Weighted NLS: the model is evaluated as sqrt(w_i) * f(θ, x_i) and fitted
                // against sqrt(w_i) * y_i.
                var startCoeffs = (double[])result.Regression.Coefficients.Clone();

                var compiledModel = new AutoDiffCompiled(
                    parameter.FunctionFamily.Term,
                    parameter.FunctionFamily.ParameterNames.ToArray(),
                    "x");

                // Each input row carries its observation index as a trailing column.
                var indexedInputs = new double[n][];
                for (int i = 0; i < n; i++)
                    indexedInputs[i] = inputs[i].Concat(new double[] { i }).ToArray();

                var nls = new NonlinearLeastSquares
                {
                    NumberOfParameters = p,
                    StartValues = startCoeffs,
                    Function = (w, x) =>
                    {
                        var xArr = w.Concat(x.Take(x.Length - 1)).ToArray();
                        double f = compiledModel.Evaluate(xArr);
                        // The trailing column is cast back to an integer row index, and the model
                        // value is scaled by that row's √w.
                        return sqrtW[(int)x[x.Length - 1]] * f;
                    },
                    Gradient = (w, x, r) =>
                    {
                        var xArr = w.Concat(x.Take(x.Length - 1)).ToArray();
                        double wi = sqrtW[(int)x[x.Length - 1]];
                        for (int j = 0; j < p; j++)
                            r[j] = wi * compiledModel.Derivatives[j](xArr);
                    },
                    MaxIterations = parameter.MaxIterations,
                    Tolerance = parameter.Tolerance
                };

                var weightedResult = nls.Learn(indexedInputs, weightedOutputs);
                // Without convergence the method returns and the first fit stays on the entry.
                if (!nls.HasConverged) return;

                // The stored model evaluates the unweighted function at the weighted-fit
                // coefficients.
                Func<double[], double[], double> unweightedFunction = (w, x) => compiledModel.Evaluate(w.Concat(x).ToArray());
                // The stored model and regression evaluate the unweighted curve at the weighted
                // estimates, so later bands and gradients work on the original y scale.
                var unweightedModel = new NonlinearLeastSquares
                {
                    NumberOfParameters = p,
                    StartValues = (double[])weightedResult.Coefficients.Clone(),
                    Function = unweightedFunction,
                    Gradient = (w, x, r) =>
                    {
                        var xArr = w.Concat(x).ToArray();
                        for (int j = 0; j < p; j++)
                            r[j] = compiledModel.Derivatives[j](xArr);
                    },
                    MaxIterations = parameter.MaxIterations,
                    Tolerance = parameter.Tolerance
                };
                var unweightedRegression = new NonlinearRegression(p, unweightedFunction)
                {
                    Coefficients = (double[])weightedResult.Coefficients.Clone()
                };

                // Passes the normalised weights, not their square roots. The covariance and SE
                // then reflect the weighting, while R² and AIC use the plain residuals.
                UpdateResultAfterRefit(result, unweightedRegression, unweightedModel, inputs, outputs, rawW, parameter);
                // Any label other than "OLS" makes RunGroupDiagnostics rebuild and report weights.
                result.MethodUsed = "Weighted NLS (" + parameter.WeightStructure + ")";
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Weighted NLS refit failed, keeping original fit"); }
        }

        private void FitRobustNLS(NonlinearRegressionResultEntry result,
            NonlinearRegressionParameter parameter, double[][] inputs, double[] outputs)
        {
            // Needs a converged fit and more than p + 1 points.
            if (result.Residuals == null || !result.HasConverged || result.Regression == null) return;
            int n = outputs.Length;
            int p = result.Regression.Coefficients.Length;
            if (n <= p + 1) return;

            var compiledModel = new AutoDiffCompiled(
                parameter.FunctionFamily.Term,
                parameter.FunctionFamily.ParameterNames.ToArray(),
                "x");

            // Start values count as usable only if one finite value exists per coefficient.
            bool startValuesUsable = result.StartValues != null && result.StartValues.Length == p
                && result.StartValues.All(v => !double.IsNaN(v) && !double.IsInfinity(v));

            double[] currentP = startValuesUsable
                ? (double[])result.StartValues!.Clone()
                : (double[])result.Regression.Coefficients.Clone();

            // Box constraints: ±50 × |start| around each starting value (±50 when the start is ~0)
            var boxLo = new double[p];
            var boxHi = new double[p];
            for (int k = 0; k < p; k++)
            {
                // The box is ±50 times |start|, or ±50 for near-zero starts. Example: a start of 3
                // gives the box [−147, 153].
                double scale = Math.Abs(currentP[k]) > 1e-8 ? Math.Abs(currentP[k]) : 1.0;
                boxLo[k] = currentP[k] - 50.0 * scale;
                boxHi[k] = currentP[k] + 50.0 * scale;
            }

            double[] Residuals(double[] coeffs)
            {
                var resid = new double[n];
                for (int i = 0; i < n; i++)
                    resid[i] = outputs[i] - compiledModel.Evaluate(coeffs.Concat(inputs[i]).ToArray());
                return resid;
            }

            // Robust scale: 68.27th percentile of |residuals| with a finite-sample dof correction
            double CauchySigma(double[] resid)
            {
                // Scale estimate: the 68.27th percentile of |r| times n/(n − p). Example: n = 10
                // and p = 2 multiply it by 1.25.
                var absRes = resid.Select(r => Math.Abs(r)).OrderBy(v => v).ToArray();
                double sigma = InterpolatedPercentile(absRes, 68.27) * n / (n - p);
                return sigma < 1e-12 ? 1e-12 : sigma;
            }

            // Cauchy weights: w_i = 1 / (1 + (r_i/σ)²)
            double[] CauchyWeights(double[] resid, double sigma)
            {
                // Example: a residual equal to σ gets weight 0.5, and one of 3σ gets 0.1.
                var weights = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double zScore = resid[i] / sigma;
                    weights[i] = 1.0 / (1.0 + zScore * zScore);
                }
                return weights;
            }

            double CauchyCost(double[] coeffs)
            {
                var resid = Residuals(coeffs);
                // The scale is recomputed from these same residuals, so the cost of each candidate
                // is measured on its own scale.
                double sigma = CauchySigma(resid);
                double cost = 0;
                for (int i = 0; i < n; i++)
                {
                    double zScore = resid[i] / sigma;
                    cost += Math.Log(1.0 + zScore * zScore);
                }
                return cost;
            }

            double WeightedSse(double[] coeffs, double[] weights)
            {
                double sse = 0;
                for (int i = 0; i < n; i++)
                {
                    double r = outputs[i] - compiledModel.Evaluate(coeffs.Concat(inputs[i]).ToArray());
                    sse += weights[i] * r * r;
                }
                return sse;
            }

            // Levenberg-Marquardt on the weighted SSE with fixed weights; optionally clamped to the box
            double[] FitWithWeights(double[] startCoeffs, double[] weights, bool clamp)
            {
                double[] currentCoeffs = (double[])startCoeffs.Clone();
                double lmDamping = 0.001;
                // Starts with damping 0.001 and runs at most 200 outer iterations.
                double currentCost = WeightedSse(currentCoeffs, weights);

                for (int iter = 0; iter < 200; iter++)
                {
                    double[,] JtWJ = new double[p, p];
                    double[] JtWr = new double[p];

                    for (int i = 0; i < n; i++)
                    {
                        double[] xArr = currentCoeffs.Concat(inputs[i]).ToArray();
                        double yPred = compiledModel.Evaluate(xArr);
                        double resid = outputs[i] - yPred;
                        double wi = weights[i];

                        var partialDerivs = new double[p];
                        for (int k = 0; k < p; k++)
                        {
                            // Forward difference with a relative step of at least 1e-6.
                            double eps = Math.Max(1e-6, Math.Abs(currentCoeffs[k]) * 1e-6);
                            var xArrPlus = (double[])xArr.Clone();
                            xArrPlus[k] += eps;
                            partialDerivs[k] = (compiledModel.Evaluate(xArrPlus) - yPred) / eps;
                        }

                        // Accumulate J^T W J and J^T W r
                        for (int k = 0; k < p; k++)
                        {
                            // Builds the weighted normal equations (JᵀWJ)·δ = JᵀW·r.
                            JtWr[k] += partialDerivs[k] * wi * resid;
                            for (int l = 0; l < p; l++)
                            {
                                JtWJ[k, l] += partialDerivs[k] * wi * partialDerivs[l];
                            }
                        }
                    }

                    bool madeProgress = false;
                    // Up to 30 damping attempts per iteration. A success divides the damping by 10
                    // (down to no less than 1e-12), and each failure multiplies it by 10.
                    for (int attempt = 0; attempt < 30; attempt++)
                    {
                        Matrix<double> jtwjLM = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(JtWJ);
                        // Scales the diagonal by the damping and adds 1e-12, so a zero diagonal
                        // can still be solved.
                        for (int k = 0; k < p; k++) jtwjLM[k, k] += lmDamping * JtWJ[k, k] + 1e-12;

                        double[] delta;
                        try { delta = jtwjLM.Solve(MathNet.Numerics.LinearAlgebra.Vector<double>.Build.DenseOfArray(JtWr)).ToArray(); }
                        catch (Exception ex) { _logger.LogDebug(ex, "Robust LM solve failed"); lmDamping *= 10.0; continue; }
                        if (delta.Any(v => double.IsNaN(v) || double.IsInfinity(v))) { lmDamping *= 10.0; continue; }

                        var newCoeffs = new double[p];
                        for (int k = 0; k < p; k++)
                            newCoeffs[k] = clamp ? Math.Min(boxHi[k], Math.Max(boxLo[k], currentCoeffs[k] + delta[k]))
                                                 : currentCoeffs[k] + delta[k];
                        double newCost = WeightedSse(newCoeffs, weights);

                        // Only a strict decrease in weighted SSE is accepted.
                        if (newCost < currentCost && !double.IsNaN(newCost))
                        {
                            currentCoeffs = newCoeffs;
                            currentCost = newCost;
                            lmDamping = Math.Max(lmDamping / 10.0, 1e-12);
                            madeProgress = true;
                            break;
                        }
                        lmDamping *= 10.0;
                    }
                    // Stops as soon as no damping level reduces the cost.
                    if (!madeProgress) break;
                }
                return currentCoeffs;
            }

            // Cauchy IRLS: reweight from the current residuals, refit with fixed weights, until the
            // coefficients change by less than the tolerance (at most 50 rounds).
            (double[] fittedCoeffs, double[] fittedWeights) FitCauchy(double[] start, bool clamp)
            {
                // Each round computes weights from the current residuals and refits with those
                // weights held fixed.
                var s = (double[])start.Clone();
                for (int outer = 0; outer < 50; outer++)
                {
                    var resid = Residuals(s);
                    var tryW = CauchyWeights(resid, CauchySigma(resid));
                    var next = FitWithWeights(s, tryW, clamp);
                    double maxDelta = 0;
                    for (int k = 0; k < p; k++) maxDelta = Math.Max(maxDelta, Math.Abs(next[k] - s[k]));
                    s = next;
                    // Stops when the largest absolute coefficient change falls below
                    // parameter.Tolerance.
                    if (maxDelta < parameter.Tolerance) break;
                }
                var endResid = Residuals(s);
                var w = CauchyWeights(endResid, CauchySigma(endResid));
                return (s, w);
            }

            // Phase 1: unconstrained Cauchy IRLS from the current fit and, when usable, the start values;
            // the lowest Cauchy cost wins.
            var candidates = new List<double[]> { (double[])result.Regression.Coefficients.Clone() };
            if (startValuesUsable)
                candidates.Add((double[])result.StartValues!.Clone());

            // If every candidate fails, the first fit's coefficients are kept with unit weights.
            double[] cauchyFinal = (double[])result.Regression.Coefficients.Clone();
            double[] cauchyWeights = Enumerable.Repeat(1.0, n).ToArray();
            double bestCost = double.MaxValue;
            foreach (var start in candidates)
            {
                try
                {
                    var (coeffs, weights) = FitCauchy(start, clamp: false);
                    if (coeffs.Any(v => double.IsNaN(v) || double.IsInfinity(v))) continue;
                    double cost = CauchyCost(coeffs);
                    // Among the candidates, the one with the lowest Cauchy cost is kept.
                    if (cost < bestCost)
                    {
                        bestCost = cost;
                        cauchyFinal = coeffs;
                        cauchyWeights = weights;
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Robust IRLS start failed, trying next"); }
            }

            // Phase 2: boxed refit when the unconstrained solution left the box
            bool boundsExceeded = false;
            // A solution outside the box triggers a boxed refit, which starts from the box centre.
            for (int k = 0; k < p; k++)
                if (cauchyFinal[k] < boxLo[k] || cauchyFinal[k] > boxHi[k])
                    boundsExceeded = true;

            if (boundsExceeded)
            {
                try
                {
                    // The boxed result replaces the unconstrained one only if all its values are
                    // finite.
                    var (boxedCoeffs, boxedWeights) = FitCauchy(currentP, clamp: true);
                    if (!boxedCoeffs.Any(v => double.IsNaN(v) || double.IsInfinity(v)))
                    {
                        cauchyFinal = boxedCoeffs;
                        cauchyWeights = boxedWeights;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Boxed robust re-fit failed, keeping unconstrained fit");
                }
            }

            // ROUT outlier flagging: two-sided t p-values of |residual| / robust scale,
            // Benjamini-Hochberg at Q = 1%; flagged points get weight 0.
            var routWeights = Enumerable.Repeat(1.0, n).ToArray();
            var finalResid = Residuals(cauchyFinal);
            double robustSigma = CauchySigma(finalResid);
            // The t distribution has n − p degrees of freedom.
            var tDist = new StudentT(0, 1, n - p);
            var pValues = new double[n];
            for (int i = 0; i < n; i++)
                pValues[i] = 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(finalResid[i]) / robustSigma));
            // Points flagged by Benjamini-Hochberg at Q = 0.01 get weight 0.
            foreach (int idx in Dortetro.Analysis.GrubbsOutlierTest.GrubbsOutlierTestManager.BenjaminiHochbergOutlierIndices(pValues, 0.01))
                routWeights[idx] = 0.0;

            try
            {
                Func<double[], double[], double> function = (w, x) => compiledModel.Evaluate(w.Concat(x).ToArray());
                Action<double[], double[], double[]> gradient = (w, x, r) =>
                {
                    var xArr = w.Concat(x).ToArray();
                    for (int k = 0; k < p; k++)
                        r[k] = compiledModel.Derivatives[k](xArr);
                };

                // This model is not fitted again. It only supplies the gradient at the Cauchy
                // estimate for the covariance step.
                var robustModel = new NonlinearLeastSquares
                {
                    NumberOfParameters = p,
                    StartValues = (double[])cauchyFinal.Clone(),
                    Function = function,
                    Gradient = gradient,
                    MaxIterations = parameter.MaxIterations,
                    Tolerance = parameter.Tolerance
                };
                var robustRegression = new NonlinearRegression(p, function)
                {
                    Coefficients = (double[])cauchyFinal.Clone()
                };
                // The covariance uses the Cauchy weights. The 0/1 outlier flags are only stored
                // and do not change the coefficients or statistics.
                UpdateResultAfterRefit(result, robustRegression, robustModel, inputs, outputs,
                    cauchyWeights, parameter);
                result.HuberWeights = routWeights;
                result.MethodUsed = "Robust (ROUT)";
            }
            catch (Exception ex) { _logger.LogDebug(ex, "Robust NLS final refit failed, keeping original result"); }
        }

        private void UpdateResultAfterRefit(NonlinearRegressionResultEntry result,
            NonlinearRegression regression, NonlinearLeastSquares model, double[][] inputs, double[] outputs,
            double[] weights, NonlinearRegressionParameter parameter)
        {
            // This refit path assumes n > p. The covariance is left unscaled, as in the core fit.
            int n = inputs.Length;
            int p = regression.Coefficients.Length;
            double[] predictions = regression.Transform(inputs);
            double[] residuals = ArrayExtensions.Subtract(outputs, predictions);

            // Weighted SSE
            double weightedSSE = 0;
            for (int i = 0; i < n; i++)
                weightedSSE += weights[i] * residuals[i] * residuals[i];

            // The weighted mean squared error divides by n − p.
            double mse = weightedSSE / (n - p);

            // Build X with weighted partial derivatives
            var xWeighted = new double[n, p];
            // Rows are √w·∇f, so points with zero weight add nothing to JᵀWJ.
            for (int i = 0; i < n; i++)
            {
                var xInput = inputs[i];
                var partialDerivs = new double[p];
                model.Gradient(regression.Coefficients, xInput, partialDerivs);
                for (int j = 0; j < p; j++)
                    xWeighted[i, j] = Math.Sqrt(weights[i]) * partialDerivs[j];
            }

            var xtx = ArrayExtensions.TransposeAndDot(xWeighted, xWeighted);
            double[,] covMatrix;
            // Falls back to an SVD pseudo-inverse when direct inversion throws.
            try { covMatrix = ArrayExtensions.Inverse(xtx); }
            catch { covMatrix = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseOfArray(xtx).Svd(true).Solve(MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.DenseIdentity(p)).ToArray(); }
            double[] standardErrors = new double[p];
            for (int j = 0; j < p; j++)
                standardErrors[j] = Math.Sqrt(covMatrix[j, j] * mse);

            double sstMean = outputs.Average();
            double sst = outputs.Sum(yv => Math.Pow(yv - sstMean, 2));
            // The plain RSS drives RootMSE, R² and the information criteria. The weighted one only
            // scales the SE.
            double rss = residuals.Sum(r => r * r);

            result.Regression = regression;
            result.Predictions = predictions;
            result.Residuals = residuals;
            result.StandardErrors = standardErrors;
            result.CovarianceMatrix = covMatrix;
            result.RootMSE = Math.Sqrt(rss / (n - p));
            result.R2 = 1.0 - rss / sst;
            result.AdjustedR2 = 1.0 - rss / (n - p) / (sst / (n - 1));

            // Counts all coefficients plus one, unlike the core fit, which counts only free ones.
            int aicParams = p + 1;
            result.AIC = RegressionDiagnosticsHelper.ComputeAIC(rss, n, aicParams);
            result.AICc = RegressionDiagnosticsHelper.ComputeAICc(rss, n, aicParams);
            result.BIC = RegressionDiagnosticsHelper.ComputeBIC(rss, n, aicParams);

            var tDist = new StudentT(0, 1, n - p);
            double tCrit = tDist.InverseCumulativeDistribution(1 - parameter.Alpha / 2.0);
            result.LowerCIs = new List<double>();
            result.UpperCIs = new List<double>();
            for (int i = 0; i < p; i++)
            {
                result.LowerCIs.Add(regression.Coefficients[i] - tCrit * standardErrors[i]);
                result.UpperCIs.Add(regression.Coefficients[i] + tCrit * standardErrors[i]);
            }
        }

        private List<AutoModelSelectionEntry> PerformAutoModelSelection(NonlinearRegressionParameter parameter)
        {
            var entries = new List<AutoModelSelectionEntry>();
            // Every family returned by the loader is fitted, even the current one.
            var allFamilies = FunctionFamilyLoader.LoadAll();

            foreach (var family in allFamilies)
            {
                try
                {
                    // The start values are reset to defaults per family, so manual values, fixed
                    // values and bounds from the dialog are dropped.
                    var modelParams = parameter.CopyForModelComparison();
                    modelParams.FunctionFamily = family;
                    // Start-value dialog values belong to the parent model's parameter
                    // names and would mis-constrain an alternative family during auto-selection, so
                    // strip them and let the alternative family auto-estimate its own starts.
                    modelParams.ParameterStartValues = new System.Collections.ObjectModel.ObservableCollection<Dortetro.Analysis.Regression.FunctionFamilies.ParameterStartValue>();
                    foreach (var paramName in family.ParameterNames)
                        modelParams.ParameterStartValues.Add(new Dortetro.Analysis.Regression.FunctionFamilies.ParameterStartValue { ParameterName = paramName });

                    // A full core fit without progress reporting. A family that throws is logged
                    // and skipped.
                    var nlrResult = NonlinearRegression(modelParams);
                    foreach (var grpResult in nlrResult.GroupResults)
                    {
                        // One entry per group. With several groups the group name is appended to
                        // the model name.
                        entries.Add(new AutoModelSelectionEntry
                        {
                            ModelName = family.Name + (nlrResult.GroupResults.Count > 1 ? " (" + grpResult.GroupName + ")" : ""),
                            AIC = grpResult.AIC,
                            AICc = grpResult.AICc,
                            BIC = grpResult.BIC,
                            R2 = grpResult.R2,
                            AdjR2 = grpResult.AdjustedR2,
                            RMSE = grpResult.RootMSE,
                            Converged = grpResult.HasConverged,
                            ParameterCount = family.ParameterNames.Count
                        });
                    }
                }
                catch (Exception ex) { _logger.LogDebug(ex, "Model comparison candidate failed, skipping"); }
            }

            // Converged entries come first, then by ascending AICc. A NaN AICc sorts last within
            // its block.
            return entries.OrderBy(r => r.Converged ? 0 : 1).ThenBy(r => double.IsNaN(r.AICc) ? double.MaxValue : r.AICc).ToList();
        }

        /// <summary>
        /// Public per-model ranking (AICc + Akaike weights) given a seed parameter context.
        /// Thin wrapper over PerformAutoModelSelection + ApplyAkaikeWeights for callers that
        /// want a one-shot ranking without running the full NonlinearRegression pipeline.
        /// </summary>
        public List<AutoModelSelectionEntry> RankFunctionFamilies(NonlinearRegressionParameter seed)
        {
            // Rejects a null seed. The ranking comes from auto-selection plus Akaike weights.
            if (seed is null) throw new ArgumentNullException(nameof(seed));
            var entries = PerformAutoModelSelection(seed);
            ApplyAkaikeWeights(entries);
            return entries;
        }

        /// <summary>
        /// Converts per-entry AICc values into Akaike weights
        /// (w_i = exp(-0.5·ΔAICc) / Σ_j exp(-0.5·ΔAICc_j)) and stores the result in
        /// <see cref="AutoModelSelectionEntry.AkaikeWeight"/>.
        /// </summary>
        internal static void ApplyAkaikeWeights(List<AutoModelSelectionEntry> entries)
        {
            // Example: AICc values 100, 102, 106 give Δ 0, 2, 6 and weights 0.705, 0.259, 0.035.
            if (entries == null || entries.Count <= 1) return;

            // Entries that did not converge, or whose AICc is NaN, keep their existing weight.
            var converged = entries.Where(m => m.Converged && !double.IsNaN(m.AICc)).ToList();
            if (converged.Count == 0) return;

            double minAICc = converged.Min(m => m.AICc);
            var exps = converged.Select(m => Math.Exp(-0.5 * (m.AICc - minAICc))).ToArray();
            double sum = exps.Sum();

            // If the sum of exponentials is not finite and positive, no weights are written.
            if (sum <= 0 || double.IsNaN(sum) || double.IsInfinity(sum)) return;

            for (int j = 0; j < converged.Count; j++)
                converged[j].AkaikeWeight = exps[j] / sum;
        }

        /// <summary>
        /// Ranks shared-parameter configurations by joint AICc. With at most
        /// <paramref name="maxExhaustive"/> shareable parameters every subset is fitted; beyond that
        /// a greedy forward selection is used. The all-free configuration is always evaluated.
        /// Per-group constant parameters are excluded from the search.
        /// </summary>
        public List<SharedParameterConfigEntry> RankSharedParameterConfigs(NonlinearRegressionParameter seed, int maxExhaustive = SharedConfigMaxExhaustive)
        {
            if (seed is null) throw new ArgumentNullException(nameof(seed));

            var parameterNames = seed.FunctionFamily?.ParameterNames?.ToList() ?? new List<string>();
            // Per-group constant parameters are already fixed by the user; they cannot join or
            // leave the "Shared Parameters" set, so they are excluded from the search.
            var pinned = new HashSet<string>(
                seed.ParameterStartValues.Where(p => p.IsConstantPerGroup).Select(p => p.ParameterName),
                StringComparer.Ordinal);
            var shareable = parameterNames.Where(n => !pinned.Contains(n)).ToList();
            var evaluated = new List<SharedParameterConfigEntry>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            // Duplicate configurations are caught by a sorted key, so the same set in a different
            // order is fitted only once.
            SharedParameterConfigEntry EvaluateUnique(List<string> cfg)
            {
                string key = string.Join("|", cfg.OrderBy(s => s, StringComparer.Ordinal));
                var existing = evaluated.FirstOrDefault(e => string.Join("|", e.SharedParameters.OrderBy(s => s, StringComparer.Ordinal)) == key);
                if (existing is not null) return existing;

                var entry = EvaluateSharedConfig(seed, cfg);
                evaluated.Add(entry);
                seenKeys.Add(key);
                return entry;
            }

            if (shareable.Count <= maxExhaustive)
            {
                int n = shareable.Count;
                // Bitmask enumeration. Example: 3 shareable parameters give 8 subsets, including
                // the empty set; at the cap of 6 there are 64 full fits.
                for (int mask = 0; mask < (1 << n); mask++)
                {
                    var cfg = new List<string>();
                    for (int j = 0; j < n; j++) if ((mask & (1 << j)) != 0) cfg.Add(shareable[j]);
                    EvaluateUnique(cfg);
                }
            }
            else
            {
                _logger.LogInformation(
                    "Shared-config search: {P} shareable parameters exceed the exhaustive cap {Cap}; using greedy forward selection (the ranking is not exhaustive).",
                    shareable.Count, maxExhaustive);

                // Greedy forward selection: at each step, add the parameter that produces the
                // lowest joint AICc. Stops when no addition improves AICc by > 1e-9.
                var currentShared = new List<string>();
                // If the all-free fit did not converge, the baseline is double.MaxValue, so any
                // converged addition counts as an improvement.
                double currentBestAicc = EvaluateUnique(currentShared).AllConverged
                    ? evaluated.Last().JointAICc : double.MaxValue;

                var remaining = new List<string>(shareable);
                bool improved = true;
                while (improved && remaining.Count > 0)
                {
                    improved = false;
                    string? bestAdd = null;
                    double bestAdd2 = currentBestAicc;
                    // Each round tries every remaining parameter. With n parameters, at most 1 +
                    // n(n+1)/2 fits run; for 8 that is 37.
                    foreach (var candidate in remaining.ToList())
                    {
                        var testSet = new List<string>(currentShared) { candidate };
                        var entry = EvaluateUnique(testSet);
                        // An addition must lower AICc by more than 1e-9 and have every group
                        // converged.
                        if (entry.AllConverged && !double.IsNaN(entry.JointAICc) && entry.JointAICc < bestAdd2 - 1e-9)
                        {
                            bestAdd2 = entry.JointAICc;
                            bestAdd = candidate;
                        }
                    }
                    if (bestAdd != null)
                    {
                        currentShared.Add(bestAdd);
                        remaining.Remove(bestAdd);
                        currentBestAicc = bestAdd2;
                        improved = true;
                    }
                }
            }

            // Fully converged configurations come first, then by ascending AICc.
            evaluated = evaluated
                .OrderBy(e => e.AllConverged ? 0 : 1)
                .ThenBy(e => double.IsNaN(e.JointAICc) ? double.MaxValue : e.JointAICc)
                .ToList();

            // ΔAICc is measured from the best converged configuration. The rest get NaN.
            double best = BestConvergedAicc(evaluated);
            foreach (var e in evaluated)
                e.DeltaAICc = e.AllConverged && !double.IsNaN(e.JointAICc) && !double.IsNaN(best)
                    ? e.JointAICc - best
                    : double.NaN;

            return evaluated;
        }

        /// <summary>
        /// Returns NaN when no configuration converged.
        /// </summary>
        private static double BestConvergedAicc(List<SharedParameterConfigEntry> entries) =>
            entries.Where(e => e.AllConverged && !double.IsNaN(e.JointAICc))
                   .Select(e => e.JointAICc)
                   .DefaultIfEmpty(double.NaN)
                   .Min();

        private SharedParameterConfigEntry EvaluateSharedConfig(NonlinearRegressionParameter seed, List<string> cfg)
        {
            try
            {
                // Each configuration runs a full core fit on its own copies of the start values.
                var cfgParams = CopyForSharedConfig(seed, cfg);
                var cfgResult = NonlinearRegression(cfgParams);

                // All-converged requires every group to have been fit and reported convergence;
                // a per-group failure leaves HasConverged=false, which flags the row as invalid.
                bool allConverged = cfgResult.GroupResults.Count > 0
                    && cfgResult.GroupResults.Count == seed.Groups.Count
                    && cfgResult.GroupResults.All(g => g.HasConverged);

                return new SharedParameterConfigEntry
                {
                    SharedParameters = cfg,
                    JointAICc = cfgResult.JointAICc,
                    JointBIC = cfgResult.JointBIC,
                    JointParamCount = cfgResult.JointParamCount,
                    AllConverged = allConverged
                };
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Shared-config candidate failed, skipping");
                // A failed configuration gets AllConverged false with its other fields left at
                // their defaults.
                return new SharedParameterConfigEntry { SharedParameters = cfg, AllConverged = false };
            }
        }

        /// <summary>
        /// Produces a candidate NonlinearRegressionParameter whose PSV list matches `seed` but
        /// with SharedParameterNames set to the provided sharing configuration.
        /// The PSV list is deep-copied so per-candidate mutation (IsFixed flags written
        /// during the fit) cannot leak across candidate fits.
        /// </summary>
        private static NonlinearRegressionParameter CopyForSharedConfig(NonlinearRegressionParameter seed, List<string> sharedNames)
        {
            // Group comparison and model selection are switched off. An empty list gives an empty
            // shared-name string, so no pooled fit runs.
            var cfgParams = seed.CopyForModelComparison();
            cfgParams.FunctionFamily = seed.FunctionFamily;
            cfgParams.ParameterStartValues = new ObservableCollection<Dortetro.Analysis.Regression.FunctionFamilies.ParameterStartValue>();
            foreach (var psv in seed.ParameterStartValues)
            {
                var newPsv = new Dortetro.Analysis.Regression.FunctionFamilies.ParameterStartValue
                {
                    ParameterName = psv.ParameterName,
                    UseManualStartValue = psv.UseManualStartValue,
                    ManualValue = psv.ManualValue,
                    IsFixed = psv.IsFixed,
                    HasLowerBound = psv.HasLowerBound,
                    LowerBound = psv.LowerBound,
                    HasUpperBound = psv.HasUpperBound,
                    UpperBound = psv.UpperBound,
                    UseLogScale = psv.UseLogScale,
                    IsConstantPerGroup = psv.IsConstantPerGroup,
                };
                foreach (var kv in psv.PerGroupValues)
                    newPsv.PerGroupValues[kv.Key] = kv.Value;
                cfgParams.ParameterStartValues.Add(newPsv);
            }
            // The shared-parameter fit splits on commas and trims, so the ", " separator works.
            cfgParams.SharedParameterNames = string.Join(", ", sharedNames);
            cfgParams.CompareGroups = false;
            cfgParams.ComputePairwiseTests = false;
            cfgParams.AutoModelSelection = false;
            cfgParams.ShowModelComparison = false;
            return cfgParams;
        }

        /// <summary>
        /// Differential Evolution (Storn &amp; Price 1997, DE/rand/1/bin) — global optimisation
        /// alternative to multi-start LM. Returns the population member with the lowest RSS.
        /// </summary>
        private double[]? DifferentialEvolution(NonlinearRegressionParameter parameter,
            double[][] inputs, double[] outputs)
        {
            int D = parameter.FunctionFamily!.ParameterNames.Count;
            int N = outputs.Length;
            // The population is at least 4·D. Example: D = 4 gives at least 16 members, even if
            // fewer are configured.
            int popSize = Math.Max(parameter.DEPopulationSize, 4 * D);
            int maxGen = parameter.DEMaxGenerations;
            double F = 0.8;   // mutation factor
            double CR = 0.9;  // crossover probability
            // The fixed seed makes the search give the same result on every run.
            var rng = new Random(42);

            // Compiled model for direct RSS evaluation
            var compiledModel = new AutoDiffCompiled(
                parameter.FunctionFamily.Term,
                parameter.FunctionFamily.ParameterNames.ToArray(),
                "x");

            // Get reasonable start values to use as DE seed
            var startVals = RegressionUtils.GetStartValues2D(
                inputs.Select(x => x[0]).ToArray(), outputs,
                parameter.FunctionFamily.Rules, parameter.ParameterStartValues);

            // Initialise population around start values
            var pop = new double[popSize][];
            var cost = new double[popSize];
            for (int i = 0; i < popSize; i++)
            {
                pop[i] = new double[D];
                for (int j = 0; j < D; j++)
                {
                    double scale = Math.Max(Math.Abs(startVals[j]), 1.0);
                    // Example: a start of 10 is scattered over [−20, 40].
                    pop[i][j] = startVals[j] + scale * (rng.NextDouble() * 6.0 - 3.0);
                }
                cost[i] = ComputeRSS(compiledModel, pop[i], inputs, outputs, N);
            }
            // Seed the first member with the unperturbed start values
            pop[0] = (double[])startVals.Clone();
            cost[0] = ComputeRSS(compiledModel, pop[0], inputs, outputs, N);

            // Main DE loop: DE/rand/1/bin
            for (int gen = 0; gen < maxGen; gen++)
            {
                for (int i = 0; i < popSize; i++)
                {
                    // Select three distinct random individuals
                    int r1, r2, r3;
                    // Picks three members that differ from each other and from i. This needs at
                    // least 4 members.
                    do { r1 = rng.Next(popSize); } while (r1 == i);
                    do { r2 = rng.Next(popSize); } while (r2 == i || r2 == r1);
                    do { r3 = rng.Next(popSize); } while (r3 == i || r3 == r1 || r3 == r2);

                    // Mutation + crossover (DE/rand/1/bin)
                    var trial = new double[D];
                    // jRand guarantees at least one coordinate comes from the mutant.
                    int jRand = rng.Next(D);
                    for (int j = 0; j < D; j++)
                        trial[j] = rng.NextDouble() < CR || j == jRand
                            ? pop[r1][j] + F * (pop[r2][j] - pop[r3][j])
                            : pop[i][j];

                    double trialCost = ComputeRSS(compiledModel, trial, inputs, outputs, N);
                    // Replacement is greedy and in place, so later members in the same generation
                    // can already use updated vectors.
                    if (trialCost < cost[i])
                    {
                        pop[i] = trial;
                        cost[i] = trialCost;
                    }
                }
            }

            // Return best
            int bestIdx = 0;
            for (int i = 1; i < popSize; i++)
                if (cost[i] < cost[bestIdx]) bestIdx = i;

            // Parameter bounds and fixed values are not applied here. The least-squares refit that
            // follows receives the start-value entries.
            return pop[bestIdx];
        }

        /// <summary>Direct RSS evaluation for DE (no Gradient needed).</summary>
        private double ComputeRSS(AutoDiffCompiled compiled, double[] coeffs, double[][] inputs, double[] outputs, int n)
        {
            // Only the first n rows are used.
            double rss = 0;
            for (int i = 0; i < n; i++)
            {
                var xArr = coeffs.Concat(inputs[i]).ToArray();
                double pred = compiled.Evaluate(xArr);
                // A NaN or infinite prediction returns double.MaxValue, so differential evolution
                // never keeps such a vector.
                if (double.IsNaN(pred) || double.IsInfinity(pred)) return double.MaxValue;
                rss += (outputs[i] - pred) * (outputs[i] - pred);
            }
            return rss;
        }

        /// <summary>
        /// Estimates smart start values for EC50/Hill/rate-constant parameters
        /// </summary>
        private double[] EstimateSmartStartValues(NonlinearRegressionParameter parameter, double[][] inputs, double[] outputs)
        {
            var rules = parameter.FunctionFamily.Rules;
            var pNames = parameter.FunctionFamily.ParameterNames;
            int nParams = pNames.Count;

            // Start from rule-based defaults
            double[] starts = RegressionUtils.GetStartValues2D(
                inputs.Select(x => x[0]).ToArray(), outputs,
                rules, parameter.ParameterStartValues);

            // An empty group makes Min throw InvalidOperationException, which is not among the
            // exceptions the caller treats as optional.
            double minX = inputs.Min(x => x[0]);
            double maxX = inputs.Max(x => x[0]);
            double minY = outputs.Min();
            double maxY = outputs.Max();
            double yRange = maxY - minY;
            double xRange = maxX - minX;

            for (int j = 0; j < nParams; j++)
            {
                var psv = parameter.ParameterStartValues?.ElementAtOrDefault(j);
                // Entries are matched by position. Any manual value is kept as it is.
                if (psv?.UseManualStartValue == true) continue; // user set manually, skip

                // Only smart-estimate parameters without rules
                if (rules != null && j < rules.Count && rules[j] != RegressionStartValueRules.None) continue;

                string nameLower = pNames[j].ToLowerInvariant();
                // Matches by substring, ignoring case. Example: "logEC50" matches.
                if (nameLower.Contains("ec50") || nameLower.Contains("ic50") || nameLower.Contains("lec50") || nameLower.Contains("lic50"))
                {
                    // EC50/IC50: X at half-maximal response (midpoint of Y range)
                    double halfMax = (minY + maxY) / 2;
                    double bestDist = double.MaxValue;
                    double bestX = (minX + maxX) / 2;
                    for (int i = 0; i < outputs.Length; i++)
                    {
                        double dist = Math.Abs(outputs[i] - halfMax);
                        if (dist < bestDist) { bestDist = dist; bestX = inputs[i][0]; }
                    }
                    starts[j] = (nameLower.Contains("log") || nameLower.StartsWith("l"))
                        ? bestX   // log10 EC50 / LEC50 / LIC50 — already on correct scale, preserve sign
                        : bestX;  // linear EC50/IC50
                }
                else if (nameLower.Contains("slope") || nameLower.Contains("hill") || nameLower == "nh" || nameLower == "n")
                {
                   // Slope and Hill parameters start at 1.
                   starts[j] = 1.0;
                }
                else if (nameLower.Contains("k") && !nameLower.Contains("km") && yRange > 0)
                {
                    // Rate constant: 1/xRange
                    starts[j] = 1.0 / xRange;
                }
            }
            return starts;
        }

        /// <summary>
        /// Result from a Tukey-biweight robust refit on a single group's data.
        /// </summary>
        /// <param name="Coefficients">Final Tukey-weighted estimates (length p).</param>
        /// <param name="StandardErrors">
        /// Asymptotic SE of each coefficient: SE_j = sqrt([H^-1]_jj * sigma^2_R), with H the
        /// weighted normal matrix and sigma^2_R = Σ w_i r_i² / (n - p).
        /// </param>
        /// <param name="WaldPValues">Two-sided Wald p-values (t-distribution, n - p df) for H0: theta_j = 0.</param>
        /// <param name="FinalWeights">Final IRLS weights — far outliers get weight zero.</param>
        /// <param name="IterationsUsed">Number of IRLS iterations executed.</param>
        /// <param name="Converged">True if the max relative coefficient change fell below tolerance.</param>
        /// <param name="FinalMad">MAD of the raw residuals × 1.4826 from the last IRLS iteration.</param>
        public sealed record TukeyBiweightRefitResult(
            double[] Coefficients,
            double[] StandardErrors,
            double[] WaldPValues,
            double[] FinalWeights,
            int IterationsUsed,
            bool Converged,
            double FinalMad);

        // Relative coefficient-change tolerance for Tukey biweight IRLS convergence.
        private const double TukeyIrlsTolerance = 1e-6;

        /// <summary>
        /// Tukey bisquare tuning constant: weight w(u) = (1-u²)² for |u| &lt; 1, 0 otherwise,
        /// with u = r / (MAD · c).
        /// </summary>
        public const double TukeyBiweightC = 4.685;

        /// <summary>
        /// Largest number of shareable parameters for which exhaustive 2^n subset enumeration is used.
        /// Beyond this the search falls back to greedy forward selection.
        /// </summary>
        public const int SharedConfigMaxExhaustive = 6;

        /// <summary>
        /// Runs a standalone Tukey-biweight IRLS nonlinear refit over <paramref name="inputs"/>/<paramref name="outputs"/>
        /// from caller-supplied <paramref name="startValues"/>. Each iteration computes the MAD of the
        /// raw residuals, Tukey bisquare weights, and a weighted nonlinear least-squares fit
        /// (model and outputs scaled by sqrt(w_i)). Iteration stops when the maximum relative
        /// coefficient change falls below <see cref="TukeyIrlsTolerance"/>, when the inner fit
        /// does not converge, or after <paramref name="maxIRLS"/> iterations.
        /// </summary>
        /// <param name="parameter">Supplies the model, optimiser settings and the function family.</param>
        /// <param name="inputs">Per-observation inputs; each element holds the observation's x value.</param>
        /// <param name="outputs">Per-observation responses; length must match <paramref name="inputs"/>.</param>
        /// <param name="startValues">Initial parameter estimates, one per model parameter.</param>
        /// <param name="maxIRLS">Cap on the number of IRLS iterations.</param>
        /// <param name="tukeyC">Tukey biweight tuning constant.</param>
        /// <returns>
        /// The refit result, or null when the inputs are invalid or a fit or the
        /// standard-error computation fails.
        /// </returns>
        public TukeyBiweightRefitResult? RunTukeyBiweightForAudit(
            NonlinearRegressionParameter parameter,
            double[][] inputs,
            double[] outputs,
            double[] startValues,
            int maxIRLS = 50,
            double tukeyC = TukeyBiweightC)
        {
            // Returns null when the family or any input array is missing.
            if (parameter?.FunctionFamily == null) return null;
            if (inputs == null || outputs == null || startValues == null) return null;

            int n = outputs.Length;
            int p = startValues.Length;
            // Needs matching array lengths and n > p + 1. Example: n = 5 with p = 4 returns null.
            if (inputs.Length != n || p == 0 || n <= p + 1) return null;

            double[] theta = (double[])startValues.Clone();
            double[] lastWeights = Enumerable.Repeat(1.0, n).ToArray();
            // If maxIRLS is 0 or less, the loop never runs. The result then has unit weights, MAD
            // 1 and the start values.
            double lastMad = 1.0;
            int iterationsUsed = 0;
            bool converged = false;

            var compiled = new AutoDiffCompiled(
                parameter.FunctionFamily.Term,
                parameter.FunctionFamily.ParameterNames.ToArray(),
                "x");

            for (int iter = 0; iter < maxIRLS; iter++)
            {
                iterationsUsed = iter + 1;

                // 1. Evaluate raw residuals for current theta.
                var resid = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var xArr = theta.Concat(inputs[i]).ToArray();
                    resid[i] = outputs[i] - compiled.Evaluate(xArr);
                }

                // 2. MAD of raw residuals → standardised u_i
                //    → Tukey bisquare weights w_i = (1 - u_i²)² I(|u_i| < 1).
                var absResid = resid.Select(Math.Abs).ToArray();
                Array.Sort(absResid);
                // Takes the element at n/2 as the median, which for even n is the upper of the two
                // middle values. Example: [0.1, 0.2, 0.4, 0.9] gives 0.4·1.4826 = 0.593.
                double mad = absResid[absResid.Length / 2] * 1.4826;
                if (mad < 1e-12) mad = 1e-12;
                lastMad = mad;

                var weights = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // Example: MAD 1, c = 4.685 and r = 2.3425 give u = 0.5 and w = 0.5625. If |r|
                    // ≥ 4.685, the weight is 0.
                    double u = resid[i] / (mad * tukeyC);
                    weights[i] = Math.Abs(u) < 1.0 ? Math.Pow(1.0 - u * u, 2) : 0.0;
                }

                // 3. Weighted nonlinear least squares: fit sqrt(w_i) * y_i against
                //    sqrt(w_i) * f(θ, x_i), with weights looked up by the x value's bit pattern.
                double[] sqrtW = weights.Select(w => Math.Sqrt(w)).ToArray();
                var weightedOutputs = new double[n];
                for (int i = 0; i < n; i++) weightedOutputs[i] = sqrtW[i] * outputs[i];

                double[] thetaNew;
                try
                {
                    // Each input row carries its observation index as a trailing column.
                    var indexedInputs = new double[n][];
                    for (int i = 0; i < n; i++)
                        indexedInputs[i] = inputs[i].Concat(new double[] { i }).ToArray();

                    var nls = new NonlinearLeastSquares
                    {
                        NumberOfParameters = p,
                        StartValues = (double[])theta.Clone(),
                        Function = (w, x) =>
                        {
                            double f = compiled.Evaluate(w.Concat(x.Take(x.Length - 1)).ToArray());
                            return sqrtW[(int)x[x.Length - 1]] * f;
                        },
                        Gradient = (w, x, r) =>
                        {
                            var xArr = w.Concat(x.Take(x.Length - 1)).ToArray();
                            double wi = sqrtW[(int)x[x.Length - 1]];
                            for (int j = 0; j < p; j++)
                                r[j] = wi * compiled.Derivatives[j](xArr);
                        },
                        MaxIterations = parameter.MaxIterations,
                        Tolerance = parameter.Tolerance
                    };

                    var nlsResult = nls.Learn(indexedInputs, weightedOutputs);
                    // If the inner fit does not converge, the loop stops. theta and the weights
                    // from the previous round are kept, and Converged stays false.
                    if (!nls.HasConverged) break;

                    thetaNew = (double[])nlsResult.Coefficients.Clone();
                }
                catch
                {
                    // Any exception from the weighted fit makes the whole method return null.
                    return null;  // weighted NLS failed
                }

                // 4. Convergence on the maximum relative coefficient change.
                double maxRelChange = 0;
                for (int i = 0; i < p; i++)
                {
                    // Relative change with a floor of 1e-12. Example: 2.0 to 2.000001 gives 5e-7,
                    // below 1e-6, so the fit counts as converged.
                    double denom = Math.Max(Math.Abs(theta[i]), 1e-12);
                    double relChange = Math.Abs(thetaNew[i] - theta[i]) / denom;
                    if (relChange > maxRelChange) maxRelChange = relChange;
                }

                theta = thetaNew;
                // The weights kept here were computed from the previous theta, and these are the
                // weights used for the SE.
                lastWeights = weights;

                if (maxRelChange < TukeyIrlsTolerance)
                {
                    converged = true;
                    break;
                }
            }

            // 5. Asymptotic SE + Wald p-value from the weighted normal matrix:
            //      H = Σ_i w_i · ∇f(θ, x_i) ∇f(θ, x_i)'
            //      SE_j = sqrt( [H^-1]_jj · σ_R² )   with   σ_R² = Σ w_i r_i² / (n - p)
            try
            {
                double rss = 0;
                for (int i = 0; i < n; i++)
                {
                    var xArr = theta.Concat(inputs[i]).ToArray();
                    double res = outputs[i] - compiled.Evaluate(xArr);
                    rss += lastWeights[i] * res * res;
                }
                // With n > p + 1 guaranteed, df is at least 2.
                int df = Math.Max(1, n - p);
                double sigmaSq = rss / df;

                var H = Matrix<double>.Build.Dense(p, p);
                for (int i = 0; i < n; i++)
                {
                    var xArr = theta.Concat(inputs[i]).ToArray();
                    var grad = new double[p];
                    for (int j = 0; j < p; j++) grad[j] = compiled.Derivatives[j](xArr);
                    for (int a = 0; a < p; a++)
                        for (int b = 0; b < p; b++)
                            H[a, b] += lastWeights[i] * grad[a] * grad[b];
                }

                Matrix<double> cov;
                // Falls back to the pseudo-inverse when direct inversion throws.
                try { cov = H.Inverse(); }
                catch { cov = H.PseudoInverse(); }

                var se = new double[p];
                var pv = new double[p];
                var tDist = new StudentT(0, 1, df);
                for (int j = 0; j < p; j++)
                {
                    // Example: θ = 2 and SE 0.5 give t = 4, which with 10 df gives p ≈ 0.0025.
                    double var_j = sigmaSq * cov[j, j];
                    se[j] = var_j > 0 ? Math.Sqrt(var_j) : double.NaN;
                    if (double.IsNaN(se[j]) || se[j] <= 0)
                    {
                        pv[j] = double.NaN;
                        continue;
                    }
                    double z = theta[j] / se[j];
                    pv[j] = 2.0 * (1.0 - tDist.CumulativeDistribution(Math.Abs(z)));
                }

                return new TukeyBiweightRefitResult(
                    Coefficients: theta,
                    StandardErrors: se,
                    WaldPValues: pv,
                    FinalWeights: lastWeights,
                    IterationsUsed: iterationsUsed,
                    Converged: converged,
                    FinalMad: lastMad);
            }
            catch
            {
                // Any failure in the SE step returns null, even after a converged fit.
                return null;
            }
        }
    }
}
