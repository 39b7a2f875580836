/*
 * Finds a minimum of a one-variable function by Brent's method. Optimize gets three points from
 * BracketOptimizer.Bracket, then alternates parabolic-interpolation and golden-section steps
 * inside a shrinking [lower, upper] interval. It stops once that interval is tight around the best
 * point, or after maxiter iterations. The results stay in fields, so GetResult returns zeros until
 * Optimize has run. The remaining classes only carry data: the optimizer's result, bracket error
 * details, and Dunnett test inputs and outputs.
 */
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace Dortetro.Analysis.MultipleComparisons;

public class OptimizeResult
{
    public double fun { get; set; }
    public int nfev { get; set; }
    public double x { get; set; }
    public int nit { get; set; }
    public bool success { get; set; }
    public string message { get; set; }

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

public class BracketException : Exception
{
    /// <summary>
    /// The seven-value tuple is stored under the key "BracketData" in Exception.Data, so a handler
    /// can read the bracket state from the exception.
    /// </summary>
    public BracketException(string message, Tuple<double, double, double, double, double, double, int> data) : base(message)
    {
        this.Data.Add("BracketData", data);
    }
}

public class Brent
{
    private static readonly ILogger _logger = LogHost.For<Brent>();
    private Func<double, double> func;

    private double[] args;

    //Relative tolerance in x
    private double tol;
    private bool fullOutput;
    private int maxiter;
    /// <summary>
    /// This is a verbosity level; only values above 2 make Optimize log a trace line per iteration.
    /// </summary>
    private int disp;

    /// <summary>
    /// This absolute floor is added to the relative tolerance so the minimum step stays positive
    /// when x is at or near 0.
    /// </summary>
    private double _mintol = 1.0e-11;
    /// <summary>
    /// This is the fraction of the larger side of the interval that a golden-section step moves.
    /// For example, with x = 0.3 in [0, 1] the step is 0.381966 * 0.7 ≈ 0.267.
    /// </summary>
    private double _cg = 0.381966;

    //stores the optimized x value
    private double xmin;
    //stores the function value at the optimized x value
    private double fval;
    //iter value
    private int iter;
    /// <summary>
    /// Set only at the end of Optimize, from a local counter that starts at the bracket call's
    /// count and adds one per evaluation in the loop.
    /// </summary>
    private int funcalls;

    public Brent(Func<double, double> func, double[] args, double tol, bool fullOutput, int maxiter, int disp)
    {
        this.func = func;
        this.args = args;
        this.tol = tol;
        this.fullOutput = fullOutput;
        this.maxiter = maxiter;
        this.disp = disp;
    }

    /// <summary>
    /// The fullOutput argument, not the field, decides the shape: true gives (xmin, fval, iter,
    /// funcalls); false gives xmin with zeros for the rest.
    /// </summary>
    public Tuple<double, double, int, int> GetResult(bool fullOutput = false)
    {
        if (fullOutput)
        {
            return Tuple.Create(xmin, fval, iter, funcalls);
        }
        else
        { return Tuple.Create(xmin, 0.0, 0, 0); }

    }

    public void Optimize()
    {
        // The arguments 0.0, 1.0, null, 110.0 and 1000 are passed as they stand. Of the returned
        // tuple, items 1 to 3 are the points, item 5 seeds the function values and item 7 is the
        // evaluation count carried forward.
        var bracketResults = Dortetro.Analysis.MultipleComparisons.DunnettBracketHelper.BracketOptimizer.Bracket(func, 0.0, 1.0, null, 110.0, 1000);

        var a = bracketResults.Item1; var b = bracketResults.Item2; var c = bracketResults.Item3; _ = bracketResults.Item4;
        var funcA = bracketResults.Item5; _ = bracketResults.Item6; var funcalls = bracketResults.Item7;
        double mintol = _mintol;
        double cg = _cg;
        // x is the best point so far, w the second best and v the previous w; the parabolic step
        // needs all three, so they start equal at b.
        double v = b;
        double w = b;
        double x = b;
        double funcV = funcA;
        double funcW = funcA;
        double funcX = funcA;
        double e = 0.0; //distance moved by step before last
        int iter = 0;
        double d, u;
        double lower, upper;

        // Orders the outer points so that lower ≤ upper, whichever side the bracket returned them
        // on.
        if (a < c)
        { lower = a; upper = c; }
        else
        {
            lower = c;
            upper = a;
        }


        for (; iter < maxiter; iter++)
        {
            double tol2;
            // For example, tol = 1e-8 and x = 2 give sa ≈ 2.001e-8 and tol2 ≈ 4.002e-8.
            double sa = tol * Math.Abs(x) + mintol;
            tol2 = 2.0 * sa;

            // |x − xmid| plus half the width is the distance from x to the farther end, so the
            // loop stops once both ends lie within tol2 of x.
            double xmid = 0.5 * (lower + upper);

            //#[>check for convergence <]
            if (Math.Abs(x - xmid) < (tol2 - 0.5 * (upper - lower)))
            {
                break;
            }
            // When the step before last was no larger than sa, a parabola is not trusted, and a
            // golden-section step goes into the larger side of the interval.
            if (Math.Abs(e) <= sa)
            {
                //#[> do a golden section step<]

                if (x >= xmid) //# # make sure x is lower bound
                {
                    e = lower - x;
                }
                else
                {
                    e = upper - x;
                }
                d = cg * e;
            }
            else
            {

                //#[> do a parabolic step<]

                double r = (x - w) * (funcX - funcV);
                // r, q and p give the vertex of the parabola through the x, w and v points as the
                // step p/q from x. The sign is moved onto p so that q ends up nonnegative.
                double q = (x - v) * (funcX - funcW);
                double p = (x - v) * q - (x - w) * r;
                q = 2.0 * (q - r);
                if (q > 0)
                {
                    p = -p;
                }
                q = Math.Abs(q);

                // r_ keeps the step before last for the acceptance test below, while e is reduced
                // to a fraction of it.
                double r_ = e;
                e = cg * e;

                //#[>
                //#  check parabolic fit:
                //#  condition 1: p / q lies between (lower - x) and (upper - x)
                //#  condition 2: abs(p / q) < abs(0.5 * r)
                //#<]
                if ((p > (q * (lower - x))) && (p < (q * (upper - x))) && (Math.Abs(p) < Math.Abs(0.5 * q * r_)))
                {
                    //#[> do parabolic interpolation step<]
                    d = p / q;
                    u = x + d;

                    // A parabolic point within tol2 of either end is replaced by a step of sa
                    // toward the midpoint, so no evaluation lands on the boundary.
                    if (((u - lower) < tol2) || ((upper - u) < tol2))
                    {
                        if ((xmid - x) >= 0)
                        {
                            d = sa;
                        }
                        else
                        {
                            d = -sa;
                        }
                    }
                }
                else
                {
                    //#[> do a golden section step<]
                    if (x >= xmid) //# # make sure x is lower bound
                    {
                        e = lower - x;
                    }
                    else
                    {
                        e = upper - x;
                    }
                    d = cg * e;
                }
            }

            //#[> calculate new output value<]

            if (Math.Abs(d) < sa)
            {
                // Steps shorter than sa are lengthened to exactly sa in the same direction, so
                // successive evaluations differ by at least the tolerance.
                if (d >= 0)
                {
                    u = x + sa;
                }
                else
                {
                    u = x - sa;
                }
            }
            else
            {
                u = x + d;
            }
            double fu = func(u);
            funcalls++;

            //#[> update a, b, v, w, and x<]
            if (fu > funcX)
            {
                // A worse point only pulls in the bound on its own side of x. It still replaces w
                // or v if it beats them or they coincide with x.
                if (u < x)
                    lower = u;
                else
                    upper = u;

                if ((fu <= funcW) || (w == x))
                {
                    v = w;
                    w = u;
                    funcV = funcW;
                    funcW = fu;
                }
                else if ((fu <= funcV) || (v == x) || (v == w))
                {
                    v = u;
                    funcV = fu;
                }
            }
            else
            {
                // A point no worse than x becomes the new x, the old x becomes the bound on u's
                // far side, and the history shifts v ← w ← x.
                if (u >= x)
                    lower = x;
                else
                    upper = x;

                v = w;
                w = x;
                x = u;
                funcV = funcW;
                funcW = funcX;
                funcX = fu;
            }

            if (disp > 2)
            {
                _logger.LogTrace("{Funcalls,12:g} {X,12:0.6g} {Fx,12:0.6g}",
                                 funcalls, x, funcX);
            }
        }

        // These values are stored whether the loop converged or ran out of iterations; nothing
        // distinguishes the two cases.
        xmin = x;
        fval = funcX;
        this.iter = iter;
        this.funcalls = funcalls;
    }

}

public class DunnettResultEntry
{
    public string ControlGroupName { get; set; }
    public string GroupName { get; set; }
    public double ControlGroupId { get; set; }
    public double GroupId { get; set; }
    public double[] ControlGroupArray { get; set; }
    public double[] GroupArray { get; set; }
    public double MeanDifference { get; set; }
    public double ConfidenceIntervalLower { get; set; }
    public double ConfidenceIntervalUpper { get; set; }
    public double TestStatistic { get; set; }
    public double PValue { get; set; }
    public bool IsSignificantlyDifferent { get; set; }

    public DunnettResultEntry()
    {
    }
}

public class DunnettsTestParameter
{
    public double alpha { get; set; } = 0.05;

    public DunnettsTestParameter()
    {
    }

    public double[][] GroupArrays { get; set; }

    public double WithinMeanSquares { get; set; }
    public double WithinDf { get; set; }

    public Dictionary<string, int> GroupIdDictionary { get; set; }
    public int ControlGroupId { get; set; }
}

public class DunnettsTestResult
{
    public DunnettsTestResult()
    {
        DunnettsResults = new List<DunnettResultEntry>();
    }

    public List<DunnettResultEntry> DunnettsResults { get; set; }
}
