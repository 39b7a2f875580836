/*
 * Runs four normality tests (Anderson–Darling, Shapiro–Wilk, Lilliefors, D'Agostino–Pearson) and a
 * Box-Cox power analysis on one set of residuals, and writes each outcome into a result object the
 * caller supplies. Each test has its own try block, so a failure only clears that test's Performed
 * flag and the later tests still run. A test passes when its p-value is at least parameter.Alpha.
 * The Anderson–Darling statistic is built inline here; Shapiro–Wilk and Lilliefors come from their
 * own computation classes.
 */
using System;
using System.Linq;
using MathNet.Numerics.Distributions;
using MathNet.Numerics.Statistics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dortetro.Analysis.NormalDistributionTests;

public static class NormalDistributionTestComputation
{
    public static void Compute(
        NormalDistributionTestParameter parameter,
        NormalDistributionTestResult result,
        ILogger logger = null)
    {
        logger ??= NullLogger.Instance;

        // The tests compare against the significance level given in parameter.Alpha.
        double alpha = parameter.Alpha;

        // With null or fewer than three residuals the method returns before touching result, so
        // every flag keeps the caller's value, which is false on a fresh object.
        if (parameter.Residuals == null || parameter.Residuals.Length < 3)
            return;

        var variance = parameter.Residuals.Variance();

        // A NaN or non-positive variance, for example when all residuals are equal, stops every
        // test. Only ShapiroWilksPerformed is explicitly cleared here.
        if (double.IsNaN(variance) || variance <= 0)
        {
            result.ShapiroWilksPerformed = false;
            return;
        }

        // ------------------------------------------------
        // Anderson-Darling (manual — MathNet has no AD)
        // ------------------------------------------------
        try
        {
            double sd = parameter.Residuals.StandardDeviation();
            var normalDistribution = new Normal(0, sd);

            // The sum below pairs the i-th smallest CDF value with the i-th largest, so it needs
            // an ascending order.
            double[] orderStatistics = parameter.Residuals.Order().ToArray();

            double[] standardisedX = orderStatistics
                .Select(r => normalDistribution.CumulativeDistribution(r))
                .ToArray();

            double n = orderStatistics.Length;

            double sumResult = 0;
            for (int i = 0; i < n; i++)
            {
                // Term i (zero-based) has weight 2i+1 and adds ln F(x_i) + ln(1 − F(x_{n−1−i})).
                // For n = 5, i = 0 uses weight 1 with indices 0 and 4, and i = 4 uses weight 9
                // with indices 4 and 0.
                sumResult +=
                    (2 * (i + 1) - 1)
                    * (Math.Log(standardisedX[i]) + Math.Log(1 - standardisedX[(int)n - (i + 1)]));
            }

            // A² = −n − sum/n.
            double testStatistic = (0 - (double)n) - sumResult / n;
            result.AndersonDarlingTestStatistic = testStatistic;

            var pvalue = AndersonDarlingPValue.Compute(testStatistic, (int)n);
            // Very small p-values are stored as the text "<0.00001". Other values use the
            // invariant culture, so the decimal separator does not follow the machine locale.
            result.AndersonDarlingPValue = pvalue < 0.00001
                ? "<0.00001" : pvalue.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A p-value exactly equal to alpha counts as passed.
            result.AndersonDarlingPassed = pvalue >= alpha;
            result.AndersonDarlingPerformed = true;
        }
        catch (Exception)
        {
            result.AndersonDarlingPerformed = false;
        }

        // ------------------------------------------------
        // Shapiro-Wilks (manual implementation)
        // ------------------------------------------------
        try
        {
            var swResult = ShapiroWilkComputation.Compute(parameter.Residuals);

            result.ShapiroWilksTestStatistic = swResult.W;
            result.ShapiroWilksPValue = swResult.PValue;
            result.ShapiroWilksPassed = swResult.PValue >= alpha;
            result.ShapiroWilksPerformed = true;
        }
        catch (Exception)
        {
            result.ShapiroWilksPerformed = false;
        }

        // ------------------------------------------------
        // Lilliefors (custom — composite KS test)
        // ------------------------------------------------
        try
        {
            // With fewer than four values this returns statistic 0 and p-value 1, so exactly three
            // residuals are reported as performed and passed.
            var lillieResult = LillieforsComputation.Compute(parameter.Residuals);

            result.LillieforsTestStatistic = lillieResult.Statistic;
            result.LillieforsPValue = lillieResult.PValue;
            result.LillieforsPassed = lillieResult.PValue >= alpha;
            result.LillieforsPerformed = true;
        }
        catch (Exception)
        {
            result.LillieforsPerformed = false;
        }

        // ------------------------------------------------
        // D'Agostino-Pearson
        // ------------------------------------------------
        try
        {
            var dAgostinoTest = new DAgostinoTest(parameter.Residuals);

            result.DAgostinoPValue = dAgostinoTest.PValue;
            result.DAgostinoTestStatistic = dAgostinoTest.TestStatistic;
            result.DAgostinoPassed = dAgostinoTest.PValue >= alpha;
            result.DAgostinoPerformed = true;
        }
        catch (Exception exception)
        {
            // Only the D'Agostino and Box-Cox failures are logged, at debug level; the other catch
            // blocks drop the exception.
            logger.LogDebug(exception, "D'Agostino test failed");
            result.DAgostinoPerformed = false;
        }

        // ------------------------------------------------
        // Box-Cox (power transformation analysis on residuals)
        // ------------------------------------------------
        try
        {
            // A null result or a null profile leaves every Box-Cox field unchanged.
            var bcResult = BoxCoxTransformation.Analyse(parameter.Residuals, -3.0, 3.0, 201);
            if (bcResult != null && bcResult.Profile != null)
            {
                // Item2 is the log-likelihood of each profile point. If no point is finite,
                // BoxCoxPerformed keeps its prior value and no lambda is copied.
                bool hasValidProfile = bcResult.Profile.Any(p => double.IsFinite(p.Item2));
                if (hasValidProfile)
                {
                    result.BoxCoxPerformed = true;
                    result.BoxCoxOptimalLambda = bcResult.OptimalLambda;
                    result.BoxCoxRoundedLambda = bcResult.RoundedLambda;
                    result.BoxCoxRecommendedTransformation = bcResult.RecommendedTransformation;
                    result.BoxCoxProfile = bcResult.Profile;
                }
            }
        }
        catch (Exception exception)
        {
            logger.LogDebug(exception, "Box-Cox transformation analysis failed");
            result.BoxCoxPerformed = false;
        }
    }
}
