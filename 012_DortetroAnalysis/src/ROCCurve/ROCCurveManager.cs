/*
 * Runs a receiver operating characteristic analysis. PerformROCCurve checks the score and outcome
 * lists, drops rows with NaN in either, can split rows by group label, and hands each group to
 * ComputeROC. ComputeROC tries every distinct score as a threshold, integrates the AUC, and then
 * calls the configured CI routine, the partial AUC and FindOptimalCutoff. All of these read and
 * fill the same ROCGroupResult, so the AUC and SE must exist before the p-value and cutoff steps
 * run. Afterwards groups are compared pairwise, and report texts plus R and Python snippets are
 * built from the finished results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Distributions;

namespace Dortetro.Analysis.ROCCurve
{
    public class ROCCurveManager
    {
        /// <summary>
        /// The fixed seed makes bootstrap intervals repeatable. The generator is shared by every
        /// bootstrap call on this instance, so a group's interval depends on how many groups and
        /// calls came before it.
        /// </summary>
        private readonly Random _rng = new(42);

        // ── Entry point ──────────────────────────────────────────────────────

        public ROCCurveResult PerformROCCurve(ROCCurveParameter parameter)
        {
            var result = new ROCCurveResult();

            // Both lists must be present and non-empty. A difference in their lengths is not an
            // error; the loop below handles it.
            if (parameter.ScoreColumn == null || parameter.ScoreColumn.Count == 0)
                throw new AnalysisValidationException("ROC Curve requires a score (numerical) column.");
            if (parameter.BinaryOutcomeColumn == null || parameter.BinaryOutcomeColumn.Count == 0)
                throw new AnalysisValidationException("ROC Curve requires a binary outcome column (0/1).");

            var scores = parameter.ScoreColumn.ToArray();
            var outcomes = parameter.BinaryOutcomeColumn.ToArray();

            var validIdx = new List<int>();
            // Only indices present in both lists are considered, so extra entries in the longer
            // list are ignored. A row is kept only when neither its score nor its outcome is NaN.
            for (int i = 0; i < Math.Min(scores.Length, outcomes.Length); i++)
                if (!double.IsNaN(scores[i]) && !double.IsNaN(outcomes[i]))
                    validIdx.Add(i);

            double posVal = parameter.PositiveValue;
            var groups = parameter.GroupColumn?.ToArray();

            var groupNames = new List<string>();
            // Grouping happens only when CompareGroups is set. Otherwise, or when no usable label
            // is found, all valid rows are analysed once under the name "All".
            if (groups != null && groups.Length > 0 && parameter.CompareGroups)
            {
                // Labels come only from valid rows that have a label entry. Null or empty labels
                // are dropped, and Distinct keeps first-seen order, which fixes the order of
                // result.Groups and of the pair comparisons.
                groupNames = validIdx
                    .Where(i => i < groups.Length)
                    .Select(i => groups[i])
                    .Where(g => !string.IsNullOrEmpty(g))
                    .Distinct()
                    .ToList();
            }
            if (groupNames.Count == 0) groupNames.Add("All");

            // Converts the percentage to a two-sided normal critical value. For 95 this gives
            // 0.95, then the 0.975 quantile, about 1.96. ComputeROC receives this critical value
            // under the name zAlpha.
            double zAlpha = parameter.ConfidenceLevel / 100.0;
            double zCrit = Normal.InvCDF(0, 1, 1 - (1 - zAlpha) / 2);

            foreach (var grp in groupNames)
            {
                var idx = grp == "All" ? validIdx : validIdx.Where(i => i < groups.Length && groups[i] == grp).ToList();
                // A group with fewer than two rows is skipped. It leaves no entry in result.Groups
                // and so also drops out of the pairwise comparisons.
                if (idx.Count < 2) continue;

                var sc = idx.Select(i => scores[i]).ToArray();
                var oc = idx.Select(i => outcomes[i]).ToArray();

                // Flip scores if direction is "Less" (lower score = positive)
                if (parameter.Direction == ROCDirection.Less)
                    sc = sc.Select(v => -v).ToArray();

                // Under Less, the thresholds stored for the group are negated scores.
                // FindOptimalCutoff negates the chosen cutoff back to the original scale.
                var grpResult = ComputeROC(sc, oc, posVal, parameter, zCrit);
                grpResult.GroupName = grp;
                result.Groups.Add(grpResult);
            }

            // Compare groups pairwise
            if (result.Groups.Count >= 2 && parameter.CompareGroups)
            {
                // Each unordered pair is compared once, i before j, giving k(k-1)/2 entries for k
                // groups.
                result.PairComparisons = new List<ROCPairComparison>();
                for (int i = 0; i < result.Groups.Count; i++)
                {
                    for (int j = i + 1; j < result.Groups.Count; j++)
                    {
                        var g1 = result.Groups[i];
                        var g2 = result.Groups[j];
                        double diff = g1.AUC - g2.AUC;
                        // The two standard errors are combined with no covariance term. When the
                        // combined SE is zero, z is set to 0 instead of dividing by zero.
                        double se = Math.Sqrt(g1.AUCSE * g1.AUCSE + g2.AUCSE * g2.AUCSE);
                        double z = se > 0 ? diff / se : 0;
                        double p = PValueHelpers.TwoSidedNormal(z);
                        result.PairComparisons.Add(new ROCPairComparison
                        {
                            Group1 = g1.GroupName,
                            Group2 = g2.GroupName,
                            AUCDifference = diff,
                            Z = z,
                            PValue = p,
                            Significant = p < parameter.Alpha
                        });
                    }
                }
            }

            // Both texts iterate result.Groups, so groups skipped above contribute no sentence.
            if (parameter.ShowAPAFormat)
                result.APAText = BuildAPAText(result, parameter);

            result.InterpretationText = BuildInterpretation(result);
            if (parameter.ShowReproductionCode)
            {
                result.RCode = BuildRCode(parameter);
                result.PythonCode = BuildPythonCode(parameter);
            }

            return result;
        }

        // ── Core ROC calculation ───────────────────────────────────────────────

        private ROCGroupResult ComputeROC(double[] scores, double[] outcomes, double posVal,
            ROCCurveParameter parameter, double zAlpha)
        {
            int n = scores.Length;
            // A row is positive only when its outcome equals posVal exactly; any other value, such
            // as 2 or 0.5, counts as negative.
            int nPos = outcomes.Count(o => o == posVal);
            int nNeg = n - nPos;

            var grp = new ROCGroupResult { N = n, NPositive = nPos, NNegative = nNeg, Prevalence = (double)nPos / n };
            // With only one class present, AUC is NaN. The method returns before thresholds, SE,
            // p-value and cutoff are set, leaving those fields at their defaults.
            if (nPos == 0 || nNeg == 0)
            {
                grp.AUC = double.NaN;
                return grp;
            }

            // Threshold sweep
            var thresholds = scores.Distinct().OrderByDescending(v => v).ToList();
            // The extra thresholds, one above the maximum and one below the minimum, make the
            // curve start at (FPR 0, TPR 0) and end at (1, 1). Example: scores 0.9 (positive) and
            // 0.4 (negative) give thresholds 1.9, 0.9, 0.4 and -0.6, with points (0,0), (0,1),
            // (1,1) and (1,1).
            thresholds.Insert(0, thresholds[0] + 1); // Above max
            thresholds.Add(thresholds.Last() - 1);    // Below min

            var sensitivities = new List<double>();
            var specificities = new List<double>();
            var fprs = new List<double>();
            var ppvs = new List<double>();
            var npvs = new List<double>();

            // A row is predicted positive when its score is at least the threshold. The sweep
            // costs thresholds × n comparisons.
            foreach (var thresh in thresholds)
            {
                int tp = 0, fp = 0, tn = 0, fn = 0;
                for (int i = 0; i < n; i++)
                {
                    bool predPos = scores[i] >= thresh;
                    bool isPos = outcomes[i] == posVal;
                    if (predPos && isPos) tp++;
                    else if (predPos && !isPos) fp++;
                    else if (!predPos && isPos) fn++;
                    else tn++;
                }

                double sens = nPos > 0 ? (double)tp / nPos : 0;
                double spec = nNeg > 0 ? (double)tn / nNeg : 0;
                double fpr = 1 - spec;
                // PPV falls back to 0 when nothing is predicted positive, which happens at the
                // first threshold. NPV falls back to 0 when nothing is predicted negative, which
                // happens at the last threshold.
                double ppv = (tp + fp) > 0 ? (double)tp / (tp + fp) : 0;
                double npv = (tn + fn) > 0 ? (double)tn / (tn + fn) : 0;

                sensitivities.Add(sens);
                specificities.Add(spec);
                fprs.Add(fpr);
                ppvs.Add(ppv);
                npvs.Add(npv);
            }

            // All six arrays share one index: entry k of each belongs to Thresholds[k], and
            // FindOptimalCutoff relies on this.
            grp.Thresholds = thresholds.ToArray();
            grp.Sensitivities = sensitivities.ToArray();
            grp.Specificities = specificities.ToArray();
            grp.FPRs = fprs.ToArray();
            grp.PPVs = ppvs.ToArray();
            grp.NPVs = npvs.ToArray();

            // Compute AUC via trapezoidal rule
            grp.AUC = ComputeAUCTrapezoid(fprs, sensitivities);

            // AUC CI
            ComputeAUCCI(scores, outcomes, posVal, grp, parameter, zAlpha);

            // Test AUC != 0.5
            if (grp.AUCSE > 0)
            {
                // This is a Wald z against chance. When the SE is zero or no CI method set it,
                // AUCPValue keeps its default.
                double z = (grp.AUC - 0.5) / grp.AUCSE;
                grp.AUCPValue = PValueHelpers.TwoSidedNormal(z);
            }

            // Partial AUC
            if (parameter.ComputePartialAUC)
            {
                grp.PartialFPRLower = parameter.PartialFPRLower;
                grp.PartialFPRUpper = parameter.PartialFPRUpper;
                // The partial area is not rescaled, so with the default window of 0 to 0.2 it is
                // at most 0.2.
                grp.PartialAUC = ComputePartialAUC(fprs, sensitivities, parameter.PartialFPRLower, parameter.PartialFPRUpper);
            }

            // Find optimal cutoff
            FindOptimalCutoff(grp, parameter);

            return grp;
        }

        /// <summary>
        /// Points are sorted by FPR and then TPR, so vertical steps at equal FPR add nothing and
        /// each horizontal run is counted once. For the example points above, AUC = 0 + 1·1 + 0 =
        /// 1.
        /// </summary>
        private double ComputeAUCTrapezoid(List<double> fpr, List<double> tpr)
        {
            // Sort by FPR
            var pairs = fpr.Zip(tpr, (f, t) => (f, t)).OrderBy(p => p.f).ThenBy(p => p.t).ToList();
            double auc = 0;
            for (int i = 1; i < pairs.Count; i++)
            {
                double dx = pairs[i].f - pairs[i - 1].f;
                double avg = (pairs[i].t + pairs[i - 1].t) / 2;
                auc += dx * avg;
            }
            return auc;
        }

        /// <summary>
        /// Each segment is clipped to the FPR window, and its trapezoid uses the two endpoint TPRs
        /// as they are, not values interpolated at the clip points.
        /// </summary>
        private double ComputePartialAUC(List<double> fpr, List<double> tpr, double fprLo, double fprHi)
        {
            // Integrate segments clipped to [fprLo, fprHi]
            var pairs = fpr.Zip(tpr, (f, t) => (f, t)).OrderBy(p => p.f).ThenBy(p => p.t).ToList();
            double auc = 0;
            for (int i = 1; i < pairs.Count; i++)
            {
                double lo = Math.Max(pairs[i - 1].f, fprLo);
                double hi = Math.Min(pairs[i].f, fprHi);
                // Segments wholly outside the window add nothing. A window whose lower bound is at
                // or above its upper bound gives 0.
                if (hi <= lo) continue;
                double avg = (pairs[i].t + pairs[i - 1].t) / 2;
                auc += (hi - lo) * avg;
            }
            return auc;
        }

        private void ComputeAUCCI(double[] scores, double[] outcomes, double posVal,
            ROCGroupResult grp, ROCCurveParameter parameter, double zAlpha)
        {
            // Any method outside these three cases leaves the SE and interval unset.
            switch (parameter.CIMethod)
            {
                case AUCCIMethod.DeLong:
                    ComputeDeLongSE(scores, outcomes, posVal, grp, zAlpha);
                    break;
                case AUCCIMethod.HanleyMcNeil:
                    ComputeHanleyMcNeilSE(grp, zAlpha);
                    break;
                case AUCCIMethod.Bootstrap:
                    ComputeBootstrapCI(scores, outcomes, posVal, grp, zAlpha, 1000);
                    break;
                default:
                    break;
            }
        }

        private void ComputeDeLongSE(double[] scores, double[] outcomes, double posVal,
            ROCGroupResult grp, double zAlpha)
        {
            // DeLong et al. (1988) approach: estimate SE via placement values
            var posScores = new List<double>();
            var negScores = new List<double>();
            for (int i = 0; i < scores.Length; i++)
            {
                if (outcomes[i] == posVal) posScores.Add(scores[i]);
                else negScores.Add(scores[i]);
            }

            int n1 = posScores.Count;
            int n0 = negScores.Count;
            // ComputeROC has already ensured both classes exist before calling this.
            if (n1 == 0 || n0 == 0) return;

            // Compute V10 and V01 (placement values)
            var V10 = new double[n1]; // For each positive
            var V01 = new double[n0]; // For each negative

            // V10[i] is the share of negatives scored below positive i, with ties counting one
            // half. The means of V10 and V01 both equal the Mann–Whitney estimate of the AUC.
            for (int i = 0; i < n1; i++)
            {
                double v = 0;
                for (int j = 0; j < n0; j++)
                {
                    if (posScores[i] > negScores[j]) v += 1;
                    else if (posScores[i] == negScores[j]) v += 0.5;
                }
                V10[i] = v / n0;
            }

            // V01[i] is the share of positives scored above negative i, with ties again counting
            // one half.
            for (int i = 0; i < n0; i++)
            {
                double v = 0;
                for (int j = 0; j < n1; j++)
                {
                    if (posScores[j] > negScores[i]) v += 1;
                    else if (posScores[j] == negScores[i]) v += 0.5;
                }
                V01[i] = v / n1;
            }

            double meanV10 = V10.Average();
            double meanV01 = V01.Average();

            // These are sample variances with n-1 denominators.
            double var10 = (V10.Sum(v => (v - meanV10) * (v - meanV10))) / (n1 - 1);
            double var01 = (V01.Sum(v => (v - meanV01) * (v - meanV01))) / (n0 - 1);

            double varAUC = var10 / n1 + var01 / n0;
            grp.AUCSE = Math.Sqrt(varAUC);
            // The interval is a symmetric Wald interval around the trapezoid AUC and is not
            // clipped to [0, 1].
            grp.AUCCILower = grp.AUC - zAlpha * grp.AUCSE;
            grp.AUCCIUpper = grp.AUC + zAlpha * grp.AUCSE;
        }

        private void ComputeHanleyMcNeilSE(ROCGroupResult grp, double zAlpha)
        {
            // Hanley & McNeil (1982) approximation: SE = sqrt((AUC*(1-AUC) + (n1-1)*(Q1-AUC²) + (n0-1)*(Q2-AUC²)) / (n1*n0))
            double auc = grp.AUC;
            int n1 = grp.NPositive;
            int n0 = grp.NNegative;

            // Q1 and Q2 depend only on the AUC. Example: AUC 0.8 gives Q1 ≈ 0.667 and Q2 ≈ 0.711.
            // With 10 positives and 10 negatives, var ≈ 0.16 + 9·0.027 + 9·0.071 ≈ 1.04, so SE ≈
            // √(1.04/100) ≈ 0.102.
            double q1 = auc / (2 - auc);
            double q2 = 2 * auc * auc / (1 + auc);

            double var = auc * (1 - auc) + (n1 - 1) * (q1 - auc * auc) + (n0 - 1) * (q2 - auc * auc);
            double seVar = var / ((double)n1 * n0);

            grp.AUCSE = Math.Sqrt(seVar);
            grp.AUCCILower = grp.AUC - zAlpha * grp.AUCSE;
            grp.AUCCIUpper = grp.AUC + zAlpha * grp.AUCSE;
        }

        /// <summary>
        /// Resamples all n rows with replacement B times and repeats the threshold sweep on each
        /// sample. Resamples lacking either class are skipped, so fewer than B AUCs may be kept.
        /// </summary>
        private void ComputeBootstrapCI(double[] scores, double[] outcomes, double posVal,
            ROCGroupResult grp, double zAlpha, int B)
        {
            int n = scores.Length;
            var aucBoot = new List<double>();

            for (int b = 0; b < B; b++)
            {
                // Bootstrap sample with replacement
                var bootIdx = new int[n];
                for (int i = 0; i < n; i++) bootIdx[i] = _rng.Next(n);

                var bScores = bootIdx.Select(i => scores[i]).ToArray();
                var bOutcomes = bootIdx.Select(i => outcomes[i]).ToArray();

                // Quick ROC computation
                int nP = bOutcomes.Count(o => o == posVal);
                int nN = n - nP;
                if (nP == 0 || nN == 0) continue;

                var thresholds = bScores.Distinct().OrderByDescending(v => v).ToList();
                thresholds.Insert(0, thresholds[0] + 1);
                thresholds.Add(thresholds.Last() - 1);

                var fprs = new List<double>();
                var tprs = new List<double>();
                foreach (var thresh in thresholds)
                {
                    int tp = 0, fp = 0, tn = 0, fn = 0;
                    for (int i = 0; i < n; i++)
                    {
                        bool pred = bScores[i] >= thresh;
                        bool actual = bOutcomes[i] == posVal;
                        if (pred && actual) tp++; else if (pred && !actual) fp++;
                        else if (!pred && actual) fn++; else tn++;
                    }
                    tprs.Add(nP > 0 ? (double)tp / nP : 0);
                    fprs.Add(nN > 0 ? (double)fp / nN : 0);
                }
                aucBoot.Add(ComputeAUCTrapezoid(fprs, tprs));
            }

            // More than 10 usable resamples are required; otherwise the SE and interval stay
            // unset. The SE is the standard deviation of the bootstrap AUCs, and the interval uses
            // percentiles.
            if (aucBoot.Count > 10)
            {
                aucBoot.Sort();
                // The tail share is recovered from the critical value, so the percentiles follow
                // the confidence level.
                double tail = 1 - Normal.CDF(0, 1, zAlpha);
                // Example: a critical value of 1.96 gives a tail of about 0.025. With 1000 AUCs,
                // lowerIdx is 25 and upperIdx is 975, both clamped to the list bounds.
                int lowerIdx = (int)Math.Floor(tail * aucBoot.Count);
                int upperIdx = (int)Math.Floor((1 - tail) * aucBoot.Count);
                grp.AUCSE = MathNet.Numerics.Statistics.Statistics.StandardDeviation(aucBoot);
                grp.AUCCILower = aucBoot[Math.Max(0, lowerIdx)];
                grp.AUCCIUpper = aucBoot[Math.Min(aucBoot.Count - 1, upperIdx)];
            }
        }

        /// <summary>
        /// Scores every threshold under the chosen criterion and keeps the first maximum, because a
        /// tie does not replace the best. Thresholds run from high to low, so ties resolve to the
        /// highest threshold.
        /// </summary>
        private void FindOptimalCutoff(ROCGroupResult grp, ROCCurveParameter parameter)
        {
            if (grp.Thresholds == null || grp.Thresholds.Length < 2) return;

            int best = 0;
            double bestScore = double.NegativeInfinity;

            for (int k = 0; k < grp.Thresholds.Length; k++)
            {
                double score;
                switch (parameter.OptimalCutoffMethod)
                {
                    case CutoffMethod.YoudenIndex:
                        score = grp.Sensitivities[k] + grp.Specificities[k] - 1;
                        break;
                    case CutoffMethod.ClosestTopLeft:
                        double dist = grp.FPRs[k];
                        double tpr = grp.Sensitivities[k];
                        // The distance to the corner (FPR 0, TPR 1) is negated, so the nearest
                        // point gets the largest score.
                        score = -Math.Sqrt(dist * dist + (1 - tpr) * (1 - tpr));
                        break;
                    case CutoffMethod.TargetSensitivity:
                        // The last threshold always has sensitivity 1, so any target up to 1 is
                        // met. A target above 1 makes every score negative infinity, none beats
                        // the start value, and index 0, above the maximum score, is chosen.
                        score = grp.Sensitivities[k] >= parameter.TargetSensitivity
                            ? grp.Specificities[k] : double.NegativeInfinity;
                        break;
                    case CutoffMethod.TargetSpecificity:
                        score = grp.Specificities[k] >= parameter.TargetSpecificity
                            ? grp.Sensitivities[k] : double.NegativeInfinity;
                        break;
                    default:
                        score = grp.Sensitivities[k] + grp.Specificities[k] - 1;
                        break;
                }

                if (score > bestScore) { bestScore = score; best = k; }
            }

            grp.CutoffMethodUsed = parameter.OptimalCutoffMethod.ToString();
            // Undoes the negation applied under Less, so the cutoff is reported on the original
            // score scale.
            grp.OptimalCutoff = parameter.Direction == ROCDirection.Less
                ? -grp.Thresholds[best]
                : grp.Thresholds[best];
            // J is recorded at the chosen point whatever the method, so it is the maximum J only
            // under the Youden criteria.
            grp.YoudenIndex = grp.Sensitivities[best] + grp.Specificities[best] - 1;
            grp.SensitivityAtCutoff = grp.Sensitivities[best];
            grp.SpecificityAtCutoff = grp.Specificities[best];
            grp.FPRAtCutoff = grp.FPRs[best];
            grp.FNRAtCutoff = 1 - grp.Sensitivities[best];
            grp.PPVAtCutoff = grp.PPVs[best];
            grp.NPVAtCutoff = grp.NPVs[best];

            double sens = grp.SensitivityAtCutoff;
            double spec = grp.SpecificityAtCutoff;
            double prev = grp.Prevalence;
            // Rates weighted by prevalence give the same value as (TP+TN)/n.
            grp.AccuracyAtCutoff = sens * prev + spec * (1 - prev);
            double ppv = grp.PPVAtCutoff;
            grp.FScore = (ppv + sens) > 0 ? 2 * ppv * sens / (ppv + sens) : 0;
            // LR+ is positive infinity at specificity 1, and LR− is set to 0 when sensitivity is
            // 1.
            grp.LRPositive = spec < 1 ? sens / (1 - spec) : double.PositiveInfinity;
            grp.LRNegative = sens < 1 ? (1 - sens) / spec : 0;

            // Operating point
            if (grp.NPositive > 0 || grp.NNegative > 0)
            {
                // Counts are rebuilt by rounding rate × class size, which recovers the sweep's
                // counts. Example: sensitivity 0.7 with 10 positives gives 7 TP and 3 FN.
                int tp = (int)Math.Round(sens * grp.NPositive);
                int fn = grp.NPositive - tp;
                int tn = (int)Math.Round(spec * grp.NNegative);
                int fp = grp.NNegative - tn;
                grp.OperatingPointAtYouden = new Dortetro.Analysis.ClusterValidation.OperatingPointResult
                {
                    Threshold = grp.OptimalCutoff,
                    TruePositives = tp,
                    FalsePositives = fp,
                    TrueNegatives = tn,
                    FalseNegatives = fn
                };
            }
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private string BuildAPAText(ROCCurveResult result, ROCCurveParameter parameter)
        {
            // Produces one paragraph per group, separated by a blank line. The group name prefix
            // appears only when there are several groups.
            var lines = new List<string>();
            foreach (var grp in result.Groups)
            {
                string prefix = result.Groups.Count > 1 ? $"[{grp.GroupName}] " : "";
                // A p-value below .001 is printed as "< .001"; otherwise it is shown with three
                // decimals.
                lines.Add($"{prefix}A receiver operating characteristic (ROC) curve analysis was conducted. " +
                    $"The area under the curve was {grp.AUC:F3}, 95% CI [{grp.AUCCILower:F3}, {grp.AUCCIUpper:F3}], " +
                    $"SE = {grp.AUCSE:F3}, p {(grp.AUCPValue < 0.001 ? "< .001" : $"= {grp.AUCPValue:F3}")}. " +
                    $"The optimal cutoff was {grp.OptimalCutoff:F3} (Youden J = {grp.YoudenIndex:F3}), " +
                    $"with sensitivity = {grp.SensitivityAtCutoff:F3} and specificity = {grp.SpecificityAtCutoff:F3}.");
            }
            return string.Join("\n\n", lines);
        }

        private string BuildInterpretation(ROCCurveResult result)
        {
            var lines = new List<string>();
            foreach (var grp in result.Groups)
            {
                // Bands are checked from the top down. A NaN AUC fails every comparison and falls
                // through to "no better than chance".
                string aucStrength = grp.AUC >= 0.9 ? "excellent" : grp.AUC >= 0.8 ? "good" :
                                      grp.AUC >= 0.7 ? "acceptable" : grp.AUC >= 0.6 ? "poor" : "no better than chance";
                string prefix = result.Groups.Count > 1 ? $"[{grp.GroupName}] " : "";
                lines.Add($"{prefix}The classifier shows {aucStrength} discrimination (AUC = {grp.AUC:F3}). " +
                    $"At the optimal cutoff of {grp.OptimalCutoff:F3}, it correctly identifies " +
                    $"{grp.SensitivityAtCutoff * 100:F1}% of positives and {grp.SpecificityAtCutoff * 100:F1}% of negatives.");
            }
            return string.Join("\n", lines);
        }

        private string BuildRCode(ROCCurveParameter parameter)
        {
            // In pROC, direction "<" means controls score lower than cases, matching Greater. The
            // confidence level is passed as a fraction.
            return $@"# R code to reproduce ROC Curve analysis
library(pROC)
roc_obj <- roc(outcome ~ score, data = df, direction = ""{(parameter.Direction == ROCDirection.Greater ? "<" : ">")}"")
auc(roc_obj)
ci.auc(roc_obj, conf.level = {parameter.ConfidenceLevel / 100.0})
coords(roc_obj, ""best"", ret = c(""threshold"", ""sensitivity"", ""specificity"", ""ppv"", ""npv""))
plot(roc_obj, print.auc = TRUE)";
        }

        private string BuildPythonCode(ROCCurveParameter parameter)
        {
            // Returns a fixed script: it reads nothing from parameter, expects y_true and y_score,
            // and always picks the Youden cutoff.
            return $@"# Python code to reproduce ROC Curve analysis
from sklearn.metrics import roc_curve, roc_auc_score, classification_report
import matplotlib.pyplot as plt
fpr, tpr, thresholds = roc_curve(y_true, y_score)
auc = roc_auc_score(y_true, y_score)
youden_j = tpr - fpr
optimal_idx = youden_j.argmax()
optimal_threshold = thresholds[optimal_idx]
print(f'AUC = {{auc:.3f}}, Optimal cutoff = {{optimal_threshold:.3f}}')
plt.plot(fpr, tpr, label=f'ROC (AUC = {{auc:.3f}})')
plt.plot([0,1],[0,1],'--', color='gray')
plt.xlabel('1 - Specificity (FPR)')
plt.ylabel('Sensitivity (TPR)')
plt.legend(); plt.show()";
        }
    }
}
