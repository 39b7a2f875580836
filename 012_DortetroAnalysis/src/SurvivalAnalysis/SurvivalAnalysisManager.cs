/*
 * Runs a full survival analysis on one parameter object and collects every output in a single
 * SurvivalAnalysisResult. PerformSurvivalAnalysis turns the raw time, event and group lists into
 * (time, event, group) observations, then fills the result in a fixed order: Kaplan-Meier per
 * group, log-rank family tests, Cox models, parametric fits, competing risks, cure rate, and a
 * chain of optional extras. Many extras run only when the Cox step has set CoxCoefficients, so the
 * Cox block must run before them. Most steps sit in their own try/catch that logs and moves on, so
 * one failed step leaves its fields unset while the steps after it still run. The private helpers
 * each recount events and risk sets from the observation list rather than sharing intermediate
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.LinearAlgebra;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis;
using Dortetro.Analysis.Logging;
using static Dortetro.Analysis.Logging.LoggerExtensions;

namespace Dortetro.Analysis.SurvivalAnalysis;

/// <summary>
/// Holds no instance state beyond the shared static logger, so one instance can run analyses one
/// after another; each call builds its own result object.
/// </summary>
public class SurvivalAnalysisManager
{
    /// <summary>
    /// One static logger is shared by all instances and used for the step-by-step debug trace and
    /// the warnings written when a step fails.
    /// </summary>
    private static readonly ILogger<SurvivalAnalysisManager> _logger = LogHost.For<SurvivalAnalysisManager>();

    /// <summary>
    /// Returns an empty result when there are no time values; otherwise every block writes into the
    /// same result object, and later blocks read fields set by earlier ones (CoxCoefficients,
    /// GroupResults, ParametricResults). The caller's parameter object can be changed here:
    /// stepwise selection replaces its covariate matrix and names. Cancellation is checked before
    /// the bootstrap step and inside the Fine-Gray iterations.
    /// </summary>
    public SurvivalAnalysisResult PerformSurvivalAnalysis(SurvivalAnalysisParameter parameter, CancellationToken cancellationToken = default)
    {
        var result = new SurvivalAnalysisResult();

        _logger.LogDebug("SurvivalAnalysis: TimeValues={TimeCount}, EventValues={EventCount}, GroupLabels={GroupCount}, PerformCox={PerformCox}, TimeCol='{TimeCol}', EventCol='{EventCol}'",
            parameter.TimeValues?.Count ?? -1, parameter.EventValues?.Count ?? -1, parameter.GroupLabels?.Count ?? -1, parameter.PerformCox, parameter.TimeColumnName, parameter.EventColumnName);

        // Both a null list and an empty list end the call here with a result that has no groups,
        // tests or models.
        if (parameter.TimeValues == null || parameter.TimeValues.Count == 0)
        {
            _logger.LogDebug("SurvivalAnalysis: EMPTY TimeValues — returning early!");
            return result;
        }

        // Each observation keeps the index order of the input lists, except that rows with a NaN
        // time are left out; after that, index i here can differ from index i in the parameter
        // arrays.
        var observations = new List<(double time, bool evt, string grp)>();
        for (int i = 0; i < parameter.TimeValues.Count; i++)
        {
            var t = parameter.TimeValues[i];
            // A missing event value counts as 0, which makes the row censored under both of the
            // rules below.
            var e = parameter.EventValues.Count > i ? parameter.EventValues[i] : 0.0;
            // Rows without a group label fall into a single group named "All", so input with no
            // labels gives a one-group analysis.
            var g = parameter.GroupLabels.Count > i ? parameter.GroupLabels[i] : "All";
            if (!double.IsNaN(t))
            {
                // Wenn EventCode gesetzt ist (>0), ist nur dieser Code ein Ereignis, der Rest zensiert
                bool isEvent;
                // With EventCode 2, an event value of 2.0 is an event and 1.0 is censored, because
                // only values within 0.01 of the code match. With EventCode 0 or below, any value
                // of 0.5 or more is an event.
                if (parameter.EventCode > 0)
                    isEvent = Math.Abs(e - parameter.EventCode) < 0.01;
                else
                    isEvent = e >= 0.5; // Fallback: 1=Ereignis, 0=zensiert
                observations.Add((t, isEvent, g));
            }
        }

        // Compute per group
        var groups = observations.Select(o => o.grp).Distinct().OrderBy(g => g).ToList();
        foreach (var group in groups)
        {
            // Group names are distinct and sorted, so GroupResults comes out in alphabetical group
            // order and its index lines up with the groups list used by every later step.
            var grpObs = observations.Where(o => o.grp == group).ToList();
            var groupResult = ComputeKaplanMeier(grpObs, parameter.Alpha);
            groupResult.GroupName = group;
            result.GroupResults.Add(groupResult);
        }

        // Log-rank test
        if (groups.Count >= 2)
        {
            // Besides the global log-rank test, this also fills the Wilcoxon, Tarone-Ware, trend,
            // median-with-CI and RMST fields, because ComputeLogRank calls all of them.
            ComputeLogRank(observations, groups, result);
        }

        // Pairwise log-rank tests (if 3+ groups, or post-hoc for K groups)
        if (groups.Count >= 3)
        {
            // Pairwise tests are added only from three groups upward, since with two groups the
            // single pair is the global test.
            ComputePairwiseLogRank(observations, groups, result);
        }

        // Cox PH (only if multiple groups or covariates)
        if (groups.Count >= 2 || (parameter.CoxCovariateMatrix != null && parameter.CoxCovariateNames != null))
        {
            // Drop stratification array if its length does not match the observation count
            var coxStrata = parameter.StratificationValues;
            // Strata are matched to observations by position, so a stratum array whose length
            // differs from the observation count (for example after NaN times were dropped) is
            // discarded, and Cox then runs unstratified.
            if (coxStrata != null && coxStrata.Length != observations.Count)
                coxStrata = null;

            // Stepwise variable selection before final Cox model
            if (parameter.PerformStepwise && parameter.CoxCovariateMatrix != null
                && parameter.CoxCovariateNames != null && parameter.CoxCovariateMatrix.Length > 0)
            {
                try
                {
                    // Stepwise selection sees the same time and event vectors as Cox but takes the
                    // covariate matrix straight from the parameter object.
                    var eph = observations.Select(o => o.time).ToArray();
                    var ephEvt = observations.Select(o => o.evt).ToArray();
                    int totalCovariates = parameter.CoxCovariateNames.Length;
                    var (selectedMatrix, selectedNames) = SurvivalAdvancedFeatures.RunStepwiseCox(
                        eph, ephEvt, parameter.CoxCovariateMatrix, parameter.CoxCovariateNames,
                        coxStrata, parameter.StepwiseMethod, parameter.StepwiseIncludeInteractions,
                        parameter.TieMethod);
                    // Overwriting the parameter fields means the final Cox fit, the model
                    // comparison and any other later reader of CoxCovariateMatrix or
                    // CoxCovariateNames work only with the selected covariates.
                    parameter.CoxCovariateMatrix = selectedMatrix;
                    parameter.CoxCovariateNames = selectedNames;
                    _logger.LogDebug("[Cox] Stepwise selected {Selected} of {Total} covariates: {Top}",
                        selectedNames.Length, totalCovariates,
                        string.Join(", ", selectedNames.Take(10)));
                }
                catch (ArithmeticException sew)
                { _logger.LogWarning(sew, "[Cox] Stepwise FAILED"); }
                catch (InvalidOperationException sew)
                { _logger.LogWarning(sew, "[Cox] Stepwise FAILED"); }
            }

            try
            {
                _logger.LogDebug("[Cox] Calling ComputeCoxPH: groups={Groups}, covMatrix={CovRows}, covNames={CovNames}",
                    groups.Count, parameter.CoxCovariateMatrix?.Length, parameter.CoxCovariateNames?.Length);
                // Determine effective penalty and lambda (Firth overrides when UseFirthPenalization is set)
                var effectivePenalty = parameter.CoxPenalty;
                double effectiveLambda = parameter.PenaltyLambda;
                // The Firth flag takes effect only when no other penalty was chosen; it is then
                // run as a ridge penalty with lambda 0.5, and IsFirthCox records that substitution
                // in the result.
                if (parameter.UseFirthPenalization && effectivePenalty == CoxPenaltyType.None)
                {
                    effectivePenalty = CoxPenaltyType.Ridge; // Firth uses ridge-like penalty (L2/2)
                    effectiveLambda = 0.5;
                    result.IsFirthCox = true;
                }
                // CoxCoefficients is set only if this call gets that far; if it throws, the catch
                // blocks log the error, and every later step that checks CoxCoefficients != null
                // is skipped.
                ComputeCoxPH(observations, groups, parameter.Alpha, result, coxStrata, effectivePenalty, effectiveLambda,
                    parameter.CoxCovariateMatrix, parameter.CoxCovariateNames, parameter.TieMethod);
                _logger.LogDebug("[Cox] ComputeCoxPH done: CoxCoeff={CoeffCount}, LR={LR}",
                    result.CoxCoefficients?.Count ?? -1, result.CoxLikelihoodRatioChi2);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "[Cox] ComputeCoxPH arithmetic error"); }
            catch (InvalidOperationException sew)
            { _logger.LogWarning(sew, "[Cox] ComputeCoxPH invalid operation"); }
            catch (Exception sew)
            { _logger.LogError(sew, "[Cox] ComputeCoxPH CRASHED"); }

            // Mixed Cox with Frailty: gamma frailty per cluster
            if (!string.IsNullOrEmpty(parameter.FrailtyColumn) && parameter.FrailtyClusterIds != null)
            {
                // Frailty fitting runs only when both a frailty column name and cluster ids are
                // present, and it writes its own fields into the same result.
                CoxProportionalHazards.ComputeFrailtyModel(observations, groups, parameter, result);
            }

            // Time-dependent Cox: step-function split (Andersen-Gill)
            if (!string.IsNullOrEmpty(parameter.StartTimeColumn) && parameter.StartTimes != null)
            {
                CoxProportionalHazards.ComputeTimeDependentCox(parameter, groups, result);
            }
        }

        // Parametric fits per group
        result.ParametricResults = new List<ParametricModelGroupResult>();
        // Parametric models are fitted for every group, even a single "All" group, and
        // ParametricResults follows the sorted group order.
        foreach (var group in groups)
        {
            var groupObs = observations.Where(o => o.grp == group).ToList();
            var gResult = ParametricSurvivalFitter.FitParametricModels(groupObs, group);
            result.ParametricResults.Add(gResult);
        }

        // Fine-Gray competing risks
        if (!string.IsNullOrEmpty(parameter.CompetingRiskColumn) && parameter.CompetingRiskEventTypes != null && groups.Count >= 2)
        {
            // Fine-Gray needs a competing-risk column, event-type codes and at least two groups;
            // with one group there would be no group indicator to use as a covariate.
            ComputeFineGray(parameter, groups, result, cancellationToken);
        }

        // Cure rate model
        ComputeCureRate(observations, result);

        // Landmark analysis (if enabled)
        if (parameter.LandmarkTime > 0)
        {
            // A landmark time of 0 or below skips this step. ComputeKaplanMeier is passed in so
            // the landmark code can rebuild curves on its subset the same way as the main curves.
            try
            {
                SurvivalAdvancedFeatures.ComputeLandmarkAnalysis(observations, groups, parameter, result, ComputeKaplanMeier);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Landmark analysis arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Landmark analysis argument error"); }
        }

        // AFT model (if enabled)
        if (parameter.ShowAFTModel && groups.Count >= 2)
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeAFTModel(observations, groups, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "AFT model arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "AFT model argument error"); }
        }

        // Time-dependent AUC (if enabled)
        if (parameter.ComputeTimeDependentAUC && result.CoxCoefficients != null)
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeTimeDependentAUCMethod(observations, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Time-dependent AUC arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Time-dependent AUC argument error"); }
        }

        // Bootstrap HR CI (if enabled)
        cancellationToken.ThrowIfCancellationRequested();
        // The bootstrap is the only extra that receives the cancellation token, and it runs only
        // after a Cox fit has produced coefficients.
        if (parameter.ComputeBootstrapHR && result.CoxCoefficients != null)
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeBootstrapHRCIs(observations, groups, parameter, result, cancellationToken);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Bootstrap HR CI arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Bootstrap HR CI argument error"); }
        }

        // Cox adjusted survival curves (if enabled)
        if (parameter.ShowAdjustedSurvival && result.CoxCoefficients != null)
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeAdjustedSurvivalCurves(observations, groups, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Adjusted survival curves arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Adjusted survival curves argument error"); }
        }

        // NRI computation (if enabled)
        if (parameter.ComputeNRI && result.CoxCoefficients != null)
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeNRI(observations, groups, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "NRI computation arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "NRI computation argument error"); }
        }

        // Median survival log-transform (always compute)
        try
        {
            SurvivalAdvancedFeatures.ComputeMedianSurvivalsLogTransform(observations, groups, result);
        }
        catch (ArithmeticException sew)
        { _logger.LogWarning(sew, "Median survival log-transform arithmetic error"); }
        catch (ArgumentException sew)
        { _logger.LogWarning(sew, "Median survival log-transform argument error"); }

        // Uno's C-statistic (if enabled)
        if (parameter.ComputeUnoCStatistic && result.CoxCoefficients != null)
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeUnosCStatistic(observations, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Uno C-statistic arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Uno C-statistic argument error"); }
        }

        // Parametric GOF (if enabled)
        if (parameter.ShowParametricGOF && result.ParametricResults != null)
        {
            try
            {
                ParametricSurvivalFitter.ComputeParametricGOF(observations, groups, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Parametric GOF arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Parametric GOF argument error"); }
        }

        // Extended competing risks (if enabled)
        if (parameter.ShowExtendedCompetingRisks && !string.IsNullOrEmpty(parameter.CompetingRiskColumn))
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeExtendedCompetingRisks(observations, groups, parameter, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Extended competing risks arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Extended competing risks argument error"); }
        }

        // Assumption summary (if enabled)
        if (parameter.ShowAssumptionSummary)
        {
            try
            {
                SurvivalAdvancedFeatures.GenerateAssumptionSummary(observations, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Assumption summary arithmetic error"); }
            catch (InvalidOperationException sew)
            { _logger.LogWarning(sew, "Assumption summary invalid operation"); }
        }

        // APA format (if enabled)
        if (parameter.ShowAPAFormat)
        {
            try
            {
                SurvivalAdvancedFeatures.GenerateAPAText(observations, groups, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "APA text generation arithmetic error"); }
            catch (InvalidOperationException sew)
            { _logger.LogWarning(sew, "APA text generation invalid operation"); }
        }

        // Custom timepoints (if specified)
        if (!string.IsNullOrEmpty(parameter.CustomTimepoints))
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeCustomTimepoints(parameter, result);
            }
            catch (FormatException sew)
            { _logger.LogWarning(sew, "Custom timepoints parsing error"); }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Custom timepoints arithmetic error"); }
        }

        // Diagnostic plot data (if enabled)
        if (parameter.ShowDiagnosticPlotData && result.CoxCoefficients != null)
        {
            try
            {
                SurvivalAdvancedFeatures.GenerateDiagnosticPlotData(result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Diagnostic plot data arithmetic error"); }
            catch (InvalidOperationException sew)
            { _logger.LogWarning(sew, "Diagnostic plot data invalid operation"); }
        }

        // Reproduction code (if enabled)
        if (parameter.ShowReproductionCode)
        {
            try
            {
                SurvivalAdvancedFeatures.GenerateReproductionCode(parameter, result);
            }
            catch (InvalidOperationException sew)
            { _logger.LogWarning(sew, "Reproduction code generation error"); }
        }

        // Risk score deciles (if enabled)
        if (parameter.ShowRiskScoreDeciles && result.CoxCoefficients != null)
        {
            try
            {
                SurvivalAdvancedFeatures.ComputeRiskScoreDeciles(observations, result);
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Risk score deciles arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Risk score deciles argument error"); }
        }

        // Nelson-Aalen cumulative hazard (always compute)
        try
        {
            // Cumulative hazard is built from each group's Kaplan-Meier table, so it has a point
            // at time 0 and at each event time, and nowhere else.
            int numGroups2 = result.GroupResults.Count;
            result.NelsonAalenByGroup = new List<(double Time, double Hazard, double SE)>[numGroups2];
            for (int g = 0; g < numGroups2; g++)
            {
                var naList = new List<(double Time, double Hazard, double SE)>();
                double cumHaz = 0;
                double cumUncertainty = 0;
                foreach (var entry in result.GroupResults[g].Table)
                {
                    // Rows with no events, such as the starting row at time 0, add nothing to the
                    // sums but still produce a point that carries the current totals.
                    if (entry.NEvents > 0 && entry.NAtRisk > 0)
                    {
                        double h = (double)entry.NEvents / entry.NAtRisk;
                        cumHaz += h;
                        // Variance grows by d/n² per event time. For example, 2 events with 10 at
                        // risk add 0.2 to the hazard and 0.02 to the variance, giving SE √0.02 ≈
                        // 0.141 if that is the first event time.
                        cumUncertainty += entry.NEvents / ((double)entry.NAtRisk * entry.NAtRisk);
                    }
                    naList.Add((entry.Time, cumHaz, Math.Sqrt(cumUncertainty)));
                }
                result.NelsonAalenByGroup[g] = naList;
            }
        }
        catch (ArithmeticException sew)
        { _logger.LogWarning(sew, "Nelson-Aalen cumulative hazard arithmetic error"); }
        catch (ArgumentException sew)
        { _logger.LogWarning(sew, "Nelson-Aalen cumulative hazard argument error"); }

        // Calibration plot data (if Cox model is available)
        if (parameter.ShowCalibrationPlot && result.CoxCoefficients != null && result.CoxCovariateValues != null && result.CoxCovariateValues.Length > 0)
        {
            try
            {
                // Observation i is paired with CoxCovariateValues row i, so the calibration relies
                // on that array following the same order as the observation list.
                int n = observations.Count;
                // Compute linear predictor for each observation
                var linearPredictor = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double lp = 0;
                    // Rows that are missing or short contribute only the terms they have, and a
                    // missing row gives a linear predictor of 0.
                    if (i < result.CoxCovariateValues.Length && result.CoxCovariateValues[i] != null)
                    {
                        for (int j = 0; j < result.CoxCoefficients.Count && j < result.CoxCovariateValues[i].Length; j++)
                            lp += result.CoxCoefficients[j].Coefficient * result.CoxCovariateValues[i][j];
                    }
                    linearPredictor[i] = lp;
                }

                // Sort by linear predictor
                var sortIdx = Enumerable.Range(0, n).OrderBy(i => linearPredictor[i]).ToArray();
                // Guard against division by zero when n < 10
                int decileSize = n / 10;
                // Decile size is n/10 rounded down. With n = 25, deciles 0–8 get 2 rows each and
                // decile 9 gets the remaining 7; with n = 5, each of the first five deciles gets
                // one row and the loop stops at the sixth.
                if (decileSize < 1) decileSize = 1;

                result.CalibrationData = new List<(double PredictedSurvival, double ObservedSurvival, int Count)>();
                for (int decile = 0; decile < 10; decile++)
                {
                    int start = decile * decileSize;
                    // The last decile always runs to n, so rows left over by the integer division
                    // land in it rather than being dropped.
                    int end = decile == 9 ? n : (decile + 1) * decileSize;
                    // For n below 10, deciles whose start is past the end are not created, so
                    // fewer than ten calibration points come out.
                    if (start >= n) break;

                    // Use the mean linear predictor of the decile
                    double sumLp = 0; int events = 0; int count = 0;
                    for (int i = start; i < end; i++)
                    {
                        int idx = sortIdx[i];
                        sumLp += linearPredictor[idx];
                        if (observations[idx].evt) events++;
                        count++;
                    }
                    // The predicted value is 1 − exp(−exp(mean linear predictor)) and the observed
                    // value is the decile's share of events; empty deciles return null and are not
                    // added.
                    var metrics = ComputeCalibrationDecileMetrics(sumLp, events, count);
                    if (metrics.HasValue)
                        result.CalibrationData.Add((metrics.Value.PredictedSurvival, metrics.Value.ObservedSurvival, count));
                }
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Calibration plot arithmetic error"); }
            catch (ArgumentException sew)
            { _logger.LogWarning(sew, "Calibration plot argument error"); }
        }

        // Model comparison (if Cox model available with covariates)
        if (parameter.ShowModelComparison && result.CoxCoefficients != null && result.CoxCoefficients.Count > 1)
        {
            try
            {
                result.CoxModelComparison = new List<(string ModelName, int NParams, double LogLik, double AIC, double BIC, double CI)>();
                // Full model
                int nParamsFull = result.CoxCoefficients.Count;
                // The full model's log-likelihood, AIC, N and concordance are read from the fields
                // the main Cox fit stored in the result.
                double llFull = result.CoxLogLikelihood;
                double aicFull = result.CoxAIC;
                // BIC = −2·logLik + p·ln(N). With logLik −120, 3 parameters and N 100, that gives
                // 240 + 3·4.605 ≈ 253.8. It is NaN when the stored AIC is NaN.
                double bicFull = (!double.IsNaN(result.CoxAIC)) ? (-2.0 * llFull + nParamsFull * Math.Log(result.CoxN)) : double.NaN;
                result.CoxModelComparison.Add(("Full Model", nParamsFull, llFull, aicFull, bicFull, result.CoxConcordance));

                // For each covariate, fit model without it (if we have the original matrix data)
                if (parameter.CoxCovariateMatrix != null && parameter.CoxCovariateNames != null)
                {
                    var times = observations.Select(o => o.time).ToArray();

                    // Each pass drops one covariate column and refits; the pass count is limited
                    // by both the number of covariate names and the number of full-model
                    // coefficients.
                    for (int dropIdx = 0; dropIdx < parameter.CoxCovariateNames.Length && dropIdx < nParamsFull; dropIdx++)
                    {
                        try
                        {
                            int nr = times.Length;
                            // With a single covariate there is no reduced model left to fit, so
                            // every pass is skipped and only the full-model row remains.
                            int nc = parameter.CoxCovariateNames.Length - 1;
                            if (nc < 1) continue;

                            var reducedNames = parameter.CoxCovariateNames.Where((_, idx) => idx != dropIdx).ToArray();
                            var reducedMatrix = new double[nr][];
                            for (int r = 0; r < nr; r++)
                            {
                                reducedMatrix[r] = new double[nc];
                                int colIdx = 0;
                                for (int c = 0; c < parameter.CoxCovariateNames.Length; c++)
                                {
                                    if (c == dropIdx) continue;
                                    reducedMatrix[r][colIdx++] = parameter.CoxCovariateMatrix[r][c];
                                }
                            }

                            // Reduced models get a fresh result object, no strata and no penalty,
                            // so their numbers are not penalised the way the main fit may have
                            // been.
                            var reducedResult = new SurvivalAnalysisResult();
                            ComputeCoxPH(observations, groups, parameter.Alpha, reducedResult,
                                null, CoxPenaltyType.None, 0, reducedMatrix, reducedNames, parameter.TieMethod);

                            double llRed = reducedResult.CoxLogLikelihood;
                            // AIC = −2·logLik + 2·k, with k the reduced covariate count. For
                            // logLik −125 and k 2, that is 254.
                            double aicRed = (!double.IsNaN(llRed)) ? (-2.0 * llRed + 2 * nc) : double.NaN;
                            double bicRed = (!double.IsNaN(llRed)) ? (-2.0 * llRed + nc * Math.Log(reducedResult.CoxN)) : double.NaN;
                            result.CoxModelComparison.Add((
                                "Without " + parameter.CoxCovariateNames[dropIdx], nc,
                                llRed, aicRed, bicRed, reducedResult.CoxConcordance));
                        }
                        catch (ArithmeticException sew)
                        { _logger.LogWarning(sew, "Cox model comparison reduced model arithmetic error"); }
                        catch (InvalidOperationException sew)
                        { _logger.LogWarning(sew, "Cox model comparison reduced model invalid operation"); }
                    }
                }
            }
            catch (ArithmeticException sew)
            { _logger.LogWarning(sew, "Cox model comparison arithmetic error"); }
            catch (InvalidOperationException sew)
            { _logger.LogWarning(sew, "Cox model comparison invalid operation"); }
        }

        // The completion log reports the input time count, which includes any NaN rows dropped
        // earlier, along with the global log-rank statistic and p-value.
        Dortetro.Analysis.Logging.LoggerExtensions.LogAnalysisCompleted(_logger, "SurvivalAnalysis", parameter.TimeValues?.Count ?? 0, result.LogRankChiSquared, result.LogRankPValue);
        return result;
    }

    /// <summary>
    /// Builds one group's Kaplan-Meier curve with Greenwood standard errors and a symmetric normal
    /// confidence band clipped to [0, 1]. The table starts with a row at time 0 and then has one
    /// row per distinct event time; censored-only times get no row.
    /// </summary>
    private SurvivalGroupResult ComputeKaplanMeier(List<(double time, bool evt, string grp)> obs, double alpha)
    {
        var sorted = obs.OrderBy(o => o.time).ToList();
        var eventTimes = sorted.Where(o => o.evt).Select(o => o.time).Distinct().OrderBy(t => t).ToList();
        // z is the two-sided normal quantile, for example 1.96 when alpha is 0.05.
        double z = new Normal().InverseCumulativeDistribution(1.0 - alpha / 2.0);

        double s = 1.0;
        double greenwoodSum = 0;
        var table = new List<KaplanMeierEntry>();

        // The time-0 row holds the whole group at risk with survival 1 and a zero-width interval,
        // so the curve and the Nelson-Aalen series both start from there.
        table.Add(new KaplanMeierEntry { Time = 0, NAtRisk = sorted.Count, NEvents = 0, NCensored = 0, SurvivalProbability = 1.0, LowerCI = 1.0, UpperCI = 1.0 });

        foreach (var t in eventTimes)
        {
            // Everyone whose time is at or after t is at risk, so a subject censored at the same
            // moment as an event still counts in that event's risk set.
            int nAtRisk = sorted.Count(o => o.time >= t);
            int nEvents = sorted.Count(o => o.time == t && o.evt);
            int nCens = sorted.Count(o => o.time == t && !o.evt);

            if (nAtRisk > 0)
            {
                // With 10 at risk and 2 events, survival is multiplied by 0.8.
                s *= (1.0 - (double)nEvents / nAtRisk);
                // When every subject at risk has the event, survival drops to 0 and the Greenwood
                // term is skipped, which avoids dividing by zero; the band then collapses to 0.
                if (nAtRisk > nEvents)
                {
                    greenwoodSum += nEvents / ((double)nAtRisk * (nAtRisk - nEvents));
                }
                // Standard error is S·√(Σ d/(n(n−d))). After a single step with 2 of 10 failing:
                // 0.8·√(2/80) ≈ 0.126, so the 95% band is about 0.553 to 1.
                double se = s * Math.Sqrt(greenwoodSum);
                double lo = Math.Max(0, s - z * se);
                double hi = Math.Min(1, s + z * se);

                table.Add(new KaplanMeierEntry
                {
                    Time = t,
                    NAtRisk = nAtRisk,
                    NEvents = nEvents,
                    NCensored = nCens,
                    SurvivalProbability = s,
                    LowerCI = lo,
                    UpperCI = hi
                });
            }
        }

        // The median is the first table time at which survival is at or below 0.5; a curve that
        // never gets there leaves it NaN.
        double medianTime = double.NaN;
        foreach (var e in table)
        {
            if (e.SurvivalProbability <= 0.5)
            {
                medianTime = e.Time;
                break;
            }
        }

        return new SurvivalGroupResult
        {
            N = sorted.Count,
            NEvents = sorted.Count(o => o.evt),
            MedianSurvival = medianTime,
            Table = table
        };
    }

    /// <summary>
    /// Fills the three weighted tests from one shared routine, then the trend test, group medians
    /// and RMST, all into the result passed in. The pairwise step calls this on two-group subsets
    /// with throwaway results.
    /// </summary>
    private void ComputeLogRank(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        // Standard log-rank
        var (chi2, df, p) = ComputeWeightedLogRank(obs, groups, "logrank");
        result.LogRankChiSquared = chi2;
        result.LogRankDf = df;
        result.LogRankPValue = p;

        // Wilcoxon (Gehan-Breslow)
        var (chi2Wilcoxon, _, pWilcoxon) = ComputeWeightedLogRank(obs, groups, "wilcoxon");
        result.WilcoxonChiSquared = chi2Wilcoxon;
        result.WilcoxonPValue = pWilcoxon;

        // Tarone-Ware
        var (chi2TW, _, pTW) = ComputeWeightedLogRank(obs, groups, "tarone");
        result.TaroneWareChiSquared = chi2TW;
        result.TaroneWarePValue = pTW;

        // Log-rank for trend
        ComputeLogRankForTrend(obs, groups, result);

        // Median survivals with 95% CI
        ComputeMedianSurvivals(obs, groups, result);

        // RMST
        ComputeRMST(obs, groups, result);
    }

    /// <summary>
    /// Computes a weighted K-sample test statistic U'V⁻¹U with k−1 degrees of freedom. The last
    /// group is left out of U and V because group deviations sum to zero, and keeping it would make
    /// V singular.
    /// </summary>
    private (double chi2, int df, double p) ComputeWeightedLogRank(List<(double time, bool evt, string grp)> obs, List<string> groups, string weightType)
    {
        try
        {
            int k = groups.Count;
            var sortedTimes = obs.Where(o => o.evt).Select(o => o.time).Distinct().OrderBy(t => t).ToList();
            // With one group, df is 0 and the arrays are empty; callers only call this with two or
            // more groups.
            int df = k - 1;

            double[] u = new double[df];
            double[,] v = new double[df, df];

            foreach (var t in sortedTimes)
            {
                int[] n = new int[k];
                int[] d = new int[k];

                int gIdx = 0;
                while (gIdx < k)
                {
                    // gIdx is read when Count runs, right away inside the loop, so each lambda
                    // sees the current group index.
                    n[gIdx] = obs.Count(o => o.grp == groups[gIdx] && o.time >= t);
                    d[gIdx] = obs.Count(o => o.grp == groups[gIdx] && o.time == t && o.evt);
                    gIdx++;
                }

                int N = n.Sum();
                int D = d.Sum();

                // Times with only one subject at risk are skipped, because the hypergeometric
                // variance would divide by N−1 = 0.
                if (N > 1 && D > 0)
                {
                    double weight;
                    // Weight type is picked by string; any string other than "wilcoxon" or
                    // "tarone" gives the plain log-rank weight 1.
                    switch (weightType)
                    {
                        case "wilcoxon":
                            weight = N; // Gehan-Breslow: weight = number at risk
                            break;
                        case "tarone":
                            weight = Math.Sqrt(N); // Tarone-Ware: weight = sqrt(number at risk)
                            break;
                        default:
                            weight = 1.0; // Standard log-rank
                            break;
                    }

                    double w = weight;
                    // v_t is the per-time hypergeometric factor D(N−D)/(N²(N−1)) scaled by w². For
                    // N 10 and D 2 it is 16/900 ≈ 0.0178 with w = 1.
                    double v_t = w * w * (D * (N - D)) / ((double)N * N * (N - 1));

                    // Example with w 1: a group with 4 of 10 at risk and both of the 2 events gets
                    // expected 0.8, adds 1.2 to U, and adds 4·6·0.0178 ≈ 0.427 to its variance.
                    for (int i = 0; i < df; i++)
                    {
                        double e_i = (double)n[i] * D / N;
                        u[i] += w * (d[i] - e_i);

                        for (int j = 0; j < df; j++)
                        {
                            if (i == j)
                            {
                                v[i, i] += n[i] * (N - n[i]) * v_t;
                            }
                            else
                            {
                                v[i, j] -= n[i] * n[j] * v_t;
                            }
                        }
                    }
                }
            }

            // Compute chi-squared
            Matrix<double> vMat = Matrix<double>.Build.DenseOfArray(v);
            Vector<double> uVec = Vector<double>.Build.DenseOfArray(u);

            // A singular variance matrix (for example when a group never overlaps the others' risk
            // sets) is caught below and gives NaN statistics instead of failing the analysis.
            Matrix<double> vInv = vMat.Inverse();
            double chi2 = uVec * (vInv * uVec);

            var chiSq = new ChiSquared(df);
            // The p-value is the upper tail of the chi-squared distribution with df degrees of
            // freedom.
            double p = 1.0 - chiSq.CumulativeDistribution(chi2);

            return (chi2, df, p);
        }
        catch (ArithmeticException sew)
        {
            _logger.LogDebug(sew, "Log-rank test arithmetic error (possibly singular variance matrix)");
            // The degrees of freedom are still reported when the statistic is NaN.
            return (double.NaN, groups.Count - 1, double.NaN);
        }
        catch (InvalidOperationException sew)
        {
            _logger.LogDebug(sew, "Log-rank test invalid operation (possibly singular variance matrix)");
            return (double.NaN, groups.Count - 1, double.NaN);
        }
    }

    /// <summary>
    /// Tests for a monotone trend across groups in their sorted order, using scores 1..k, and
    /// produces a one-degree-of-freedom chi-squared from the same U and V as the unweighted
    /// log-rank test.
    /// </summary>
    private void ComputeLogRankForTrend(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        try
        {
            int k = groups.Count;
            if (k < 2) return;

            var sortedTimes = obs.Where(o => o.evt).Select(o => o.time).Distinct().OrderBy(t => t).ToList();

            // Trend scores: 1, 2, ..., k
            double[] trendScores = new double[k];
            // Scores follow alphabetical group order, so the direction of the trend depends on how
            // the group names sort.
            for (int gIdx = 0; gIdx < k; gIdx++) trendScores[gIdx] = gIdx + 1;

            // As in the global test, the last group serves as the reference and is left out of U
            // and V.
            int df = k - 1;
            double[] uTrend = new double[df];
            double[,] vTrend = new double[df, df];

            foreach (var t in sortedTimes)
            {
                int[] n = new int[k];
                int[] d = new int[k];

                int gIdx = 0;
                while (gIdx < k)
                {
                    n[gIdx] = obs.Count(o => o.grp == groups[gIdx] && o.time >= t);
                    d[gIdx] = obs.Count(o => o.grp == groups[gIdx] && o.time == t && o.evt);
                    gIdx++;
                }

                int N = n.Sum();
                int D = d.Sum();

                if (N > 1 && D > 0)
                {
                    double w = 1.0; // Standard log-rank weight
                    double denom = (double)N * N * (N - 1);

                    for (int i = 0; i < df; i++)
                    {
                        double e_i = (double)n[i] * D / N;
                        uTrend[i] += w * (d[i] - e_i);

                        for (int j = 0; j < df; j++)
                        {
                            double cov;
                            if (i == j)
                            {
                                cov = (double)n[i] * (N - n[i]) * D * (N - D) / denom;
                            }
                            else
                            {
                                cov = -(double)n[i] * n[j] * D * (N - D) / denom;
                            }
                            vTrend[i, j] += w * cov;
                        }
                    }
                }
            }

            // Compute trend chi-squared: chi2_trend = (sum(t_i - t_k) * U_i)^2 / sum(sum(t_i - t_k)(t_j - t_k) * V_ij)
            double numerator = 0;
            // Each score is taken relative to the last group's score. With k = 3 the contrasts are
            // −2 and −1 for the first two groups.
            for (int i = 0; i < df; i++)
                numerator += (trendScores[i] - trendScores[k - 1]) * uTrend[i];
            numerator = numerator * numerator;

            double denomTrend = 0;
            for (int i = 0; i < df; i++)
                for (int j = 0; j < df; j++)
                    denomTrend += (trendScores[i] - trendScores[k - 1]) * (trendScores[j] - trendScores[k - 1]) * vTrend[i, j];

            // A variance at or near zero leaves the trend fields untouched instead of producing an
            // infinite statistic.
            if (denomTrend > 1e-15)
            {
                double chi2Trend = numerator / denomTrend;
                result.LogRankTrendChiSquared = chi2Trend;
                // The p-value uses one degree of freedom whatever the number of groups, since the
                // trend is a single contrast.
                result.LogRankTrendPValue = 1.0 - ChiSquared.CDF(1, chi2Trend);
            }
        }
        catch (Exception sew)
        {
            _logger.LogDebug(sew, "Log-rank trend test failed");
            result.LogRankTrendChiSquared = double.NaN;
            result.LogRankTrendPValue = double.NaN;
        }
    }

    /// <summary>
    /// Recomputes each group's Kaplan-Meier median and a confidence interval from the times at
    /// which the Greenwood band crosses 0.5.
    /// </summary>
    private void ComputeMedianSurvivals(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        result.MedianSurvivals = new List<MedianSurvivalEntry>();

        foreach (var grp in groups)
        {
            var grpObs = obs.Where(o => o.grp == grp).OrderBy(o => o.time).ToList();
            int total = grpObs.Count;
            if (total == 0) continue;

            // Compute KM curve for this group
            var kmPoints = new List<(double t, double s)>();
            // This curve has one point per distinct time, censored-only times included, so a
            // median can only land on an event time where survival actually drops.
            double surv = 1.0;
            int cumN = total;
            var sortedTimes = grpObs.Select(o => o.time).Distinct().OrderBy(t => t);

            foreach (var t in sortedTimes)
            {
                int d = grpObs.Count(o => o.time == t && o.evt);
                int c = grpObs.Count(o => o.time == t && !o.evt);
                // Censored subjects are removed from the risk set only after the step at their
                // time, so they count as at risk for events at that same time.
                if (cumN > 0 && d > 0) surv *= (1.0 - (double)d / cumN);
                kmPoints.Add((t, surv));
                cumN -= d + c;
            }

            // Find median (time when S(t) <= 0.5)
            double median = double.NaN;
            // A median that is never reached stays NaN, and so do the interval bounds whose band
            // never reaches 0.5.
            for (int i = 0; i < kmPoints.Count; i++)
            {
                if (kmPoints[i].s <= 0.5) { median = kmPoints[i].t; break; }
            }

            // Median CI from the Greenwood confidence band of the survival curve
            double lowerCI = double.NaN, upperCI = double.NaN;
            // sortedTimes is a deferred LINQ query, so this second loop re-enumerates it from the
            // start with its own running survival and variance.
            double sCI = 1.0;
            double vSum = 0;
            int nRisk = total;
            foreach (var t in sortedTimes)
            {
                int d = grpObs.Count(o => o.time == t && o.evt);
                int c = grpObs.Count(o => o.time == t && !o.evt);
                if (nRisk > 0 && d > 0)
                {
                    // The 1e−10 term keeps the denominator above zero when every subject at risk
                    // fails (d = nRisk).
                    vSum += d / (nRisk * (nRisk - d + 1e-10));
                    sCI *= (1.0 - (double)d / nRisk);
                }
                double sVal = sCI * Math.Sqrt(vSum);
                // lowerCI is set at the first time the lower band edge falls to 0.5, which happens
                // no later than the point estimate does; upperCI waits for the upper edge, so it
                // comes later or stays NaN.
                if (double.IsNaN(lowerCI) && (sCI - 1.96 * sVal) <= 0.5)
                    lowerCI = t;
                if (double.IsNaN(upperCI) && (sCI + 1.96 * sVal) <= 0.5)
                    upperCI = t;
                nRisk -= d + c;
            }

            result.MedianSurvivals.Add(new MedianSurvivalEntry
            {
                GroupName = grp,
                Median = median,
                LowerCI = lowerCI,
                UpperCI = upperCI
            });
        }
    }

    /// <summary>
    /// Computes restricted mean survival time per group up to a common horizon tau, with an
    /// approximate standard error, and a z-test for the difference when there are exactly two
    /// groups.
    /// </summary>
    private void ComputeRMST(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        // tau is the smallest of the groups' largest observed times, so every group's curve is
        // defined up to tau. With maximum times 12 and 9, tau is 9.
        double tau = groups.Min(g => obs.Where(o => o.grp == g).Max(o => o.time));
        if (tau <= 0) return;

        result.RMSTResults = new List<RMSTEntry>();

        foreach (var grp in groups)
        {
            var grpObs = obs.Where(o => o.grp == grp).OrderBy(o => o.time).ToList();
            int total = grpObs.Count;
            if (total == 0) continue;

            // Compute KM survival curve for this group
            var times = new List<(double t, double s)>();
            // The step curve starts at (0, 1) and ends at (tau, S), so the area below covers the
            // whole interval from 0 to tau.
            times.Add((0, 1.0));
            double surv = 1.0;
            int cumN = total;

            var distinctTimes = grpObs.Select(o => o.time).Distinct().OrderBy(t => t);
            foreach (var t in distinctTimes)
            {
                // Times are sorted, so the first time past tau ends the loop.
                if (t > tau) break;
                int d = grpObs.Count(o => o.time == t && o.evt);
                int c = grpObs.Count(o => o.time == t && !o.evt);
                if (cumN > 0 && d > 0) surv *= (1.0 - (double)d / cumN);
                times.Add((t, surv));
                cumN -= d + c;
            }

            // Add final point at tau
            times.Add((tau, surv));

            // Compute RMST = integral of S(t) from 0 to tau
            double rmst = 0;
            // Left-rectangle sum of the step function. For points (0,1), (2,0.8), (5,0.8) with tau
            // 5: 1·2 + 0.8·3 = 4.4.
            for (int i = 1; i < times.Count; i++)
            {
                double dt = times[i].t - times[i - 1].t;
                rmst += times[i - 1].s * dt;
            }

            // Variance estimate (using Greenwood-type approach)
            double varSum = 0;
            // The variance loop walks the same deferred time query again and rebuilds survival on
            // its own.
            double st = 1.0;
            int nRisk = total;
            foreach (var t in distinctTimes)
            {
                if (t > tau) break;
                int d = grpObs.Count(o => o.time == t && o.evt);
                int c = grpObs.Count(o => o.time == t && !o.evt);
                if (nRisk > 0 && d > 0)
                {
                    st *= (1.0 - (double)d / nRisk);
                    // SE contribution: (integral from t to tau of S(u)du)^2 * d / (nRisk * (nRisk - d))
                    double integral = (tau - t) * st; // approximate area under remaining curve
                    // Each event time adds d/(n(n−d)) times the square of the remaining area,
                    // taken as (tau − t)·S(t); the 1e−10 keeps the term finite when all at risk
                    // fail.
                    varSum += d / (nRisk * (nRisk - d + 1e-10)) * integral * integral;
                }
                nRisk -= d + c;
            }

            double se = Math.Sqrt(varSum);

            result.RMSTResults.Add(new RMSTEntry
            {
                GroupName = grp,
                RMST = rmst,
                SE = se,
                LowerCI = rmst - 1.96 * se,
                UpperCI = rmst + 1.96 * se
            });
        }

        // Compute RMST difference (if 2 groups)
        if (result.RMSTResults.Count == 2)
        {
            // The difference is first group minus second in sorted order. Its SE treats the two
            // groups as independent, so the variances add.
            result.RMSTDifference = result.RMSTResults[0].RMST - result.RMSTResults[1].RMST;
            result.RMSTDiffSE = Math.Sqrt(result.RMSTResults[0].SE * result.RMSTResults[0].SE +
                                          result.RMSTResults[1].SE * result.RMSTResults[1].SE);
            // A zero SE gives z = 0, which makes the p-value 1.
            double z = result.RMSTDiffSE > 0 ? result.RMSTDifference / result.RMSTDiffSE : 0;
            result.RMSTDiffPValue = 2.0 * (1.0 - MathNet.Numerics.Distributions.Normal.CDF(0, 1, Math.Abs(z)));
        }
    }

    /// <summary>
    /// Runs a two-group log-rank test for every pair of groups and adds Bonferroni and Holm
    /// adjusted p-values. With k groups there are k(k−1)/2 entries.
    /// </summary>
    private void ComputePairwiseLogRank(List<(double time, bool evt, string grp)> obs, List<string> groups, SurvivalAnalysisResult result)
    {
        try
        {
            var pairwise = new List<PairwiseLogRankEntry>();

            for (int i = 0; i < groups.Count; i++)
            {
                for (int j = i + 1; j < groups.Count; j++)
                {
                    // Each pair is tested on only its two groups' observations, so risk sets leave
                    // out the other groups.
                    var subset = obs.Where(o => o.grp == groups[i] || o.grp == groups[j]).ToList();
                    var subGroups = new List<string> { groups[i], groups[j] };
                    var lr = new SurvivalAnalysisResult();
                    // ComputeLogRank also fills trend, median and RMST fields on this throwaway
                    // result; only the log-rank statistic and p-value are copied out.
                    ComputeLogRank(subset, subGroups, lr);

                    pairwise.Add(new PairwiseLogRankEntry
                    {
                        Group1 = groups[i],
                        Group2 = groups[j],
                        Chi2 = lr.LogRankChiSquared,
                        PValue = lr.LogRankPValue
                    });
                }
            }

            // Bonferroni correction
            int numComparisons = pairwise.Count;
            // Bonferroni multiplies by the number of pairs and caps at 1. With 3 pairs, p 0.02
            // becomes 0.06.
            foreach (var p in pairwise)
            {
                p.PValueBonferroni = Math.Min(p.PValue * numComparisons, 1.0);
            }

            // Holm step-down correction (sequential, sorted by p)
            var sortedPairs = pairwise.OrderBy(p => p.PValue).ToList();
            // Holm needs the p-values in ascending order; sortedPairs holds the same entry objects
            // as pairwise, so values set here appear in the stored list.
            double runningMax = 0;
            for (int i = 0; i < sortedPairs.Count; i++)
            {
                // The i-th smallest p is multiplied by (m − i). With m 3 and p-values 0.01, 0.02
                // and 0.04, this gives 0.03, 0.04 and 0.04.
                double holmP = Math.Min(sortedPairs[i].PValue * (numComparisons - i), 1.0);
                // The running maximum makes the adjusted values non-decreasing along the sorted
                // order, so a later pair never gets a smaller adjusted p than an earlier one.
                holmP = Math.Max(holmP, runningMax); // enforce monotonic
                sortedPairs[i].PValueHolm = holmP;
                // Significance uses a fixed 0.05 cut-off on the Holm value, not the alpha in the
                // parameter object.
                sortedPairs[i].Significant = holmP < 0.05;
                runningMax = holmP;
            }

            result.PairwiseLogRank = pairwise;
        }
        catch (Exception sew)
        {
            _logger.LogDebug(sew, "Pairwise log-rank computation failed (non-critical)");
        }
    }

    /// <summary>
    /// Computes calibration data for one decile: predicted value = 1 - exp(-exp(mean_lp)),
    /// observed value = event rate. Returns null for empty decile.
    /// </summary>
    internal static (double PredictedSurvival, double ObservedSurvival)? ComputeCalibrationDecileMetrics(
        double sumLP, int events, int count)
    {
        if (count == 0) return null;
        double meanLp = sumLP / count;
        // Example: a mean linear predictor of 0 gives 1 − e^(−1) ≈ 0.632, and 3 events out of 10
        // give an observed value of 0.3.
        double predictedSurv = 1.0 - Math.Exp(-Math.Exp(meanLp));
        double observedSurv = (double)events / count;
        return (predictedSurv, observedSurv);
    }

    /// <summary>
    /// Passes every argument unchanged to CoxProportionalHazards.ComputeCoxPH. The defaults give an
    /// unpenalised, unstratified fit with Efron ties, using whatever covariates that method builds
    /// when no external matrix is given.
    /// </summary>
    private void ComputeCoxPH(List<(double time, bool evt, string grp)> obs, List<string> groups, double alpha, SurvivalAnalysisResult result, string[]? strata = null, CoxPenaltyType penalty = CoxPenaltyType.None, double penaltyLambda = 0.0, double[][]? externalCovariates = null, string[]? externalCovariateNames = null, CoxTieMethod tieMethod = CoxTieMethod.Efron)
    {
        CoxProportionalHazards.ComputeCoxPH(obs, groups, alpha, result, strata, penalty, penaltyLambda, externalCovariates, externalCovariateNames, tieMethod);
    }

    /// <summary>
    /// Fits a Fine-Gray subdistribution hazard model for each positive event type, using group
    /// indicators as covariates, by Newton-Raphson on a weighted Cox partial likelihood. It reads
    /// the raw parameter arrays rather than the filtered observations.
    /// </summary>
    private void ComputeFineGray(SurvivalAnalysisParameter parameter, List<string> groups, SurvivalAnalysisResult result, CancellationToken cancellationToken = default)
    {
        try
        {
            int n = parameter.TimeValues.Count;
            var times = parameter.TimeValues.ToArray();
            var eventType = parameter.CompetingRiskEventTypes;
            // The event-type array must match TimeValues one-to-one, or nothing is computed.
            if (eventType == null || eventType.Length != n) return;

            // Identify unique event types (excluding 0 = censored)
            var uniqueEvents = eventType.Where(e => e > 0).Distinct().OrderBy(e => e).ToList();
            // Codes 0 and below mean censored; at least two distinct positive codes are needed for
            // there to be competing events.
            if (uniqueEvents.Count < 2) return; // Need at least 2 event types

            // The first group in sorted order is the reference. With groups A, B and C, the
            // covariates are 0/1 indicators for B and for C.
            var covNames = groups.Skip(1).ToList();
            int numCovs = covNames.Count;
            if (numCovs == 0) return;

            // Create covariate matrix from group indicators
            var covMatrix = new double[n][];
            var groupArr = parameter.GroupLabels.ToArray();
            // Row i of the covariate matrix comes from GroupLabels[i], so group labels are used by
            // position alongside TimeValues and the event types.
            for (int i = 0; i < n; i++)
            {
                covMatrix[i] = new double[numCovs];
                for (int c = 0; c < numCovs; c++)
                    covMatrix[i][c] = groupArr[i] == covNames[c] ? 1.0 : 0.0;
            }

            // Event types and times are stored before any fit, so they are present even if every
            // fit is skipped later.
            result.CompetingRiskResults = new List<CompetingRiskEntry>();
            result.CompetingRiskEventTypes = eventType;
            result.CompetingRiskTimes = times;

            // Fine-Gray subdistribution hazard model:
            // For each event type e, model the subdistribution hazard:
            // lambda_sub(t|x) = lambda_sub,0(t) * exp(beta'*x)
            // where events of other types remain in the risk set with IPCW weighting
            foreach (int primaryEvent in uniqueEvents)
            {
                // Build the Fine-Gray risk set dataset
                // For subjects with other competing events, they remain at risk
                // until the time of the first competing event, weighted by IPCW

                // First, compute the censoring distribution G(t) via KM for weights
                var allObs = new List<(double time, bool isCensored)>();
                // The censoring distribution depends only on times and codes, so it comes out the
                // same on every pass of the outer loop.
                for (int i = 0; i < n; i++)
                {
                    // Only subjects without a positive event code count as censored here, so
                    // this step function estimates the true censoring distribution.
                    allObs.Add((times[i], eventType[i] <= 0)); // censored if no event
                }

                // KM for censoring distribution (competing events are not censoring)
                var sortedAll = allObs.OrderBy(o => o.Item1).ToList();
                var distinctTimes = sortedAll.Select(o => o.Item1).Distinct().OrderBy(t => t).ToList();

                // censKM is a step function starting at (0, 1) with one point per distinct time;
                // it drops only at times where some subject has code 0 or below.
                double censSurv = 1.0;
                var censKM = new List<(double t, double s)> { (0, 1.0) };
                foreach (var t in distinctTimes)
                {
                    // Everyone with time at or after t is at risk of being censored, including
                    // subjects who go on to have an event.
                    int atRisk = sortedAll.Count(o => o.Item1 >= t);
                    int censored = sortedAll.Count(o => o.Item1 == t && o.Item2);
                    if (atRisk > 0 && censored > 0) censSurv *= (1.0 - (double)censored / atRisk);
                    censKM.Add((t, censSurv));
                }

                // Get censoring weights at each subject's time
                double[] weights = new double[n];
                // weights[i] is G at the subject's own time: the last step at or before that time,
                // floored at 1e−10 so that later divisions stay finite.
                for (int i = 0; i < n; i++)
                {
                    // G(t) at T
                    double gBefore = 1.0;
                    foreach (var (t, s) in censKM)
                    {
                        if (t > times[i]) break;
                        gBefore = s;
                    }
                    weights[i] = Math.Max(gBefore, 1e-10);
                }

                // Fit Cox model with IPCW weights on the Fine-Gray risk set
                // Risk set: all subjects with event = primaryEvent OR
                //   (event type > 0 AND != primaryEvent AND time < event time)
                var betaFG = new double[numCovs];
                var infoFG = new double[numCovs, numCovs];

                // Only distinct times with the current event type contribute score terms; subjects
                // with other events contribute only through the risk sets.
                var eventTimes = Enumerable.Range(0, n)
                    .Where(i => eventType[i] == primaryEvent)
                    .Select(i => times[i])
                    .Distinct().OrderBy(t => t).ToList();

                // Newton-Raphson iteration for Fine-Gray
                for (int iter = 0; iter < 30; iter++)
                {
                    // A cancellation raised here is caught by the catch-all at the end of the
                    // method, so this method then returns normally with whatever results are
                    // already stored.
                    cancellationToken.ThrowIfCancellationRequested();
                    var gradFG = new double[numCovs];
                    var infoNewFG = new double[numCovs, numCovs];

                    foreach (var t in eventTimes)
                    {
                        // Build risk set
                        double sumExp = 0;
                        double[] sumExpX = new double[numCovs];
                        double[,] sumExpXX = new double[numCovs, numCovs];

                        for (int i = 0; i < n; i++)
                        {
                            // Check risk set membership
                            bool inRiskSet;
                            double wt;

                            // Subjects still under observation at t, whatever their eventual code,
                            // take part in the risk set with weight 1.
                            if (times[i] >= t)
                            {
                                // Everyone still at risk at time t
                                inRiskSet = true;
                                wt = 1.0; // No censoring yet
                            }
                            else if (eventType[i] > 0 && eventType[i] != primaryEvent && times[i] < t)
                            {
                                // Competing event before t - still in Fine-Gray risk set with censoring weights
                                inRiskSet = true;
                                // G(t) is read from the same step function: the last point whose
                                // time is not after t.
                                double gAtT = 1.0;
                                foreach (var (kmTime, kmSurv) in censKM)
                                {
                                    if (kmTime > t) break;
                                    gAtT = kmSurv;
                                }
                                // Competing-event subjects stay in the risk set with weight
                                // G(t)/G(Tᵢ). For example, G(t) 0.8 and G(Tᵢ) 0.9 give about
                                // 0.889.
                                wt = Math.Max(gAtT, 1e-10) / weights[i];
                            }
                            else
                            {
                                inRiskSet = false;
                                wt = 0;
                            }

                            // Censored subjects whose time is before t, and primary-event subjects
                            // before t, drop out here.
                            if (!inRiskSet) continue;

                            double linPred = 0;
                            for (int c = 0; c < numCovs; c++)
                                linPred += betaFG[c] * covMatrix[i][c];
                            // The weight multiplies exp(linear predictor), so each sum below is a
                            // weighted risk-set total.
                            double eLp = Math.Exp(linPred) * wt;

                            sumExp += eLp;
                            for (int c = 0; c < numCovs; c++)
                            {
                                sumExpX[c] += covMatrix[i][c] * eLp;
                                for (int c2 = 0; c2 < numCovs; c2++)
                                    sumExpXX[c, c2] += covMatrix[i][c] * covMatrix[i][c2] * eLp;
                            }
                        }

                        // A risk set with no weight contributes nothing at this time.
                        if (sumExp <= 0) continue;

                        // Update gradient and information for subjects with primary event at time t
                        for (int i = 0; i < n; i++)
                        {
                            // Each subject with the primary event exactly at t adds its own term,
                            // which handles ties in the Breslow manner.
                            if (eventType[i] != primaryEvent || times[i] != t) continue;

                            for (int c = 0; c < numCovs; c++)
                            {
                                gradFG[c] += covMatrix[i][c] - sumExpX[c] / sumExp;
                                for (int c2 = 0; c2 < numCovs; c2++)
                                {
                                    // This adds the negative of the weighted covariance of x over
                                    // the risk set, so infoNewFG builds up the Hessian, and it is
                                    // negated just below.
                                    infoNewFG[c, c2] -= sumExpXX[c, c2] / sumExp
                                        - sumExpX[c] * sumExpX[c2] / (sumExp * sumExp);
                                }
                            }
                        }
                    }

                    // Newton step
                    infoFG = new double[numCovs, numCovs];
                    // Negating the Hessian gives the observed information, which is positive for a
                    // well-posed fit; this matrix is also what the standard errors use after the
                    // loop.
                    for (int c = 0; c < numCovs; c++)
                        for (int c2 = 0; c2 < numCovs; c2++)
                            infoFG[c, c2] = -infoNewFG[c, c2];

                    Matrix<double> infMatrix = Matrix<double>.Build.DenseOfArray(infoFG);
                    Vector<double> gradVec = Vector<double>.Build.DenseOfArray(gradFG);

                    Vector<double> stepVec;
                    // Newton step: beta moves by I⁻¹·gradient. A singular information matrix ends
                    // the iteration at the current beta.
                    try { stepVec = infMatrix.Inverse().Multiply(gradVec); }
                    catch (Exception sew) { _logger.LogDebug(sew, "Fine-Gray Newton-Raphson: singular information matrix, stopping iteration"); break; }

                    double maxChange = 0;
                    for (int c = 0; c < numCovs; c++)
                    {
                        betaFG[c] += stepVec[c];
                        maxChange = Math.Max(maxChange, Math.Abs(stepVec[c]));
                    }
                    // Stops once no coefficient moves by 1e−9 or more; otherwise it runs for at
                    // most 30 iterations.
                    if (maxChange < 1e-9) break;
                }

                // Extract results
                Matrix<double> finalInfMat = Matrix<double>.Build.DenseOfArray(infoFG);
                Matrix<double> covInvFG;
                // If the final information matrix cannot be inverted, this event type is skipped
                // and the other types are still fitted.
                try { covInvFG = finalInfMat.Inverse(); }
                catch (Exception sew) { _logger.LogDebug(sew, "Fine-Gray: singular variance-covariance matrix for event type, skipping"); continue; }

                // The interval uses the parameter's alpha, for example 1.96 when alpha is 0.05.
                double zCrit = new Normal().InverseCumulativeDistribution(1.0 - parameter.Alpha / 2.0);
                for (int c = 0; c < numCovs; c++)
                {
                    // Negative diagonal entries are clamped to 0, which gives SE 0, z 0 and a
                    // p-value of 1.
                    double se = Math.Sqrt(Math.Max(covInvFG[c, c], 0));
                    double zStat = se > 0 ? betaFG[c] / se : 0;
                    double pVal = se > 0 ? PValueHelpers.TwoSidedNormal(zStat) : 1.0;

                    result.CompetingRiskResults.Add(new CompetingRiskEntry
                    {
                        EventType = $"Event {primaryEvent}",
                        CovariateName = covNames[c],
                        Coefficient = betaFG[c],
                        SubdistributionHR = Math.Exp(betaFG[c]),
                        SE = se,
                        PValue = pVal,
                        HRLowerCI = Math.Exp(betaFG[c] - zCrit * se),
                        HRUpperCI = Math.Exp(betaFG[c] + zCrit * se)
                    });
                }
            }
        }
        catch (Exception sew)
        {
            // All failures in this method, cancellation included, end here with a debug message;
            // any results already added for earlier event types stay in the result.
            _logger.LogDebug(sew, "Fine-Gray competing risks computation failed (non-critical)");
        }
    }

    /// <summary>
    /// Cure rate model: estimates proportion of subjects who will never experience event.
    /// Uses Kaplan-Meier plateau estimation: if KM survival doesn't decline to 0,
    /// the plateau height is the estimated cure rate.
    /// </summary>
    private void ComputeCureRate(List<(double time, bool evt, string grp)> obs, SurvivalAnalysisResult result)
    {
        // Estimates a pooled cure fraction across all groups as the height of the Kaplan-Meier
        // plateau, and reports it only when the end of follow-up shows no events.
        try
        {
            // Sort by time
            var sorted = obs.OrderBy(o => o.time).ToList();
            int n = sorted.Count;
            // Fewer than 10 observations leave CureRate and CureRateSE unset.
            if (n < 10) return; // Need reasonable sample size

            // Compute KM
            double s = 1.0;
            int cumN = n;
            // All distinct times are walked here, censored-only ones included, and the running
            // survival is updated only where events occur.
            var eventTimes = sorted.Select(o => o.time).Distinct().OrderBy(t => t).ToList();

            double finalSurv = 1.0;
            foreach (var t in eventTimes)
            {
                int d = sorted.Count(o => o.time == t && o.evt);
                int c = sorted.Count(o => o.time == t && !o.evt);
                if (cumN > 0 && d > 0) s *= (1.0 - (double)d / cumN);
                finalSurv = s;
                cumN -= d + c;
            }

            // Cure rate = final KM survival (plateau height)
            // This is the common approach: KM curves that level off above 0
            // indicate a subpopulation never experiencing the event.
            // Cure rate = final survival > 0 after all follow-up

            // Check if curve has plateaued at the right end
            // If last 25% of time shows stable survival > 0.01, model cure
            double lastTime = eventTimes.Last();
            // The plateau window is the last quarter of the largest observed time. With a last
            // time of 100, any event after 75 rules out a cure estimate.
            double plateau75 = lastTime * 0.75;
            int lateEvents = sorted.Count(o => o.time > plateau75 && o.evt);

            // A curve that ends at or below 0.01 is treated as having no plateau, so no cure rate
            // is set.
            if (lateEvents == 0 && finalSurv > 0.01)
            {
                result.CureRate = finalSurv;
                // Compute SE via delta method on Greenwood variance at end
                double gwSum = 0;
                // Survival and the risk count are reset so this pass rebuilds the same curve while
                // adding up the Greenwood terms.
                s = 1.0; cumN = n;
                foreach (var t in eventTimes)
                {
                    int d = sorted.Count(o => o.time == t && o.evt);
                    int c = sorted.Count(o => o.time == t && !o.evt);
                    if (cumN > 0 && d > 0)
                    {
                        // Math.Max(1, …) keeps the denominator positive when every subject at risk
                        // fails.
                        gwSum += d / ((double)cumN * Math.Max(1, cumN - d));
                        s *= (1.0 - (double)d / cumN);
                    }
                    cumN -= d + c;
                }
                // The SE is the Greenwood standard error of the final survival value: S·√(Σ
                // d/(n(n−d))).
                result.CureRateSE = s * Math.Sqrt(gwSum);
            }
        }
        catch (Exception sew)
        {
            _logger.LogDebug(sew, "Cure rate model computation failed (non-critical)");
        }
    }
}
