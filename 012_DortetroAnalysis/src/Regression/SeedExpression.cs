using System;
using System.Globalization;
using System.Linq;

namespace Dortetro.Analysis.Regression;

/// <summary>
/// Evaluator for seed expressions: small arithmetic formulas over landmarks of
/// a data series. Supported primitives are TROUGH and CREST (minimum and
/// maximum of y), ONSET and REACH (minimum and maximum of x), PIVOT (midpoint
/// of the x range), MIDCROSS, PEAKAT and DIPAT (x at the maximum and minimum
/// of y), ONSETY and REACHY (y at the minimum and maximum of x), STRATA (mean
/// of the strata values) and ANCHOR. The functions POLARITY, COLOG and
/// CENTROID take one argument. LATTICE is not supported; an expression using
/// it, or any malformed or non-finite expression, reports no match.
/// </summary>
public static class SeedExpression
{
    public readonly struct EvalResult
    {
        public bool Ok { get; }
        public double Value { get; }

        private EvalResult(bool ok, double value) { Ok = ok; Value = value; }

        /// <summary>
        /// Infinite or NaN results, such as from division by zero, count as failures.
        /// </summary>
        public static EvalResult From(double v) =>
            double.IsFinite(v) ? new EvalResult(true, v) : Fail;

        public static readonly EvalResult Fail = new(false, double.NaN);
    }

    public static EvalResult Evaluate(string? expression, double[] x, double[] y,
        double[] strata, double anchor)
    {
        // Empty series are rejected here, since Min, Max and the index lookups in the primitives
        // require at least one sample.
        if (string.IsNullOrWhiteSpace(expression) || x == null || y == null
            || x.Length == 0 || y.Length == 0)
            return EvalResult.Fail;
        try
        {
            // A null strata array turns into an empty one, so STRATA reports no match rather than
            // throwing.
            var ctx = new Ctx(x, y, strata ?? Array.Empty<double>(), anchor);
            var tok = Tokenize(expression);
            int p = 0;
            double v = ParseExpr(tok, ref p, ctx);
            // Tokens left after a full expression, such as "1 2", make the whole input fail.
            if (p != tok.Count) return EvalResult.Fail;
            return EvalResult.From(v);
        }
        catch
        {
            // Every parse or evaluation error, LATTICE included, turns into a failure result.
            return EvalResult.Fail;
        }
    }

    private sealed class Ctx
    {
        public readonly double[] X;
        public readonly double[] Y;
        public readonly double[] Strata;
        public readonly double Anchor;

        public Ctx(double[] x, double[] y, double[] strata, double anchor)
        {
            X = x; Y = y; Strata = strata; Anchor = anchor;
        }
    }

    // -- tokeniser -------------------------------------------------------
    // numbers (incl. e notation), identifiers, parentheses and the four
    // arithmetic operators; whitespace and any other character are skipped.
    private static System.Collections.Generic.List<string> Tokenize(string s)
    {
        var list = new System.Collections.Generic.List<string>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '(' || c == ')' || c == '+' || c == '-'
                || c == '*' || c == '/')
            {
                list.Add(c.ToString());
                i++;
                continue;
            }
            // The number scan also takes extra dots and stray e's; such tokens fail TryParse and
            // then fail as unknown identifiers.
            if (char.IsDigit(c) || c == '.')
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.'
                       || s[i] == 'e' || s[i] == 'E'
                       || ((s[i] == '+' || s[i] == '-') && (i > start
                           && (s[i-1] == 'e' || s[i-1] == 'E'))))) i++;
                list.Add(s.Substring(start, i - start));
                continue;
            }
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_')) i++;
                list.Add(s.Substring(start, i - start));
                continue;
            }
            // Other characters are dropped silently, so "2$3" is read as the single number 23.
            i++;
        }
        return list;
    }

    // -- recursive descent parser: expr := term | expr (+|-) term ; term := factor | term (*|/) factor ;
    // factor := '-' factor | '(' expr ')' | NUMBER | IDENT '(' expr ')' | IDENT.

    private static double ParseExpr(System.Collections.Generic.List<string> t, ref int p, Ctx ctx)
    {
        double v = ParseTerm(t, ref p, ctx);
        while (p < t.Count && (t[p] == "+" || t[p] == "-"))
        {
            string op = t[p++];
            double rhs = ParseTerm(t, ref p, ctx);
            v = op == "+" ? v + rhs : v - rhs;
        }
        return v;
    }

    private static double ParseTerm(System.Collections.Generic.List<string> t, ref int p, Ctx ctx)
    {
        double v = ParseFactor(t, ref p, ctx);
        while (p < t.Count && (t[p] == "*" || t[p] == "/"))
        {
            string op = t[p++];
            double rhs = ParseFactor(t, ref p, ctx);
            v = op == "*" ? v * rhs : v / rhs;
        }
        return v;
    }

    private static double ParseFactor(System.Collections.Generic.List<string> t, ref int p, Ctx ctx)
    {
        if (p >= t.Count) throw new FormatException("unexpected end");
        string tok = t[p];
        // Unary minus recurses, so "--2" evaluates to 2, and it binds tighter than * and /.
        if (tok == "-") { p++; return -ParseFactor(t, ref p, ctx); }
        if (tok == "(")
        {
            p++;
            double v = ParseExpr(t, ref p, ctx);
            if (p >= t.Count || t[p] != ")") throw new FormatException("missing )");
            p++;
            return v;
        }
        if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double num))
        {
            p++; return num;
        }

        // identifier — possibly a function call, possibly a bare primitive
        p++;
        // Names are matched case-insensitively.
        string id = tok.ToUpperInvariant();
        if (p < t.Count && t[p] == "(")
        {
            p++;
            double arg = ParseExpr(t, ref p, ctx);
            if (p >= t.Count || t[p] != ")") throw new FormatException("missing )");
            p++;
            return ApplyFunc(id, arg);
        }
        // An identifier followed by "(" is always read as a function, so a primitive such as CREST
        // cannot be followed by a parenthesis.
        return Primitive(id, ctx);
    }

    private static double ApplyFunc(string name, double arg) => name switch
    {
        "POLARITY" => arg < 0 ? -1 : 1,
        "COLOG" => arg > 0 ? -Math.Log10(arg) : throw new FormatException("COLOG of non-positive"),
        "CENTROID" => arg,
        _ => throw new FormatException("unknown function " + name),
    };

    private static double Primitive(string id, Ctx c) => id switch
    {
        "TROUGH"    => c.Y.Min(),
        "CREST"     => c.Y.Max(),
        "ONSET"     => c.X.Min(),
        "REACH"     => c.X.Max(),
        "PIVOT"     => (c.X.Min() + c.X.Max()) / 2,
        "MIDCROSS"  => XAtMidResponse(c.X, c.Y),
        "PEAKAT"    => c.X[ArgMax(c.Y)],
        "DIPAT"     => c.X[ArgMin(c.Y)],
        "ONSETY"    => c.Y[ArgMin(c.X)],
        "REACHY"    => c.Y[ArgMax(c.X)],
        "STRATA"    => c.Strata.Length > 0 ? c.Strata.Average() : throw new FormatException("no strata"),
        "ANCHOR"    => c.Anchor,
        "LATTICE"   => throw new UnsupportedExpressionException(),
        _ => throw new FormatException("unknown primitive " + id),
    };

    private static int ArgMax(double[] a)
    {
        int k = 0;
        // The strict comparison skips NaN entries and keeps the earlier index on ties.
        for (int j = 1; j < a.Length; j++) if (a[j] > a[k]) k = j;
        return k;
    }

    private static int ArgMin(double[] a)
    {
        int k = 0;
        for (int j = 1; j < a.Length; j++) if (a[j] < a[k]) k = j;
        return k;
    }

    /// <summary>
    /// MIDCROSS: the abscissa at which the response crosses the midpoint of its
    /// range, the first crossing in x. Falls back to the sample nearest the
    /// midpoint when no crossing is found.
    /// </summary>
    private static double XAtMidResponse(double[] x, double[] y)
    {
        double mid = (y.Min() + y.Max()) / 2;
        var order = Enumerable.Range(0, x.Length).OrderBy(i => x[i]).ToArray();
        for (int k = 1; k < order.Length; k++)
        {
            int a = order[k - 1], b = order[k];
            double ya = y[a], yb = y[b];
            // A product ≤ 0 means the two neighbours in x straddle or touch the midpoint; equal y
            // values are skipped to avoid dividing by zero.
            if ((ya - mid) * (yb - mid) <= 0 && ya != yb)
            {
                double t = (mid - ya) / (yb - ya);
                // Linear interpolation: for example, x 0→2 with y 0→4 and a midpoint of 1 gives t
                // = 0.25 and x = 0.5.
                return x[a] + t * (x[b] - x[a]);
            }
        }
        // This fallback can only run when no adjacent pair crosses, such as with a single sample.
        int nearest = 0; double best = double.MaxValue;
        // Only indices valid in both arrays are safe here; the crossing search above likewise
        // reads y at indices drawn from x.
        for (int i = 0; i < x.Length; i++)
        {
            double d = Math.Abs(y[i] - mid);
            if (d < best) { best = d; nearest = i; }
        }
        return x[nearest];
    }

    private sealed class UnsupportedExpressionException : Exception { }
}
