using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Dortetro.Analysis.MultipleComparisons;

public static class Dunnett
{
    private static readonly ILogger _logger =
        Dortetro.Analysis.Logging.LogHost.For(typeof(Dunnett));
    /// <summary>
    /// Performs Dunnett's test. Python code from scipy.stats.dunnet
    /// Scipy code from: https://github.com/scipy/scipy/blob/v1.1.0/scipy/stats/_multicomp.py#L135
    /// Cross-checked with https://rdrr.io/cran/DescTools/src/R/ManyOne.R
    ///                        https://rdrr.io/cran/DescTools/src/R/MCTest.R
    ///                        https://rdrr.io/cran/DescTools/src/R/MComb.R
    /// </summary>
    /// <param name="parameter"></param>
    /// <returns></returns>
    public static DunnettsTestResult PerformDunnettsTest(DunnettsTestParameter parameter)
    {
        var dunnettsTestResult = new DunnettsTestResult();
        var statisticResult = Statistic(parameter.GroupArrays, parameter.ControlGroupId, parameter.WithinMeanSquares);
        var controlSampleSize = parameter.GroupArrays[parameter.ControlGroupId].Length;
        var nOterhSamples = new List<double>();
        for(int i  = 0; i < parameter.GroupArrays.Length; i ++)
        {
            if(i != parameter.ControlGroupId)
                nOterhSamples.Add(parameter.GroupArrays[i].Length);
        }

        // Correlation between two statistics that share the control mean is 1/sqrt((n0/ni +
        // 1)(n0/nj + 1)); equal sizes give 0.5.
        var rho = new double[nOterhSamples.Count, nOterhSamples.Count];
        for(int i = 0; i < rho.Rows(); i ++)
        {
            for(int j = 0; j < rho.Columns(); j ++)
            {
                if(i == j)
                    rho[i,j] =1;
                else
                    rho[i,j] = 1/Math.Sqrt(
                    (controlSampleSize/nOterhSamples[i] + 1)*
                    (controlSampleSize/nOterhSamples[j] + 1));
            }
        }
        
        var pValues = PValue(rho, parameter.WithinDf, statisticResult.TestStatistics);
        var ci = ConfidenceInterval(parameter.GroupArrays, parameter.ControlGroupId, rho,parameter.WithinDf, statisticResult.TestStatistics, Math.Sqrt(parameter.WithinMeanSquares), parameter.alpha);
        
        var offset = 0;
        
        // Entries are indexed without the control; offset shifts indices at or after
        // ControlGroupId to recover the real group id.
        for(int i = 0; i < pValues.Length; i++)
        {
            if(i == parameter.ControlGroupId)
                offset = 1;

            var entity = new DunnettResultEntry();
       
            // First throws if the dictionary lacks the control or a group id.
            entity.ControlGroupName = parameter.GroupIdDictionary.First(d => d.Value == parameter.ControlGroupId).Key;
            entity.GroupName = parameter.GroupIdDictionary.First(d => d.Value == i + offset).Key;
            
            entity.ControlGroupId = parameter.ControlGroupId;
            entity.GroupId = i + offset;
            
            entity.ControlGroupArray = parameter.GroupArrays[parameter.GroupIdDictionary[entity.ControlGroupName]];
            entity.GroupArray        = parameter.GroupArrays[parameter.GroupIdDictionary[entity.GroupName]];
            
            entity.TestStatistic = statisticResult.TestStatistics[i];
            entity.PValue = pValues[i];
            entity.IsSignificantlyDifferent = pValues[i] < parameter.alpha;

            entity.ConfidenceIntervalLower = ci.Lowers[i];
            entity.ConfidenceIntervalUpper = ci.Uppers[i];

            entity.MeanDifference = statisticResult.MeanDifferences[i];
            dunnettsTestResult.DunnettsResults.Add(entity);
        }
        
        return dunnettsTestResult;
    }

    public class ConfidenceIntervalResult
    {
        public double[] Uppers { get; set; }

        public double[] Lowers { get; set; }
    }

    public static ConfidenceIntervalResult ConfidenceInterval(double[][] samples, int controlGroupId, double[,] rho, double df, double[] statistics, double std)
    {
        return ConfidenceInterval(samples, controlGroupId, rho, df, statistics, std, 0.05);
    }

    private static ConfidenceIntervalResult ConfidenceInterval(double[][] samples, int controlGroupId, double[,] rho, double df, double[] statistics, double std, double alpha)
    {
        var meanDiffs = GetMeanDifferences(samples, controlGroupId);
        var allowances = Allowance(samples, controlGroupId, rho, df, statistics, std, alpha);
        
        var lowers = new double[allowances.Length];
        var uppers = new double[allowances.Length];
        for(int i = 0; i < allowances.Length; i ++)
        {
            lowers[i] = meanDiffs[i] - allowances[i];
            uppers[i] = meanDiffs[i] + allowances[i];
        }

        return new(){Lowers = lowers, Uppers = uppers};
    }

    /// <summary>
    /// Two-sided p-value of one statistic, as 1 minus the multivariate t probability inside [-stat,
    /// stat].
    /// </summary>
    public static double[] PValueFromStat(double[,] rho, double df, double statistic, Random rng = null)
    {
        var populationCovariance = rho;
        var multivariateT = new MultivariateSTD();

        var negStat = statistic * -1;
        var statistics = new double[]{statistic};
        var lowers = new double[]{negStat};

        var result = multivariateT.CDF_Dunnet(
            statistics,
            null,
            populationCovariance,
            df,
            populationCovariance.Rows(),
            null,
            lowers,
            rng).Values;

        for(int i = 0; i < result.Length; i ++)
        {
            result[i] = 1 - result[i];
        }
        return result;
    }    

    /// <summary>
    /// Same as PValueFromStat, but the integration dimension is the number of statistics.
    /// </summary>
    public static double[] PValue(double[,] rho, double df, double[] statistic, Random rng = null)
    {
        var res = new double[statistic.Length];
        
        var populationCovariance = rho;
        var multivariateT = new MultivariateSTD();

        var negStatistics = statistic.Select(x => x * -1).ToArray();
        var statistics = statistic;
        var lowers = negStatistics;
        
        res = multivariateT.CDF_Dunnet(
                statistics,
                null,
                populationCovariance,
                df,
                statistic.Length,
                null,
                lowers,
                rng).Values;

        for(int i = 0; i < res.Length; i ++)
        {
            res[i] = 1 - res[i];
        }
        return res;
    }

    public class StatisticResult
    {
        public double[] TestStatistics { get; set; }

        public double[] MeanDifferences { get; set; }
    }

    public static StatisticResult Statistic(double[][] samples, int controlGroupId, double meanSquaresError)
    {
        var means = samples.Select(sample => sample.Average()).ToArray();
        var stdDev = Math.Sqrt(meanSquaresError);
        var testStatistics = new List<double>();

        var meanDifferences = GetMeanDifferences(samples, controlGroupId);
        for (int i = 0; i < samples.Length; i++)
        {
            if (i != controlGroupId) 
            {
                // Differences are control minus group, matching MeanDifferences and the confidence
                // intervals.
                var difference = means[controlGroupId] - means[i];
                var adjustedStdDev = Math.Sqrt(1.0 / samples[i].Length + 1.0 / samples[controlGroupId].Length);
                // Absolute values are taken because the p-value integrates the symmetric interval
                // [-t, t].
                testStatistics.Add(Math.Abs(difference / (adjustedStdDev * stdDev)));
            }
        }

        return new(){TestStatistics = testStatistics.ToArray(), MeanDifferences = meanDifferences.ToArray()};
    }

    private static List<double> GetMeanDifferences(double[][] samples, int controlGroupId)
    {
        var means = samples.Select(sample => sample.Average()).ToArray();

        var meanDifferences = new List<double>();
        for(int i = 0; i < samples.Length; i ++)
        {
            if(i != controlGroupId)
            {   
                var diff = means[controlGroupId] - means[i];
                meanDifferences.Add(diff);
            }
        }

        return meanDifferences;
    }

    private static double[] Allowance(double[][] samples, int controlGroupId, double[,] rho, double df, double[]statistics, double std, double alpha = 0.05, double tolerance = 0.001)
    {
        // Finds the critical value whose p-value equals alpha by minimizing the relative gap; one
        // value serves every group, only the standard error scaling differs.
        var result = DunnettBracketHelper.MinimizeScalar(statistic => {
            var pValue = PValueFromStat(rho, df, statistic);
            return Math.Abs(pValue[0] - alpha)/alpha;
        }, tol: tolerance);
        
        // A failed search only logs a warning; the allowance is still computed from the best x
        // found.
        if (double.IsNaN(result.x) || result.fun >= tolerance * 10) 
        {
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(_logger, 
                "Failed tolerance check at allowance for Dunnett's Test CI. The confidence level corresponding with the returned interval is approximately {Level}",
                alpha * (1 + result.fun));
        }

        var allowances = new List<double>();
        for(int i = 0; i < samples.Rows(); i ++)
        {
            if(i != controlGroupId)
                allowances.Add(Math.Abs(result.x * std * Math.Sqrt(1.0 / samples[i].Length + 1.0 / samples[controlGroupId].Length)));
        }
        return allowances.ToArray();
    }
}

public static class DunnettBracketHelper
{
    /// <summary>
    /// Error recovery function that handles bracket failures of the optimization.
    /// Returns meaningful results even when standard optimization fails.
    /// </summary>
    /// <param name="fun">Function to minimize - takes single double parameter and returns double</param>
    /// <param name="bracket">Bracket specification (xa, xb, xc); not used</param>
    /// <param name="args">Additional arguments; not used</param>
    /// <param name="options">Options; not used</param>
    /// <param name="tol">Convergence tolerance</param>
    /// <returns>OptimizeResult with either successful optimization or best available estimate from bracket search</returns>
    public static OptimizeResult RecoverFromBracketException(
        Func<double, double> fun,
        Tuple<double, double, double> bracket,
        double[] args,
        object options,
        double tol)
    {
        // Bracket failures are turned into a non-converged result at the best bracket point, not
        // thrown on.
        try
        {
            // First attempt: Try standard optimization
            OptimizeResult standardResult = MinimizeScalarBrent(fun, xtol: tol);
            // If successful, return it as converged
            return new OptimizeResult(standardResult.fun, standardResult.nfev, standardResult.x, 0, true, null);
        }
        catch (BracketException bracketEx)
        {
            // Extract bracket information from the exception
            string message = bracketEx.Message;

            // This cast relies on BracketException always storing its tuple under "BracketData".
            Tuple<double, double, double, double, double, double, int> bracketData =
                (Tuple<double, double, double, double, double, double, int>)bracketEx.Data["BracketData"];

            double xa = bracketData.Item1;
            double xb = bracketData.Item2;
            double xc = bracketData.Item3;
            double fa = bracketData.Item4;
            double fb = bracketData.Item5;
            double fc = bracketData.Item6;
            int nfev = bracketData.Item7;

            // Try to recover solution from bracket data
            // Strategy: Find point with minimum function value among bracket points
            double[] xVals = { xa, xb, xc };
            double[] fVals = { fa, fb, fc };

            // Check for invalid values
            if (Array.Exists(xVals, x => double.IsNaN(x)) || Array.Exists(fVals, f => double.IsNaN(f)))
            {
                // All points are invalid - return empty/error result
                return new OptimizeResult(double.NaN, 0, double.NaN, 0, false, message);
            }

            // Find the point with minimum function value (best point in bracket)
            int minIndex = Array.IndexOf(fVals, fVals.Min());
            double bestX = xVals[minIndex];

            // Return recovery result - not fully converged but useful information
            return new OptimizeResult(fVals[minIndex], nfev, bestX, 0, false, message);
        }
    }

    public static OptimizeResult MinimizeScalar(Func<double, double> fun, double tol)
    {
        var options = new Dictionary<string, object>();
        return RecoverFromBracketException(fun, null, null, options, tol: tol);
    }

    public class OptimizeResult
    {
        public double fun { get; set; }    // Function value at solution
        public int nfev { get; set; }      // Number of function evaluations
        public double x { get; set; }      // Solution argument
        public int nit { get; set; }       // Iteration count
        public bool success { get; set; }  // Success flag
        public string message { get; set; } // Status/error message

        public OptimizeResult(double fun, int nfev, double x, int nit, bool success, string message)
        {
            this.fun = fun;
            this.nfev = nfev;
            this.x = x;
            this.nit = nit;
            this.success = success;
            this.message = message;
        }
    }

    public class BracketOptimizer
    {
        /// <summary>
        /// Each expansion step grows the interval by the golden ratio.
        /// </summary>
        private const double _gold = 1.618034; // golden ratio

        private const double _verySmallNum = 1e-21;

        /// <summary>
        /// Finds bracket (xa, xb, xc) containing minimum of func.
        /// Bracket must satisfy: f(xb) < f(xa) and f(xb) < f(xc)
        /// </summary>
        /// <param name="func">Function to bracket (takes double, returns double)</param>
        /// <param name="xa">Initial left guess</param>
        /// <param name="xb">Initial middle guess</param>
        /// <param name="args">Optional additional arguments</param>
        /// <param name="growLimit">Maximum growth factor per iteration</param>
        /// <param name="maxiter">Maximum iterations</param>
        /// <returns>Tuple: (xa, xb, xc, fa, fb, fc, function_evaluations)</returns>
        public static Tuple<double, double, double, double, double, double, int> Bracket(
            Func<double, double> func,
            double xa = 0.0,
            double xb = 1.0,
            double[] args = null,
            double growLimit = 110.0,
            int maxiter = 1000)
        {
            var fa = func(xa);
            var fb = func(xb);
            
            // Orders the points so the search moves downhill from xa toward xb.
            if (fa < fb)
            {
                (xa, xb) = (xb, xa);
                (fa, fb) = (fb, fa);
            }

            double xc = xb + _gold * (xb - xa);

            double fc = func(xc);
            
            int funCalls = 3;
            
            int iter = 0;

            // Expands while the function still decreases, trying a parabolic step w through the
            // three points first.
            while (fc < fb)
            {
                var tmpLim = (xb - xa) * (fb - fc);
                var tmpLim2 = (xb - xc) * (fb - fa);
                var val = tmpLim2 - tmpLim;
                // A near-collinear fit would divide by zero, so the denominator is floored.
                double denom = Math.Abs(val) < _verySmallNum ? 2.0 * _verySmallNum : 2.0 * val;
                double w = xb - ((xb - xc) * tmpLim2 - (xb - xa) * tmpLim) / denom;
                // wLim limits how far a parabolic step may jump past xc.
                double wLim = xb + growLimit * (xc - xb);
                string msg = "No valid bracket was found before the iteration limit was reached. Consider trying different initial points or increasing `maxiter`.";
                double fw;
                
                if (iter > maxiter)
                    throw new InvalidOperationException(msg);

                iter++;

                // w lies between xb and xc: either it gives the bracket or it is replaced by a
                // golden step.
                if ((w - xc) * (xb - w) > 0.0)
                {
                    fw = func(w);
                    funCalls++;
                    if (fw < fc)
                    {
                        //bracket found
                        xa = xb;
                        xb = w;
                        fa = fb;
                        fb = fw;
                        break;
                    }
                    else if (fw > fb)
                    {
                        xc = w;
                        fc = fw;
                        break;
                    }

                    w = xc + _gold * (xc - xb);
                    fw = func(w);
                    funCalls++;
                }
                else if ((w - wLim) * (wLim - xc) >= 0.0)
                {
                    w = wLim;
                    fw = func(w);
                    funCalls++;
                }
                else if ((w - wLim) * (xc - w) > 0.0)
                {
                    fw = func(w);
                    funCalls++;
                    if (fw < fc)
                    {
                        xb = xc;
                        xc = w;
                        w = xc + _gold * (xc - xb);
                        fb = fc;
                        fc = fw;
                        fw = func(w);
                        funCalls++;
                    }
                }
                else
                {
                    w = xc + _gold * (xc - xb);
                    fw = func(w);
                    funCalls++;
                }

                xa = xb;
                xb = xc;
                xc = w;
                fa = fb;
                fb = fc;
                fc = fw;
            }

            // Validate bracket: must have fb < fa and fb < fc (with tolerance)
            bool validFunctionValues = (fb < fc && fb <= fa) || (fb < fa && fb <= fc);
            bool validPointOrder = (xa < xb && xb < xc) || (xc < xb && xb < xa);
            bool validValues = double.IsFinite(xa) && double.IsFinite(xb) && double.IsFinite(xc);

            // Improved error message for actual bracket failure
            string bracketMsg = "The algorithm terminated without finding a valid bracket. " +
                              "Consider trying different initial points.";
            // Failure carries the last points and values so callers can recover a best guess.
            if (!(validFunctionValues && validPointOrder && validValues))
            {
                // Raise a custom bracket exception with results for recovery
                throw new BracketException(bracketMsg, Tuple.Create(xa, xb, xc, fa, fb, fc, funCalls));
            }

            return Tuple.Create(xa, xb, xc, fa, fb, fc, funCalls);
        }
    }
    
    /// <summary>
    /// Custom exception to handle bracket failures with recovery data.
    /// </summary>
    public class BracketException : Exception
    {
        public BracketException(string message, Tuple<double, double, double, double, double, double, int> data) : base(message)
        {
            Data.Add("BracketData", data);
        }
    }

    /// <summary>
    /// Minimization of scalar function using Brent's algorithm.
    /// </summary>
    /// <param name="func">Objective function to be minimized</param>
    /// <param name="brack">Bracketing constraints, if provided (not null). If null, use bracketing to calculate
    /// optimal constraints before running Brent's search</param>
    /// <param name="args">Optional arguments for the objective function,
    /// if provided (not null). These arguments are passed to the objective function</param>
    /// <param name="xtol">Absolute error to be used (default 1.48e-08)</param>
    /// <param name="maxiter">Maximum number of iterations to perform (default 500)</param>
    /// <param name="disp">If non-zero, print messages. 0: no messages: 1: non-convergence warning;
    /// 2: informational message; 3: print a message on success.</param>
    /// <param name="unknownOptions">Additional arguments</param>
    /// <returns>OptimizeResult with 'fun', 'nfev', 'x', 'nit', 'success', and 'message'.
    /// If 'success' is 'false', the optimization may have failed and the returned value may not
    /// be an optimal solution. Further information about what occured shows up in the 'message'.</returns>
    public static OptimizeResult MinimizeScalarBrent(
        Func<double, double> func,
        object brack = null,
        double[] args = null,
        double xtol = 1.48e-08,
        int maxiter = 500,
        int disp = 0,
        params object[] unknownOptions)
    {
        double tol = xtol;
        if (tol < 0) 
            throw new ArgumentException($"tolerance should be >= 0, got {tol}");

        var brent = new Brent(func, args, tol, true, maxiter, disp);
        brent.Optimize();
        var result = brent.GetResult(true);

        double x = result.Item1; // x value
        double fval = result.Item2;  // function value
        int status = result.Item3; // Return status code
        int funcalls = result.Item4; // Number of objective function evaluations
        
        // Success means fewer iterations than maxiter and no NaN in x or the value.
        bool success = status < maxiter && !double.IsNaN(x) && !double.IsNaN(fval);
        
        string message;
        if (success) 
        {
            message = $"\nOptimization terminated successfully;\n" +
                     $"The returned value satisfies the termination criteria\n" +
                     $"(using xtol = {xtol} )";
        } else if (status >= maxiter) 
        {
            message = $"Maximum number of iterations exceeded.";
        } else 
        {
            message = "Optimization failed: result contains NaN values.";
        }

        return new OptimizeResult(
            fun: fval,
            nfev: funcalls,
            x: x,
            nit: status,
            success: success,
            message: message
        );
    }
}
