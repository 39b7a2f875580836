/*
 * Computes statistical power, the sample size needed to reach a target power, or the smallest
 * detectable effect size, for a range of test designs, using closed-form F, chi-squared, t and
 * normal approximations. PerformPowerAnalysis is the entry point: it corrects alpha for multiple
 * comparisons, sends classic test types to ComputePower and every enum value from
 * RepeatedMeasuresAnova onward to ComputePowerExtended, then adds allocation and dropout
 * adjustments, curves, tables, assurance, formatted text and optional simulation checks to one
 * PowerAnalysisResult. The sample-size searches scan n upward and the effect-size searches bisect,
 * and both call the same power functions. Working copies made by CloneParam and SetEffectSize let
 * the helpers vary inputs without writing to the caller's parameter object; only
 * PerformPowerAnalysis writes to it, swapping alpha in and out around the main solve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics;
using MathNet.Numerics.Distributions;
using Dortetro.Preferences;

namespace Dortetro.Analysis.PowerAnalysis;

/// <summary>
/// Manages power analysis computations: solving for n, power, or effect size
/// across multiple test types (t-test, ANOVA, regression, chi-squared, correlation, etc.).
/// </summary>
public class PowerAnalysisManager
{
    /// <summary>
    /// Read only by CloneParam, which passes the current decimal-places preference to each working
    /// copy's constructor.
    /// </summary>
    private readonly PreferencesService _preferencesService;
    /// <summary>
    /// Optional Monte Carlo back end. When it is null, RunSimulationValidation records an
    /// "unavailable" verdict instead of running a simulation.
    /// </summary>
    private readonly IPowerSimulationValidator? _simulationValidator;

    public PowerAnalysisManager(PreferencesService preferencesService, IPowerSimulationValidator? simulationValidator = null)
    {
        _preferencesService = preferencesService;
        _simulationValidator = simulationValidator;
    }

    /// <summary>
    /// Fills the result in a fixed order. The main solve runs first, then the allocation and
    /// dropout adjustments, which read ResultN. The formatter calls come after the numeric fields
    /// they read, and simulation validation runs last because it reads ResultN, ResultPower and
    /// ResultEffectSize.
    /// </summary>
    public PowerAnalysisResult PerformPowerAnalysis(PowerAnalysisParameter param, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The Input* fields echo the request unchanged. The Result* fields set below hold the
        // solved or passed-through values.
        var result = new PowerAnalysisResult
        {
            InputAlpha = param.Alpha,
            InputEffectSize = param.EffectSize,
            InputPower = param.Power,
            InputN = param.SampleSize,
            TestDescription = PowerResultFormatter.GetTestDescription(param.TestType)
        };

        // The split depends on enum declaration order. Any PowerTestType declared at or after
        // RepeatedMeasuresAnova goes through the *Extended methods, so a new classic type must be
        // declared before it.
        bool isNewType = param.TestType >= PowerTestType.RepeatedMeasuresAnova;

        // Apply multiple comparison correction (Bonferroni or Sidak)
        double originalAlpha = param.Alpha;
        double effectiveAlpha = originalAlpha;
        // Worked example with alpha = 0.05 and three comparisons: Bonferroni gives 0.016667 and
        // Šidák gives 1 − 0.95^(1/3) ≈ 0.016952, so effectiveAlpha is about 0.016952. With one
        // comparison or fewer, alpha is used as given and CorrectedAlpha is left unset.
        if (param.NComparisons > 1)
        {
            // Bonferroni: α/k
            double bonferroni = originalAlpha / param.NComparisons;
            // Sidak: 1 - (1-α)^(1/k)
            double sidak = 1.0 - Math.Pow(1.0 - originalAlpha, 1.0 / param.NComparisons);
            // Use the larger (less conservative) of the two corrected alphas
            effectiveAlpha = Math.Max(bonferroni, sidak);
            result.CorrectedAlpha = effectiveAlpha;
        }

        // Create a working copy with corrected alpha
        double alphaOriginal = param.Alpha;
        // The solvers read alpha from param itself, so the corrected value is written into the
        // caller's object for the duration of the switch and put back straight after it.
        if (param.NComparisons > 1)
        {
            param.Alpha = effectiveAlpha;
        }

        // Whichever quantity is solved, the two given ones pass through to the result unchanged. A
        // sample-size search that finds no n up to 50000 leaves ResultN at −1.
        switch (param.SolveFor)
        {
            case PowerSolveFor.SampleSize:
                result.SolvedFor = "Sample Size";
                result.ResultN = isNewType ? SolveForNExtended(param, cancellationToken) : SolveForN(param, cancellationToken);
                result.ResultPower = param.Power;
                result.ResultEffectSize = param.EffectSize;
                break;

            case PowerSolveFor.Power:
                result.SolvedFor = "Power";
                result.ResultN = param.SampleSize;
                // The extended path receives the whole parameter object, because its formulas need
                // type-specific fields such as odds ratios, correlations and margins. The classic
                // path receives only the scalar inputs.
                result.ResultPower = isNewType ? ComputePowerExtended(param, param.SampleSize) : ComputePower(param.TestType, param.EffectSize, param.SampleSize, param.Alpha, param.TwoTailed, param.NGroups, param.NPredictors, param.DfChiSquared);
                result.ResultEffectSize = param.EffectSize;
                break;

            case PowerSolveFor.EffectSize:
                result.SolvedFor = "Effect Size";
                result.ResultN = param.SampleSize;
                result.ResultPower = param.Power;
                result.ResultEffectSize = isNewType ? SolveForEffectSizeExtended(param, cancellationToken) : SolveForEffectSize(param, cancellationToken);
                break;
        }

        // Once alpha is restored below, every later step, including the curves, tables, assurance
        // and formatted text, works at the uncorrected alpha. Only CorrectedN uses the corrected
        // one.
        cancellationToken.ThrowIfCancellationRequested();

        // Restore alpha
        param.Alpha = alphaOriginal;

        // Apply allocation ratio adjustment for two-group designs (N_group * ratio approach)
        if (Math.Abs(param.AllocationRatio - 1.0) > 0.01 && result.ResultN > 0 && param.SolveFor == PowerSolveFor.SampleSize)
        {
            // Runs only for a sample-size solve with a found N and a ratio more than 0.01 away
            // from 1. ResultN is replaced by the group-1 size, and the larger group goes to
            // ResultN_Group2.
            double ratio = param.AllocationRatio;
            // Total N adjustment for unequal allocation: N_total = N_base * (1+r)^2 / (4*r)
            double adjustFactor = (1.0 + ratio) * (1.0 + ratio) / (4.0 * ratio);
            // Example with ResultN = 64 and ratio = 2: adjustFactor = 9/8 = 1.125, nGroup1 =
            // ceil(64 × 1.125 × 2 / 3) = 48 and nGroup2 = 96. The total of 144 equals 2 × 64 ×
            // 1.125.
            int nGroup1 = (int)Math.Ceiling(result.ResultN * adjustFactor * 2.0 / (1.0 + ratio));
            int nGroup2 = (int)Math.Ceiling(nGroup1 * ratio);
            result.ResultN = nGroup1;
            result.ResultN_Group2 = nGroup2;
        }

        // Apply dropout / attrition adjustment
        if (param.DropoutRate > 0 && result.ResultN > 0)
        {
            // DropoutRate is a percentage. For example, N = 48 at 20% dropout gives 48 / 0.8 = 60
            // enrolled. When the allocation step ran, this inflates the group-1 size it left in
            // ResultN.
            double adjustedN = result.ResultN / (1.0 - param.DropoutRate / 100.0);
            result.DropoutAdjustedN = (int)Math.Ceiling(adjustedN);
        }

        // Corrected N (Bonferroni/Sidak)
        if (param.NComparisons > 1)
        {
            // A clone is used so that param keeps its restored alpha. The clone is always solved
            // for sample size, so CorrectedN is filled even when the main solve was for power or
            // effect size.
            var correctedParam = CloneParam(param);
            correctedParam.Alpha = effectiveAlpha;
            correctedParam.SolveFor = PowerSolveFor.SampleSize;
            result.CorrectedN = isNewType ? SolveForNExtended(correctedParam, cancellationToken) : SolveForN(correctedParam, cancellationToken);
        }

        // Curves
        result.PowerCurve = isNewType ? GeneratePowerCurveExtended(param, cancellationToken) : GeneratePowerCurve(param, cancellationToken);

        // Multi-effect curves, sensitivity curve, sample size table, Bayesian assurance
        if (param.GenerateSampleSizeTable)
        {
            // Each of the three optional grids re-solves many cells, so these are the costly
            // steps. Each one is gated by its own flag, except the multi-effect curves, which are
            // always built.
            result.SampleSizeTable = GenerateSampleSizeTable(param, isNewType, cancellationToken);
        }
        result.MultiEffectCurves = GenerateMultiEffectCurves(param, isNewType, cancellationToken);
        if (param.ComputeBayesianAssurance)
        {
            result.BayesianAssurance = ComputeBayesianAssurance(param, isNewType, cancellationToken);
        }
        if (param.GenerateSensitivityCurve)
        {
            result.SensitivityCurve = GenerateSensitivityCurve(param, isNewType, cancellationToken);
        }
        if (param.ComputePrecisionBasedN)
        {
            // Measures precision, not power: it uses only alpha and DesiredCIHalfWidth,
            // independent of the solved N.
            result.PrecisionBasedN = ComputePrecisionBasedN(param);
            result.PrecisionCIHalfWidth = param.DesiredCIHalfWidth;
        }
        if (param.ShowEffectSizeConversions)
        {
            result.EffectSizeConversions = PowerResultFormatter.GenerateEffectSizeConversions(param);
        }
        if (param.ShowAssumptionSummary)
        {
            result.AssumptionSummary = PowerResultFormatter.GenerateAssumptionSummary(param, result);
        }

        result.APAText = PowerResultFormatter.GenerateAPAText(param, result);

        if (param.ShowCrossTestComparison)
        {
            // The formatter gets the classic SolveForN and CloneParam as delegates, with the token
            // captured, so it can solve N for other test types without a reference to this
            // manager.
            result.CrossTestComparison = PowerResultFormatter.GenerateCrossTestComparison(param, p => SolveForN(p, cancellationToken), CloneParam);
        }

        cancellationToken.ThrowIfCancellationRequested();

        if (param.ShowGPowerNotation)
        {
            result.GPowerNotation = PowerResultFormatter.GenerateGPowerNotation(param, result);
        }

        if (param.ShowReproductionCode)
        {
            result.RCode = PowerResultFormatter.GenerateRCode(param, result);
            result.PythonCode = PowerResultFormatter.GeneratePythonCode(param, result);
        }
        result.InterpretationText = PowerResultFormatter.GenerateInterpretation(param, result);

        if (param.ValidateViaSimulation)
        {
            // Runs after the text generation, so its verdict fields are set only after APAText,
            // the assumption summary and the interpretation have been produced.
            RunSimulationValidation(param, result);
        }

        return result;
    }

    /// <summary>
    /// Computes statistical power for the given test type at a specific sample size and effect size.
    /// </summary>
    public double ComputePowerPublic(PowerTestType type, double effectSize, int n, double alpha, bool twoTailed, int nGroups, int nPredictors, int dfChi)
    {
        // Covers only the types in ComputePower's switch. Any other type falls through to its
        // default branch and yields 0.
        return ComputePower(type, effectSize, n, alpha, twoTailed, nGroups, nPredictors, dfChi);
    }

    private double ComputePower(PowerTestType type, double effectSize, int n, double alpha, bool twoTailed,
        int nGroups, int nPredictors, int dfChi)
    {
        // The tail probability for a one-sided cut-off: α/2 for two-tailed tests, α otherwise. The
        // correlation and t branches use it; the F and chi-squared branches take alpha as given.
        double alphaOneSide = twoTailed ? alpha / 2.0 : alpha;

        switch (type)
        {
            case PowerTestType.TwoSampleT:
                // d = |M1-M2|/SD, n per group
                // Non-centrality: ncp = d * sqrt(n/2) for equal groups
                double ncpTwo = effectSize * Math.Sqrt(n / 2.0);
                // Here n is per group, so df = 2n − 2. Example with d = 0.5 and n = 32: ncp = 0.5
                // × √16 = 2.0 and df = 62, which gives power of about 0.50 two-tailed at α = 0.05.
                return TTestPower(2 * n - 2, ncpTwo, alphaOneSide, twoTailed);

            case PowerTestType.PairedT:
            case PowerTestType.OneSampleT:
                // ncp = d * sqrt(n)
                double ncpPaired = effectSize * Math.Sqrt(n);
                return TTestPower(n - 1, ncpPaired, alphaOneSide, twoTailed);

            case PowerTestType.OneWayAnova:
                // f → ncp for F-test
                double f = effectSize;
                int k = nGroups;
                // Here n is per group. Example with f = 0.25, k = 3 and n = 53: ncp = 0.0625 × 159
                // ≈ 9.94, df1 = 2 and df2 = 156.
                double ncpF = f * f * n * k; // total N = n * k
                int df1 = k - 1;
                int df2 = k * (n - 1);
                return StatisticalUtils.FTestPower(df1, df2, ncpF, alpha);

            case PowerTestType.Regression:
                // f² → ncp for F-test in multiple regression
                double f2 = effectSize;
                // Unlike the ANOVA branch, n is the total number of cases here. When n ≤ p + 1 the
                // residual df is not positive and power is reported as 0, which makes the N search
                // continue upward.
                int total = n; // number of cases
                int p = nPredictors;
                double ncpReg = f2 * total;
                int dfReg1 = p;
                int dfReg2 = total - p - 1;
                if (dfReg2 <= 0) return 0;
                return StatisticalUtils.FTestPower(dfReg1, dfReg2, ncpReg, alpha);

            case PowerTestType.ChiSquared:
                // w → ncp = w² * N
                double w = effectSize;
                // n is the total count. The chi-squared degrees of freedom come from the caller
                // and not from the effect size.
                double ncpChi = w * w * n;
                return StatisticalUtils.ChiSquaredPower(dfChi, ncpChi, alpha);

            case PowerTestType.Correlation:
                // Fisher's z transformation
                double r = effectSize;
                // The Fisher z of |r| is scaled by √(n − 3). The 1e-15 floor keeps |r| = 1 finite,
                // and the Max keeps the root positive for n < 4. Example with r = 0.3 and n = 84:
                // 0.3095 × 9 ≈ 2.79 against z = 1.96, which gives power ≈ 0.80.
                double zEffect = 0.5 * Math.Log((1 + Math.Abs(r)) / Math.Max(1 - Math.Abs(r), 1e-15))
                                 * System.Math.Sqrt(System.Math.Max(n - 3, 1));
                var normDist = new Normal();
                double zCritical = normDist.InverseCumulativeDistribution(1 - alphaOneSide);
                double pwr = 1 - normDist.CumulativeDistribution(zCritical - zEffect);
                if (twoTailed)
                {
                    // Adds the probability of rejecting in the opposite tail. It is small unless
                    // the effect is near zero.
                    pwr += normDist.CumulativeDistribution(-zCritical - zEffect);
                }
                return System.Math.Min(System.Math.Max(pwr, 0.0), 1.0);

            default:
                return 0;
        }
    }

    /// <summary>
    /// Compute power using the extended analytical functions for new test types.
    /// </summary>
    private double ComputePowerExtended(PowerAnalysisParameter param, int n)
    {
        // alphaOneSide is computed once, but the logistic and survival branches recompute the same
        // quantity inline.
        double alpha = param.Alpha;
        double alphaOneSide = param.TwoTailed ? alpha / 2.0 : alpha;

        switch (param.TestType)
        {
            case PowerTestType.RepeatedMeasuresAnova:
            {
                double f = param.EffectSize;
                int m = param.NMeasurements;
                double r = param.RMCorrelation;
                double eps = param.RMEpsilon;
                // The 1 − r floor of 1e-6 avoids division by zero at perfect correlation. Example
                // with f = 0.25, m = 3, r = 0.5, ε = 1 and n = 20: ncp = 0.0625 × 60 / 0.5 = 7.5,
                // df1 = 2 and df2 = 38.
                double ncp = f * f * n * m * eps / Math.Max(1.0 - r, 1e-6);
                // Both degrees of freedom are scaled by the sphericity factor ε, rounded to
                // integers and kept at least 1, so a small ε cannot produce zero degrees of
                // freedom.
                int df1 = (int)Math.Max(Math.Round((m - 1) * eps), 1);
                int df2 = (int)Math.Max(Math.Round((m - 1) * (n - 1) * eps), 1);
                return StatisticalUtils.FTestPower(df1, df2, ncp, alpha);
            }

            case PowerTestType.LogisticRegression:
            {
                // Normal approximation for logistic regression power
                double p0 = param.EventRate;
                double orLog = Math.Log(param.OddsRatio);
                // This is the standard error of the log odds ratio from n cases at event rate p0.
                // Example with p0 = 0.5, n = 100 and OR = 1.5: se = 0.2 and |ln OR| / se ≈ 2.03,
                // which gives two-tailed power of about 0.52.
                double se = 1.0 / Math.Sqrt(n * p0 * (1.0 - p0));
                var norm = new Normal();
                double z = norm.InverseCumulativeDistribution(1.0 - (param.TwoTailed ? alpha / 2.0 : alpha));
                double pwr = 1.0 - norm.CumulativeDistribution(z - Math.Abs(orLog) / se);
                if (param.TwoTailed)
                    pwr += norm.CumulativeDistribution(-z - Math.Abs(orLog) / se);
                return Math.Min(Math.Max(pwr, 0), 1);
            }

            case PowerTestType.SurvivalLogRank:
            {
                // Freedman normal approximation
                double lnHR = Math.Log(param.HazardRatio);
                // The expected number of events is taken over 2n subjects at the given event
                // proportion. Example with n = 150, proportion 0.5 and HR = 0.7: d = 150, se ≈
                // 0.163 and |ln HR| / se ≈ 2.18, which gives power of about 0.59.
                double d = 2 * n * param.EventProportion;
                double se = 2.0 / Math.Sqrt(d);
                var norm = new Normal();
                double z = norm.InverseCumulativeDistribution(1.0 - (param.TwoTailed ? alpha / 2.0 : alpha));
                double pwr = 1.0 - norm.CumulativeDistribution(z - Math.Abs(lnHR) / se);
                if (param.TwoTailed)
                    pwr += norm.CumulativeDistribution(-z - Math.Abs(lnHR) / se);
                return Math.Min(Math.Max(pwr, 0), 1);
            }

            case PowerTestType.McNemar:
            {
                // Chi-squared approximation
                double pDisc = param.DiscordantProportion;
                double w = param.EffectSize;
                // ncp = N * w^2 / (pDisc * (1 - w^2/(4*pDisc)))
                double ncp = n * w * w / (pDisc * (1 - (w * w) / (4 * pDisc)));
                // Beyond w = 2√pDisc the denominator turns negative. The ncp is then clamped to 0,
                // which gives power equal to alpha.
                if (ncp < 0) ncp = 0;
                return StatisticalUtils.ChiSquaredPower(1, ncp, alpha);
            }

            case PowerTestType.Equivalence:
            {
                // TOST: both one-sided tests must be significant
                double d = param.EffectSize; // actual difference
                double delta = param.EquivalenceMargin;
                // The difference is measured in SD units between two groups of n each. Each
                // one-sided test uses the full alpha, not α/2.
                double se = Math.Sqrt(2.0 / n);
                var norm = new Normal();
                double zAlpha = norm.InverseCumulativeDistribution(1 - alpha);
                // Power upper H0
                double powerUpper = 1 - norm.CumulativeDistribution(zAlpha - (delta - d) / se);
                // Power lower H0
                double powerLower = 1 - norm.CumulativeDistribution(zAlpha - (delta + d) / se);
                // TOST power is the product (both must be significant)
                return Math.Min(Math.Max(powerUpper * powerLower, 0), 1);
            }

            case PowerTestType.ProportionTest:
            {
                var (p1, p2) = (param.ProportionP1, param.ProportionP2);
                // This is Cohen's h (the difference of 2·asin√p) multiplied by √n, compared
                // against a normal critical value. Example with p1 = 0.5, p2 = 0.3 and n = 50: h ≈
                // 0.41 and w ≈ 2.91, which gives power of about 0.83.
                double w = Math.Abs(2 * Math.Asin(Math.Sqrt(p1)) - 2 * Math.Asin(Math.Sqrt(p2))) * Math.Sqrt(n);
                var norm = new Normal();
                double z = norm.InverseCumulativeDistribution(1.0 - alphaOneSide);
                double pwr = 1.0 - norm.CumulativeDistribution(z - w);
                if (param.TwoTailed) pwr += norm.CumulativeDistribution(-z - w);
                return Math.Min(Math.Max(pwr, 0), 1);
            }

            case PowerTestType.PoissonRate:
            {
                double irr = param.RateRatio;
                double lambda0 = param.BaselineRate;
                double exposure = param.ExposureTime;
                double lnIrr = Math.Log(irr);
                // The variance of the log rate ratio is the sum of reciprocal expected counts in
                // the two arms, where each arm has n units at its rate times the exposure time.
                double se = Math.Sqrt(1.0 / (n * lambda0 * exposure) + 1.0 / (n * lambda0 * irr * exposure));
                var norm = new Normal();
                double z = norm.InverseCumulativeDistribution(1.0 - alphaOneSide);
                double pwr = 1.0 - norm.CumulativeDistribution(z - Math.Abs(lnIrr) / se);
                if (param.TwoTailed) pwr += norm.CumulativeDistribution(-z - Math.Abs(lnIrr) / se);
                return Math.Min(Math.Max(pwr, 0), 1);
            }

            case PowerTestType.ICC:
            {
                double icc = param.ExpectedICC;
                double icc0 = param.ICC0;
                int raters = param.NRaters;
                // The ratio of expected to null F is (1 + k·ICC) / (1 + k·ICC0), with the
                // denominator floored at 1e-3. Example with ICC = 0.7, ICC0 = 0.3 and k = 3: ratio
                // ≈ 1.63, and with n = 30, ncp ≈ 29 × 0.63 ≈ 18.3 on 29 and 58 df.
                double fRatio = (1.0 + raters * icc) / Math.Max(1.0 + raters * icc0, 1e-3);
                int df1 = Math.Max(n - 1, 1);
                int df2 = Math.Max((n - 1) * (raters - 1), 1);
                double ncp = df1 * (fRatio - 1);
                return StatisticalUtils.FTestPower(df1, df2, ncp, alpha);
            }

            case PowerTestType.NonInferiority:
            {
                double ni_margin = param.NIMargin;
                double diff = param.ExpectedDifference;
                double se = Math.Sqrt(2.0 / n);
                var norm = new Normal();
                double z = norm.InverseCumulativeDistribution(1 - alpha);
                // This is a one-sided test at the full alpha. The expected difference plus the
                // margin, in SD units over √(2/n), sets the shift. A larger margin or a more
                // favourable difference raises power.
                return Math.Min(Math.Max(1 - norm.CumulativeDistribution(z - (diff + ni_margin) / se), 0), 1);
            }

            case PowerTestType.Crossover:
            {
                double d = param.EffectSize;
                double rho = param.PeriodCorrelation;
                // Despite its name, se2 holds the noncentrality that is passed to TTestPower:
                // d·√(n / (2(1 − ρ))). Higher within-subject correlation between periods raises
                // it.
                double se2 = d * Math.Sqrt(n / (2.0 * (1.0 - rho)));
                int df = n - 2;
                if (df <= 0) return 0;
                return TTestPower(df, se2, alphaOneSide, param.TwoTailed);
            }

            default:
                // Types handled in neither switch reach ComputePower's default and get power 0.
                // The N search then returns −1 for them.
                return ComputePower(param.TestType, param.EffectSize, n, param.Alpha, param.TwoTailed, param.NGroups, param.NPredictors, param.DfChiSquared);
        }
    }

    /// <summary>
    /// The critical value comes from the central t distribution, but the noncentral t is
    /// approximated by a normal distribution centred at ncp. With df ≤ 0 there is no test, so power
    /// is 0.
    /// </summary>
    private static double TTestPower(int df, double ncp, double alphaOneSide, bool twoTailed)
    {
        // Power for t-test using non-central t approximation via normal approximation
        if (df <= 0) return 0;

        var t = new StudentT(0, 1, df);
        double tCrit = t.InverseCumulativeDistribution(1 - alphaOneSide);

        // Normal approximation for non-central t
        var norm = new Normal();
        double power;
        if (twoTailed)
        {
            power = 1 - norm.CumulativeDistribution(tCrit - ncp) + norm.CumulativeDistribution(-tCrit - ncp);
        }
        else
        {
            power = 1 - norm.CumulativeDistribution(tCrit - ncp);
        }

        return Math.Min(Math.Max(power, 0), 1);
    }

    /// <summary>
    /// A linear scan that returns the first n whose power reaches the target. It finds the smallest
    /// such n when power rises with n, and returns −1 if n = 50000 still falls short.
    /// </summary>
    private int SolveForN(PowerAnalysisParameter param, CancellationToken cancellationToken = default)
    {
        // Try n from 3 to 50000
        for (int n = 3; n <= 50000; n++)
        {
            // Checks for cancellation every 64 iterations, which keeps the check cheap on long
            // scans.
            if ((n & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
            double pwr = ComputePower(param.TestType, param.EffectSize, n, param.Alpha, param.TwoTailed,
                param.NGroups, param.NPredictors, param.DfChiSquared);
            if (pwr >= param.Power)
                return n;
        }
        return -1; // Not achievable
    }

    /// <summary>
    /// Bisection on [0.001, 5] that assumes power rises with effect size. An unreachable target
    /// converges toward 5, and a target already met near zero converges toward 0.001. The interval
    /// halves from width 5 to under 1e-6 in about 23 iterations, well before the 100-iteration cap.
    /// </summary>
    private double SolveForEffectSize(PowerAnalysisParameter param, CancellationToken cancellationToken = default)
    {
        // Bisection search over plausible effect size range
        double low = 0.001;
        double high = 5.0;

        for (int iter = 0; iter < 100; iter++)
        {
            if ((iter & 15) == 0) cancellationToken.ThrowIfCancellationRequested();
            double mid = (low + high) / 2d;
            double pwr = ComputePower(param.TestType, mid, param.SampleSize, param.Alpha, param.TwoTailed,
                param.NGroups, param.NPredictors, param.DfChiSquared);

            if (pwr < param.Power)
                low = mid;
            else
                high = mid;

            if (high - low < 0.000001)
                break;
        }

        return (low + high) / 2d;
    }

    private List<PowerCurvePoint> GeneratePowerCurve(PowerAnalysisParameter param, CancellationToken cancellationToken = default)
    {
        var curve = new List<PowerCurvePoint>();

        // A sensitivity analysis draws its curve at the solved effect size. Otherwise the given
        // effect size is used.
        double effectSize = param.SolveFor == PowerSolveFor.EffectSize ? SolveForEffectSize(param, cancellationToken) : param.EffectSize;
        // The curve spans twice the relevant N, with a floor of 50 (which also covers a failed
        // search returning −1) and a cap of 500. The step aims at about 50 points: for N = 64,
        // maxN = 128 and the step is 2, giving n = 3, 5, …, 127.
        int maxN = param.SolveFor == PowerSolveFor.SampleSize ? Math.Max(SolveForN(param, cancellationToken) * 2, 50) : Math.Max(param.SampleSize * 2, 50);
        maxN = Math.Min(maxN, 500);

        int step = Math.Max(1, maxN / 50);

        for (int n = 3; n <= maxN; n += step)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double pwr = ComputePower(param.TestType, effectSize, n, param.Alpha, param.TwoTailed,
                param.NGroups, param.NPredictors, param.DfChiSquared);
            curve.Add(new PowerCurvePoint { N = n, Power = pwr });
        }

        return curve;
    }

    /// <summary>
    /// Same upward scan and −1 result as SolveForN, but each n is evaluated through the extended
    /// formulas on the full parameter object.
    /// </summary>
    private int SolveForNExtended(PowerAnalysisParameter param, CancellationToken cancellationToken = default)
    {
        for (int n = 3; n <= 50000; n++)
        {
            if ((n & 63) == 0) cancellationToken.ThrowIfCancellationRequested();
            var pwr = ComputePowerExtended(param, n);
            if (pwr >= param.Power)
                return n;
        }
        return -1;
    }

    private double SolveForEffectSizeExtended(PowerAnalysisParameter param, CancellationToken cancellationToken = default)
    {
        // McNemar's ncp has its pole at w = 2√pDisc and turns negative beyond it, so the search
        // stays below the pole. TOST power falls as the true difference grows, so the search
        // there runs the other way and finds the largest difference still shown equivalent.
        double low = 0.001, high = param.TestType == PowerTestType.McNemar ? Math.Min(2.0 * Math.Sqrt(param.DiscordantProportion), 5.0) : 5.0;
        // The bisection writes each trial effect size into a clone. SetEffectSize also rewrites
        // the type-specific fields (odds ratio, P2, ICC and so on), which must not leak into the
        // caller's parameters.
        var testParam = CloneParam(param);
        for (int iter = 0; iter < 100; iter++)
        {
            if ((iter & 15) == 0) cancellationToken.ThrowIfCancellationRequested();
            double mid = (low + high) / 2d;
            SetEffectSize(testParam, mid);
            double pwr = ComputePowerExtended(testParam, param.SampleSize);
            // The inequality against the Equivalence flag flips the update direction. For most
            // types a shortfall moves low up. For equivalence, reaching the target moves low up,
            // so the search ends at the largest difference that still meets the target power.
            if ((pwr < param.Power) != (param.TestType == PowerTestType.Equivalence)) low = mid; else high = mid;
            if (high - low < 0.000001) break;
        }
        return (low + high) / 2d;
    }

    private List<PowerCurvePoint> GeneratePowerCurveExtended(PowerAnalysisParameter param, CancellationToken cancellationToken = default)
    {
        var curve = new List<PowerCurvePoint>();
        // As in GeneratePowerCurve, a sensitivity analysis draws the curve at the solved effect size.
        if (param.SolveFor == PowerSolveFor.EffectSize)
        {
            // The effect size is overwritten on a clone so the caller's object is left alone. The
            // clone still has SolveFor = EffectSize, so maxN below comes from SampleSize.
            param = CloneParam(param);
            SetEffectSize(param, SolveForEffectSizeExtended(param, cancellationToken));
        }
        int maxN = param.SolveFor == PowerSolveFor.SampleSize
            ? Math.Max(SolveForNExtended(param, cancellationToken) * 2, 50) : Math.Max(param.SampleSize * 2, 50);
        maxN = Math.Min(maxN, 500);
        int step = Math.Max(1, maxN / 50);
        for (int n = 3; n <= maxN; n += step)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pwr = ComputePowerExtended(param, n);
            curve.Add(new PowerCurvePoint { N = n, Power = pwr });
        }
        return curve;
    }

    /// <summary>
    /// 標準サンプルサイズ表: 効果量の候補値 × Power 3水準のグリッド。
    /// </summary>
    private List<SampleSizeTableRow> GenerateSampleSizeTable(PowerAnalysisParameter param, bool isNewType, CancellationToken cancellationToken = default)
    {
        // Each candidate becomes one row, and each row has one N for each of the three power
        // levels. For the ratio-based types in the default grid, the candidates are logs; for
        // example, 0.5 becomes OR = e^0.5 ≈ 1.65 through SetEffectSize.
        double[] effectSizes = GetEffectSizeRange(param.TestType);
        double[] powerLevels = { 0.80, 0.90, 0.95 };

        // Each worker writes only its own slot, so rows keep the candidate order no matter which
        // thread finishes first.
        var rows = new SampleSizeTableRow[effectSizes.Length];
        var po = new ParallelOptions { CancellationToken = cancellationToken };
        try
        {
            Parallel.For(0, effectSizes.Length, po, ei =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                double es = effectSizes[ei];
                var row = new SampleSizeTableRow { EffectSize = es };
                foreach (double power in powerLevels)
                {
                    // A fresh clone for each cell keeps the parallel workers from sharing a
                    // mutable parameter object.
                    var testParam = CloneParam(param);
                    SetEffectSize(testParam, es);
                    testParam.Power = power;
                    testParam.SolveFor = PowerSolveFor.SampleSize;
                    int n = isNewType ? SolveForNExtended(testParam, cancellationToken) : SolveForN(testParam, cancellationToken);
                    // Keyed by the power level. The three levels are distinct, so Add never sees a
                    // duplicate key.
                    lock (row.NPerPower) { row.NPerPower.Add(power, n); }
                }
                rows[ei] = row;
            });
        }
        catch (AggregateException ae) when (ae.InnerException is OperationCanceledException oce)
        {
            // Cancellation raised inside the loop body reaches here wrapped in an
            // AggregateException. Rethrowing the inner exception lets callers catch
            // OperationCanceledException directly.
            throw oce;
        }
        return rows.ToList();
    }

    /// <summary>
    /// テスト種類に応じた効果量の候補値を返す。
    /// </summary>
    private static double[] GetEffectSizeRange(PowerTestType type)
    {
        // The candidate effect sizes are given on each type's own scale: d for the t-type designs,
        // f for ANOVA, f² for regression, w, r, Cohen's h, ICC values, and logs of ratios in the
        // default branch.
        return type switch
        {
            PowerTestType.TwoSampleT or PowerTestType.PairedT or PowerTestType.OneSampleT
                or PowerTestType.NonInferiority or PowerTestType.Crossover
                    => new[] { 0.20, 0.30, 0.40, 0.50, 0.60, 0.80, 1.00, 1.20 },

            PowerTestType.OneWayAnova or PowerTestType.RepeatedMeasuresAnova
                => new[] { 0.10, 0.15, 0.20, 0.25, 0.30, 0.40, 0.50 },

            PowerTestType.Regression
                => new[] { 0.02, 0.05, 0.10, 0.15, 0.25, 0.35 },

            PowerTestType.ChiSquared
                => new[] { 0.10, 0.20, 0.30, 0.40, 0.50 },

            PowerTestType.Correlation
                => new[] { 0.10, 0.20, 0.30, 0.40, 0.50 },

            PowerTestType.ProportionTest
                => new[] { 0.10, 0.20, 0.30, 0.40, 0.50, 0.60, 0.80 },

            PowerTestType.ICC
                => new[] { 0.40, 0.50, 0.60, 0.70, 0.80, 0.90 },

            _ => new[] { 0.20, 0.50, 0.80 },
        };
    }

    /// <summary>
    /// 複数効果量の検出力カーブを生成。テスト種類に応じた代表的な効果量を自動選択する。
    /// </summary>
    private List<MultiEffectCurve> GenerateMultiEffectCurves(PowerAnalysisParameter param, bool isNewType, CancellationToken cancellationToken = default)
    {
        double[] effectSizes = new[] { 0.20, 0.50, 0.80 };

        if (param.TestType == PowerTestType.OneWayAnova || param.TestType == PowerTestType.RepeatedMeasuresAnova)
            effectSizes = new[] { 0.10, 0.25, 0.40 };
        else if (param.TestType == PowerTestType.Regression)
            effectSizes = new[] { 0.02, 0.15, 0.35 };
        else if (param.TestType == PowerTestType.ChiSquared || param.TestType == PowerTestType.Correlation)
            effectSizes = new[] { 0.10, 0.30, 0.50 };
        else if (param.TestType == PowerTestType.ICC)
            effectSizes = new[] { 0.50, 0.70, 0.90 };

        // The grid is fixed at n = 3, 7, …, 199, which is 50 points for every curve, independent
        // of the solved N.
        int maxN = 200;
        int step = Math.Max(1, maxN / 50);

        var curves = new MultiEffectCurve[effectSizes.Length];
        var po = new ParallelOptions { CancellationToken = cancellationToken };
        try
        {
            Parallel.For(0, effectSizes.Length, po, ei =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                double es = effectSizes[ei];
                var multiCurve = new MultiEffectCurve
                {
                    EffectSize = es,
                    Label = $"ES = {es:F2}"
                };
                var tp = CloneParam(param);
                SetEffectSize(tp, es);
                for (int n = 3; n <= maxN; n += step)
                {
                    // The classic path takes the effect size directly. The extended path needs the
                    // clone tp, because types such as logistic regression read the mapped ratio
                    // field instead of EffectSize.
                    double pwr = isNewType ? ComputePowerExtended(tp, n) : ComputePower(param.TestType, es, n, param.Alpha, param.TwoTailed, param.NGroups, param.NPredictors, param.DfChiSquared);
                    multiCurve.Points.Add(new PowerCurvePoint { N = n, Power = pwr });
                }
                curves[ei] = multiCurve;
            });
        }
        catch (AggregateException ae) when (ae.InnerException is OperationCanceledException oce)
        {
            throw oce;
        }
        return curves.ToList();
    }

    /// <summary>
    /// Bayesian Assurance: 効果量の不確実性を考慮した検出力の期待値。
    /// </summary>
    private double ComputeBayesianAssurance(PowerAnalysisParameter param, bool isNewType, CancellationToken cancellationToken = default)
    {
        double mu = param.PriorMeanES;
        double sd = param.PriorSDES;
        // A non-positive prior SD is replaced with 0.01, so the grid still has width and the
        // weights stay finite.
        if (sd <= 0) sd = 0.01;

        const int gridPoints = 51;
        double totalWeight = 0.0;
        double weightedPower = 0.0;

        for (int i = 0; i < gridPoints; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The grid has 51 equally spaced points over mean ± 3 SD. The middle point (i = 25)
            // falls on the mean with weight 1, so the total weight is positive.
            double es = mu - 3.0 * sd + (6.0 * sd * i) / (gridPoints - 1);
            // These are unnormalised normal-density weights. Dividing by totalWeight at the end
            // turns the sum into a weighted average of power.
            double weight = Math.Exp(-0.5 * Math.Pow((es - mu) / sd, 2));

            // at least positive
            if (es <= 0.001) es = 0.001;

            var tp = CloneParam(param);
            SetEffectSize(tp, es);
            int n = param.SolveFor == PowerSolveFor.SampleSize
                ? param.SampleSize
                : param.SampleSize;
            // When solving for sample size, the power is taken at the solved N, falling back to
            // SampleSize when the search fails. In other modes the fixed SampleSize is used.
            if (param.SolveFor == PowerSolveFor.SampleSize)
                n = (isNewType ? SolveForNExtended(param, cancellationToken) : SolveForN(param, cancellationToken)) is > 0 and var solvedN ? solvedN : param.SampleSize;

            double pwr = isNewType
                ? ComputePowerExtended(tp, n)
                : ComputePower(param.TestType, es, n, param.Alpha, param.TwoTailed, param.NGroups, param.NPredictors, param.DfChiSquared);

            weightedPower += weight * pwr;
            totalWeight += weight;
        }

        return totalWeight > 0 ? weightedPower / totalWeight : double.NaN;
    }

    /// <summary>
    /// 効果量 vs Power のセンシティビティカーブ（0 ~ 最大値まで）。
    /// </summary>
    private List<SensitivityCurvePoint> GenerateSensitivityCurve(PowerAnalysisParameter param, bool isNewType, CancellationToken cancellationToken = default)
    {
        var points = new List<SensitivityCurvePoint>();

        // A failed sample-size search (−1) falls back to the given SampleSize so the curve is
        // still drawn.
        int solvedN = param.SolveFor == PowerSolveFor.SampleSize
            ? (isNewType ? SolveForNExtended(param, cancellationToken) : SolveForN(param, cancellationToken))
            : param.SampleSize;

        if (solvedN <= 0) solvedN = param.SampleSize;

        double maxES;
        switch (param.TestType)
        {
            case PowerTestType.Correlation: maxES = 0.8; break;
            case PowerTestType.OneWayAnova:
            case PowerTestType.RepeatedMeasuresAnova: maxES = 0.6; break;
            case PowerTestType.Regression: maxES = 0.5; break;
            case PowerTestType.ICC: maxES = 0.95; break;
            default: maxES = 1.5; break;
        }

        int steps = 50;
        for (int s = 0; s <= steps; s++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // There are 51 points from 0.01 to maxES + 0.01. With the default maxES of 1.5 the
            // step is 0.03 and the last point is 1.51.
            double es = 0.01 + (maxES * s) / steps;
            double pwr;
            if (isNewType)
            {
                var tp = CloneParam(param);
                SetEffectSize(tp, es);
                pwr = ComputePowerExtended(tp, solvedN);
            }
            else
            {
                pwr = ComputePower(param.TestType, es, solvedN, param.Alpha, param.TwoTailed, param.NGroups, param.NPredictors, param.DfChiSquared);
            }
            points.Add(new SensitivityCurvePoint { EffectSize = Math.Round(es, 4), Power = Math.Round(pwr, 4) });
        }

        return points;
    }

    /// <summary>
    /// 目標CI半幅wに基づく精度ベースのサンプルサイズ。
    /// n = {Z(α/2) / w}²（標準化された尺度、σ = 1）。最小値は 3。
    /// </summary>
    private int ComputePrecisionBasedN(PowerAnalysisParameter param)
    {
        double zAlphaHalf = new Normal().InverseCumulativeDistribution(1.0 - param.Alpha / 2.0);
        double w = param.DesiredCIHalfWidth;
        // A non-positive half-width gives −1 instead of a division by zero.
        if (w <= 0) return -1;
        // Example with α = 0.05 and w = 0.2: z ≈ 1.96 and (1.96 / 0.2)² ≈ 96.04, rounded up to 97.
        // Results below 3 are raised to 3.
        double nFloat = (zAlphaHalf / w) * (zAlphaHalf / w);
        return Math.Max((int)Math.Ceiling(nFloat), 3);
    }

    /// <summary>
    /// モンテカルロ検出力とアナリティカル検出力を比較して、
    /// 数値的な一致/不一致と解釈を結果に記録する。
    /// </summary>
    private void RunSimulationValidation(PowerAnalysisParameter param, PowerAnalysisResult result)
    {
        // サポート済みテスト種類の Monte Carlo テスト種類へのマッピング。
        // 対応していないテスト種類はスキップ。
        var simTestType = param.TestType switch
        {
            PowerTestType.TwoSampleT => Analysis.MonteCarlo.SimTestType.TwoSampleT,
            PowerTestType.PairedT => Analysis.MonteCarlo.SimTestType.PairedT,
            PowerTestType.OneWayAnova => Analysis.MonteCarlo.SimTestType.OneWayANOVA,
            PowerTestType.Correlation => Analysis.MonteCarlo.SimTestType.Correlation,
            PowerTestType.ChiSquared => Analysis.MonteCarlo.SimTestType.ChiSquared,
            _ => (Analysis.MonteCarlo.SimTestType?)null
        };

        if (simTestType == null)
        {
            result.SimValidation_Verdict = "Simulation validation not available for "
                + PowerResultFormatter.GetTestDescription(param.TestType)
                + ". Supported: Two-Sample t, Paired t, One-Way ANOVA, Correlation, Chi-Squared.";
            return;
        }

        if (_simulationValidator == null)
        {
            result.SimValidation_Verdict = "Simulation validator not available in this host.";
            return;
        }

        // サンプルサイズを求解した場合は求解された n を使用。
        // それ以外（固定 n の解析）では param.SampleSize を使用。
        int nToValidate = param.SolveFor == PowerSolveFor.SampleSize && result.ResultN > 0
            ? result.ResultN
            : param.SampleSize;
        // The simulation is given at least 5 per group, regardless of the solved or given N.
        nToValidate = Math.Max(5, nToValidate);

        double esToValidate = param.SolveFor == PowerSolveFor.EffectSize
            ? result.ResultEffectSize
            : param.EffectSize;

        var mcParam = new Analysis.MonteCarlo.MonteCarloParameter
        {
            Mode = Analysis.MonteCarlo.MonteCarloMode.PowerSimulation,
            TestType = simTestType.Value,
            EffectSize = esToValidate,
            NPerGroup = nToValidate,
            NGroups = param.NGroups,
            SimAlpha = param.Alpha,
            NSimulations = Math.Clamp(param.ValidationSimulations, 1000, 50_000),
            PowerSeed = param.ValidationSeed,
            SimulateTypeIError = param.ValidationTypeIError,
            CompareAlternativeTests = param.ValidationCompareTests,
            // 直接のアナリティカル比較にフォーカス。頑健性チェック/ブートストラップ/順列は
            // 時間がかかるので無効にする。
            GeneratePowerCurveByN = false,
            GeneratePowerCurveByES = false,
            SimulatePermutationTest = false,
            SimulateBootstrapCoverage = false,
            RunRobustnessCheck = false,
            ShowPValueDistribution = false,
            ShowConvergence = false,
            ShowAssumptionSummary = false,
            ShowAPAFormat = false,
            ShowReproductionCode = false,
        };

        var sim = _simulationValidator.Validate(mcParam);
        if (sim == null)
        {
            result.SimValidation_Verdict = "Simulation validator returned no result.";
            return;
        }

        result.SimValidation_NSimulations = sim.NSimulations;
        result.SimValidation_Power = sim.SimulatedPower;
        result.SimValidation_PowerCILower = sim.PowerCILower;
        result.SimValidation_PowerCIUpper = sim.PowerCIUpper;
        result.SimValidation_MeanPValue = sim.MeanPValue;
        result.SimValidation_MedianPValue = sim.MedianPValue;
        // The optional metrics are copied only when the simulation produced a number. A NaN means
        // that metric was not simulated.
        if (!double.IsNaN(sim.TypeIErrorRate))
        {
            result.SimValidation_TypeIError = sim.TypeIErrorRate;
            result.SimValidation_TypeIErrorCILower = sim.TypeIErrorCILower;
            result.SimValidation_TypeIErrorCIUpper = sim.TypeIErrorCIUpper;
        }
        if (!double.IsNaN(sim.Power_Welch))
        {
            result.SimValidation_Power_Welch = sim.Power_Welch;
        }
        if (!double.IsNaN(sim.Power_MannWhitney))
        {
            result.SimValidation_Power_MannWhitney = sim.Power_MannWhitney;
        }

        // アナリティカル検出力（指定ターゲットまたは求解された検出力）
        double analyticalPower = param.SolveFor == PowerSolveFor.Power
            ? result.ResultPower
            : param.Power;
        // After a sample-size solve, power is recomputed at the rounded-up ResultN. That power
        // usually exceeds the target, and it is what the simulation actually ran at.
        if (param.SolveFor == PowerSolveFor.SampleSize && result.ResultN > 0)
        {
            analyticalPower = param.TestType >= PowerTestType.RepeatedMeasuresAnova
                ? ComputePowerExtended(param, result.ResultN)
                : ComputePower(param.TestType, param.EffectSize, result.ResultN, param.Alpha, param.TwoTailed, param.NGroups, param.NPredictors, param.DfChiSquared);
        }

        result.SimValidation_Discrepancy = Math.Abs(analyticalPower - sim.SimulatedPower);

        var verdictLines = new List<string>();
        // The absolute gap is graded into three bands: below 0.02, below 0.05, and everything
        // else. The messages are localized format strings looked up by key and filled with the gap
        // to three decimals.
        if (result.SimValidation_Discrepancy < 0.02)
        {
            verdictLines.Add(string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.PowerAnalysis.PowerAnalysisManager.VerdictPowerMatches"), result.SimValidation_Discrepancy.ToString("F3", CultureInfo.CurrentCulture)));
        }
        else if (result.SimValidation_Discrepancy < 0.05)
        {
            verdictLines.Add(string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.PowerAnalysis.PowerAnalysisManager.VerdictModerateDiscrepancy"), result.SimValidation_Discrepancy.ToString("F3", CultureInfo.CurrentCulture)));
        }
        else
        {
            verdictLines.Add(string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.PowerAnalysis.PowerAnalysisManager.VerdictLargeDiscrepancy"), result.SimValidation_Discrepancy.ToString("F3", CultureInfo.CurrentCulture)));
        }

        if (!double.IsNaN(result.SimValidation_TypeIError))
        {
            if (Math.Abs(result.SimValidation_TypeIError - param.Alpha) < param.Alpha * 0.5)
            {
                verdictLines.Add(string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.PowerAnalysis.PowerAnalysisManager.VerdictTypeICalibrated"), result.SimValidation_TypeIError.ToString("P2", CultureInfo.CurrentCulture), param.Alpha));
            }
            else
            {
                verdictLines.Add(string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.PowerAnalysis.PowerAnalysisManager.VerdictTypeIDeviates"), result.SimValidation_TypeIError.ToString("P2", CultureInfo.CurrentCulture), param.Alpha));
            }
        }

        result.SimValidation_Verdict = string.Join("\n", verdictLines);
    }

    /// <summary>
    /// Sets the effect size on a working copy. The test types whose power reads their own effect
    /// parameter take it from the effect size: the log of the odds, hazard or rate ratio,
    /// Cohen's h above P₁ (P₂ stops at 1), the expected ICC, or the expected difference in SD
    /// units.
    /// </summary>
    private static void SetEffectSize(PowerAnalysisParameter p, double es)
    {
        p.EffectSize = es;
        switch (p.TestType)
        {
            // The log-ratio types store e^es, so an effect size of 0 means a ratio of 1 (no
            // effect), and negative sizes mean ratios below 1.
            case PowerTestType.LogisticRegression: p.OddsRatio = Math.Exp(es); break;
            case PowerTestType.SurvivalLogRank: p.HazardRatio = Math.Exp(es); break;
            case PowerTestType.PoissonRate: p.RateRatio = Math.Exp(es); break;
            case PowerTestType.ProportionTest:
                // The Min caps the arcsine angle at π/2, so P2 stays at or below 1. Example with
                // P1 = 0.3 and h = 0.4: asin√0.3 ≈ 0.580, plus 0.2 gives 0.780, and sin² ≈ 0.494.
                p.ProportionP2 = Math.Pow(Math.Sin(Math.Min(Math.Asin(Math.Sqrt(p.ProportionP1)) + es / 2.0, Math.PI / 2.0)), 2);
                break;
            case PowerTestType.ICC: p.ExpectedICC = es; break;
            case PowerTestType.NonInferiority: p.ExpectedDifference = es; break;
        }
    }

    private PowerAnalysisParameter CloneParam(PowerAnalysisParameter p)
    {
        // Only the listed members are copied. The output and generation flags, such as the table,
        // curve, text and validation switches and DesiredCIHalfWidth, keep whatever the
        // constructor gives them, so working copies do not re-trigger those steps.
        return new PowerAnalysisParameter((uint)_preferencesService.Current.DecimalPlaces)
        {
            TestType = p.TestType,
            SolveFor = p.SolveFor,
            EffectSize = p.EffectSize,
            Alpha = p.Alpha,
            Power = p.Power,
            SampleSize = p.SampleSize,
            NGroups = p.NGroups,
            NPredictors = p.NPredictors,
            DfChiSquared = p.DfChiSquared,
            TwoTailed = p.TwoTailed,
            NMeasurements = p.NMeasurements,
            RMCorrelation = p.RMCorrelation,
            RMEpsilon = p.RMEpsilon,
            OddsRatio = p.OddsRatio,
            EventRate = p.EventRate,
            HazardRatio = p.HazardRatio,
            EventProportion = p.EventProportion,
            DiscordantProportion = p.DiscordantProportion,
            EquivalenceMargin = p.EquivalenceMargin,
            ProportionP1 = p.ProportionP1,
            ProportionP2 = p.ProportionP2,
            RateRatio = p.RateRatio,
            BaselineRate = p.BaselineRate,
            ExposureTime = p.ExposureTime,
            ExpectedICC = p.ExpectedICC,
            ICC0 = p.ICC0,
            NRaters = p.NRaters,
            NIMargin = p.NIMargin,
            ExpectedDifference = p.ExpectedDifference,
            PeriodCorrelation = p.PeriodCorrelation,
            CarryoverEffect = p.CarryoverEffect,
            ComputeBayesianAssurance = p.ComputeBayesianAssurance,
            PriorMeanES = p.PriorMeanES,
            PriorSDES = p.PriorSDES,
            AllocationRatio = p.AllocationRatio,
            DropoutRate = p.DropoutRate,
            NComparisons = p.NComparisons,
        };
    }
}
