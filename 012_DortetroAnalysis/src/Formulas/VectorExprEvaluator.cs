/*
 * Evaluates a parsed formula tree column by column: Evaluate dispatches on the node type and
 * recurses into child nodes, and every node yields either an array of doubles or an array of
 * nullable strings. Literals and aggregate results are repeated to ctx.RowCount. Binary operators
 * and two-argument functions pad the shorter operand with NaN, while several string functions
 * reuse a shorter argument cyclically by index modulo its length. NaN marks a missing numeric
 * value throughout, and the statistical helpers skip it. Dates travel as OLE Automation date
 * doubles. The class keeps no fields, and each random function builds its own Random per call.
 */
using Dortetro.Analysis.MathFunctionsRegistry;

namespace Dortetro.Analysis.Formulas;

/// <summary>
/// Evaluates a VectorExpr AST against an IColumnContext, producing a FormulaResult.
/// </summary>
public static class VectorExprEvaluator
{
    /// <summary>
    /// Recursive entry point used by every helper below. A literal becomes a full column by
    /// repeating its value RowCount times. A MapLiteral is only meaningful as the right side of a
    /// DotMap, so on its own it throws, as does any node type not listed.
    /// </summary>
    public static FormulaResult Evaluate(VectorExpr expr, IColumnContext ctx) => expr switch
    {
        ScalarLiteral s   => FormulaResult.Numeric(Broadcast(s.Value, ctx.RowCount)),
        StringLiteral s   => FormulaResult.Text(Broadcast(s.Value, ctx.RowCount)),
        ColumnRef r       => EvalColumnRef(r, ctx),
        BinaryOp b        => EvalBinaryOp(b, ctx),
        UnaryOp u         => EvalUnaryOp(u, ctx),
        FunctionCall f    => EvalFunction(f, ctx),
        DotMap dm         => EvalDotMap(dm, ctx),
        MapLiteral         => throw new FormulaEvalException("Map literal cannot be used standalone; use [Column].map({...})"),
        _ => throw new FormulaEvalException("Unknown expression type: " + expr.GetType().Name)
    };

    // ─── Column reference ────────────────────────────────────────────────

    private static FormulaResult EvalColumnRef(ColumnRef c, IColumnContext ctx)
    {
        // Numeric columns take precedence
        if (ctx.HasNumericColumn(c.Name))
            return FormulaResult.Numeric(ctx.GetNumericValues(c.Name));

        // A name registered as both numeric and categorical never reaches this branch; a
        // categorical column comes back as text.
        if (ctx.HasCategoricalColumn(c.Name)) 
            return FormulaResult.Text(ctx.GetCategoricalValues(c.Name));

        // An unresolved name fails the whole formula instead of producing a NaN column.
        throw new FormulaEvalException("Unknown column: [" + c.Name + "]");
    }

    // ─── Binary op (vectorized) ──────────────────────────────────────────

    private static FormulaResult EvalBinaryOp(BinaryOp b, IColumnContext ctx)
    {
        // Both sides are evaluated before the operator is examined, so errors inside either
        // operand surface first. If both results are empty, the loop below never runs and an
        // unknown operator is not reported.
        var leftResult  = Evaluate(b.Left, ctx);
        var rightResult = Evaluate(b.Right, ctx);

        // String equality operators return boolean numeric (0/1)
        if (b.Op == "==" && (leftResult.IsString || rightResult.IsString))
            return EvalStringComparison(leftResult, rightResult, ctx, equals: true);

        // Equality and inequality switch to ordinal string comparison as soon as either side is
        // text. Every other operator converts both sides with AsNumeric.
        if (b.Op == "!=" && (leftResult.IsString || rightResult.IsString))
            return EvalStringComparison(leftResult, rightResult, ctx, equals: false);

        // Numeric path
        var left  = leftResult.AsNumeric();
        var right = rightResult.AsNumeric();
        // The result takes the longer length, and the shorter side is padded with NaN rather than
        // repeated. For example, with lengths 3 and 1, rows 1 and 2 combine with NaN. Literals are
        // already broadcast to RowCount, so mixed column and literal operands normally match.
        var len   = Math.Max(left.Length, right.Length);

        var result = new double[len];
        for (int i = 0; i < len; i++)
        {
            double l = i < left.Length  ? left[i]  : double.NaN;
            double r = i < right.Length ? right[i] : double.NaN;

            // Dividing or taking modulo by zero gives NaN instead of infinity. Comparisons yield
            // 1.0 or 0.0. Because NaN fails every comparison, both "==" and "!=" give 0 when
            // either side is NaN. The 1e-15 tolerance is absolute, not relative to the magnitude
            // of the values.
            result[i] = b.Op switch
            {
                "+"  => l + r,
                "-"  => l - r,
                "*"  => l * r,
                "/"  => r != 0 ? l / r : double.NaN,
                "%"  => r != 0 ? l % r : double.NaN,
                "^"  => Math.Pow(l, r),
                ">"  => l > r  ? 1.0 : 0.0,
                "<"  => l < r  ? 1.0 : 0.0,
                ">=" => l >= r ? 1.0 : 0.0,
                "<=" => l <= r ? 1.0 : 0.0,
                "==" => Math.Abs(l - r) < 1e-15 ? 1.0 : 0.0,
                "!=" => Math.Abs(l - r) > 1e-15 ? 1.0 : 0.0,
                _    => throw new FormulaEvalException("Unknown operator: " + b.Op)
            };
        }
        return FormulaResult.Numeric(result);
    }

    private static FormulaResult EvalStringComparison(FormulaResult left, FormulaResult right, IColumnContext ctx, bool equals)
    {
        // Both sides are turned into string arrays sized with RowCount, so a numeric operand is
        // compared in its text form.
        var leftS  = left.AsStringArray(ctx.RowCount);
        var rightS = right.AsStringArray(ctx.RowCount);
        var len    = Math.Max(leftS.Length, rightS.Length);
        var result = new double[len];

        for (int i = 0; i < len; i++)
        {
            // Positions past the shorter array compare as null. string.Equals treats two nulls as
            // equal, so null against null counts as a match for "==". The comparison is ordinal
            // and therefore case-sensitive: "a" and "A" differ.
            var l = i < leftS.Length  ? leftS[i]  : null;
            var r = i < rightS.Length ? rightS[i] : null;
            var same = string.Equals(l, r, StringComparison.Ordinal);
            result[i] = (equals ? same : !same) ? 1.0 : 0.0;
        }

        return FormulaResult.Numeric(result);
    }

    // ─── Unary op ────────────────────────────────────────────────────────

    private static FormulaResult EvalUnaryOp(UnaryOp u, IColumnContext ctx)
    {
        // Negation is the only unary operator. NaN stays NaN. An empty operand skips the loop, so
        // an unknown operator then goes unreported.
        var operand = Evaluate(u.Operand, ctx).AsNumeric();
        var result  = new double[operand.Length];
        for (int i = 0; i < operand.Length; i++)
        {
            result[i] = u.Op switch
            {
                "-"  => - operand[i],
                _    => throw new FormulaEvalException("Unknown unary operator: " + u.Op)
            };
        }
        return FormulaResult.Numeric(result);
    }

    // ─── Map / dot-call ──────────────────────────────────────────────────

    private static FormulaResult EvalDotMap(DotMap dm, IColumnContext ctx)
    {
        // The source is read as strings and each value is looked up in the map's entries. Null
        // values and keys not in the map give NaN. For example, source ["a","b",null] with map
        // {a:1} gives [1,NaN,NaN].
        var source = Evaluate(dm.Source, ctx).AsStringArray(ctx.RowCount);
        var map    = dm.Map.Entries;

        var result = new double[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            if (source[i] is not null && map.TryGetValue(source[i]!, out var mapped))
                result[i] = mapped;
            else
                result[i] = double.NaN; // key not found or missing
        }
        return FormulaResult.Numeric(result);
    }

    // ─── Function call ───────────────────────────────────────────────────

    private static FormulaResult EvalFunction(FunctionCall f, IColumnContext ctx)
    {
        // Captured once and used as the fixed output length by if/where and ifelse.
        var rowCount = ctx.RowCount;
        switch (f.Name)
        {
            // ── Aggregate functions → broadcast to all rows ──────────────
            case "mean":   return AggBroadcast(f, ctx, vals => NanMean(vals));
            // Each aggregate reduces the whole argument to one NaN-skipping scalar and repeats it
            // on every row. For example, mean of [1,NaN,3] is 2, so every row holds 2.
            case "sd":     return AggBroadcast(f, ctx, vals => NanSd(vals));
            case "median": return AggBroadcast(f, ctx, vals => NanMedian(vals));
            case "sum":    return AggBroadcast(f, ctx, vals => NanSum(vals));
            // count returns how many entries are not NaN, as a double.
            case "count":  return AggBroadcast(f, ctx, vals => vals.Count(v => !double.IsNaN(v)));
            // Only the one-argument forms of min and max are aggregates. A two-argument call falls
            // through to the registry lookup in the default branch.
            case "min" when f.Args.Length == 1: return AggBroadcast(f, ctx, vals => NanMin(vals));
            case "max" when f.Args.Length == 1: return AggBroadcast(f, ctx, vals => NanMax(vals));
            case "first":    return AggBroadcast(f, ctx, NanFirst);
            case "last":     return AggBroadcast(f, ctx, NanLast);
            // These take n from the first element of the second argument; see AggBroadcast2.
            case "mean_first_n": return AggBroadcast2(f, ctx, NanMeanFirstN);
            case "mean_last_n":  return AggBroadcast2(f, ctx, NanMeanLastN);

            // ── Element-wise math ────────────────────────────────────────
            case "ln":  case "log":  return Elementwise1(f, ctx, v => v > 0 ? Math.Log(v) : double.NaN);
            // Non-positive inputs give NaN for every logarithm, including ln and log above, which
            // are both the natural logarithm.
            case "log2":  return Elementwise1(f, ctx, v => v > 0 ? Math.Log2(v) : double.NaN);
            case "log10": return Elementwise1(f, ctx, v => v > 0 ? Math.Log10(v) : double.NaN);
            case "round":
            {
                // The digit count is read from the first element of the second argument and
                // truncated to int; it defaults to 0. Math.Round uses round-half-to-even by
                // default, so round(2.5) is 2 and round(3.5) is 4. Math.Round throws for digit
                // counts outside 0 to 15.
                RequireArgs(f, 1, 2);
                var arr   = Evaluate(f.Args[0], ctx).AsNumeric();
                var digits = f.Args.Length == 2 ? (int)Evaluate(f.Args[1], ctx).AsNumeric()[0] : 0;
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++) result[i] = Math.Round(arr[i], digits);
                return FormulaResult.Numeric(result);
            }

            // ── Conditional (vectorized) ──────────────────────────────────
            case "if":  case "where":
            {
                // The output always has rowCount entries. A row takes the then value only when its
                // condition is non-zero and not NaN, so a NaN condition selects the else branch.
                // Branch arrays shorter than rowCount give NaN. For example, cond [1,0,NaN] with
                // then 5 and else 9 gives [5,9,9].
                RequireArgs(f, 3);
                var cond  = Evaluate(f.Args[0], ctx).AsNumeric();
                var then  = Evaluate(f.Args[1], ctx).AsNumeric();
                var else_ = Evaluate(f.Args[2], ctx).AsNumeric();
                var result = new double[rowCount];
                for (int i = 0; i < rowCount; i++)
                    result[i] = (i < cond.Length && cond[i] != 0 && !double.IsNaN(cond[i]))
                        ? (i < then.Length  ? then[i]  : double.NaN)
                        : (i < else_.Length ? else_[i] : double.NaN);
                return FormulaResult.Numeric(result);
            }

            case "ifelse":
            {
                // This is the text counterpart of if: both branches are converted to strings. Each
                // row is indexed directly, so it relies on AsStringArray(rowCount) returning at
                // least rowCount entries.
                RequireArgs(f, 3);
                var cond  = Evaluate(f.Args[0], ctx).AsNumeric();
                var then  = Evaluate(f.Args[1], ctx);
                var else_ = Evaluate(f.Args[2], ctx);
                var thenS  = then.AsStringArray(rowCount);
                var elseS  = else_.AsStringArray(rowCount);
                var result = new string?[rowCount];
                for (int i = 0; i < rowCount; i++)
                    result[i] = (i < cond.Length && cond[i] != 0 && !double.IsNaN(cond[i]))
                        ? thenS[i] : elseS[i];
                return FormulaResult.Text(result);
            }

            // ── Null / NaN checks ────────────────────────────────────────
            case "isnull": case "isnan":
            {
                // isnull and isnan behave identically: they test for NaN after numeric conversion
                // and return 1.0 or 0.0.
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    result[i] = double.IsNaN(arr[i]) ? 1.0 : 0.0;
                return FormulaResult.Numeric(result);
            }

            case "coalesce":
            {
                // The output length follows the first argument. Where the first argument is NaN,
                // the second is used, or NaN if the second is shorter.
                RequireArgs(f, 2);
                var a = Evaluate(f.Args[0], ctx).AsNumeric();
                var b = Evaluate(f.Args[1], ctx).AsNumeric();
                var r = new double[a.Length];
                for (int i = 0; i < a.Length; i++)
                    r[i] = double.IsNaN(a[i]) ? (i < b.Length ? b[i] : double.NaN) : a[i];
                return FormulaResult.Numeric(r);
            }

            // ── Statistical transforms ────────────────────────────────────
            case "rank":
            {
                // Ties share their average rank, and NaN stays NaN; see ComputeRank.
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                return FormulaResult.Numeric(ComputeRank(arr));
            }
            case "zscore":
            {
                // This uses the sample standard deviation. A zero or NaN deviation makes every row
                // NaN, because s > 0 fails for both. For example, [1,2,3] has mean 2 and sd 1,
                // giving [-1,0,1].
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                var m      = NanMean(arr);
                var s      = NanSd(arr);
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++) result[i] = s > 0 ? (arr[i] - m) / s : double.NaN;
                return FormulaResult.Numeric(result);
            }
            case "lag":
            {
                // The offset defaults to 1 and is truncated from the first element of the second
                // argument. Rows whose source index falls outside the array become NaN. [10,20,30]
                // with offset 1 gives [NaN,10,20]. A negative offset looks ahead: offset -1 gives
                // [20,30,NaN].
                RequireArgs(f, 1, 2);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                var offset = f.Args.Length == 2 ? (int)Evaluate(f.Args[1], ctx).AsNumeric()[0] : 1;
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    result[i] = (i - offset >= 0 && i - offset < arr.Length) ? arr[i - offset] : double.NaN;
                return FormulaResult.Numeric(result);
            }
            case "cumsum":
            {
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                var result = new double[arr.Length];
                var sum    = 0.0;
                // NaN entries add nothing, but the row still receives the running total. For
                // example, [1,NaN,2] gives [1,1,3].
                for (int i = 0; i < arr.Length; i++) { if (!double.IsNaN(arr[i])) sum += arr[i]; result[i] = sum; }
                return FormulaResult.Numeric(result);
            }
            case "diff":
            {
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                var result = new double[arr.Length];
                // Row 0 has no predecessor, so it is NaN. Any NaN input makes both its own
                // difference and the next one NaN.
                if (result.Length > 0) result[0] = double.NaN;
                for (int i = 1; i < arr.Length; i++) result[i] = arr[i] - arr[i - 1];
                return FormulaResult.Numeric(result);
            }
            case "minmax":
            {
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                // This rescales values to the range 0 to 1 using the NaN-skipping min and max.
                // [2,4,6] gives [0,0.5,1]. A constant column maps to 0. An all-NaN column stays
                // NaN.
                var mn     = NanMin(arr);
                var range  = NanMax(arr) - mn;
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    result[i] = double.IsNaN(arr[i]) ? double.NaN : range == 0 ? 0 : (arr[i] - mn) / range;
                return FormulaResult.Numeric(result);
            }
            case "percent":
            {
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
                // This uses the same min-max scaling as minmax, multiplied by 100. [2,4,6] gives
                // [0,50,100].
                var mn     = NanMin(arr);
                var range  = NanMax(arr) - mn;
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    result[i] = double.IsNaN(arr[i]) ? double.NaN : range == 0 ? 0 : 100.0 * (arr[i] - mn) / range;
                return FormulaResult.Numeric(result);
            }
            case "scale":
            {
                RequireArgs(f, 3);
                var arr = Evaluate(f.Args[0], ctx).AsNumeric();
                // lo and hi come from the first element of their arguments. Values are mapped
                // linearly from the data's min and max onto lo to hi. [2,4,6] with lo 0 and hi 10
                // gives [0,5,10]. A constant column maps every row to lo.
                var lo  = Evaluate(f.Args[1], ctx).AsNumeric()[0];
                var hi  = Evaluate(f.Args[2], ctx).AsNumeric()[0];
                var mn  = NanMin(arr);
                var range = NanMax(arr) - mn;
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    result[i] = double.IsNaN(arr[i]) ? double.NaN
                        : range == 0 ? lo : lo + (hi - lo) * (arr[i] - mn) / range;
                return FormulaResult.Numeric(result);
            }
            case "clip": case "clamp":
            {
                RequireArgs(f, 3);
                var arr  = Evaluate(f.Args[0], ctx).AsNumeric();
                var lo   = Evaluate(f.Args[1], ctx).AsNumeric()[0];
                var hi   = Evaluate(f.Args[2], ctx).AsNumeric()[0];
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                    result[i] = double.IsNaN(arr[i]) ? double.NaN : Math.Min(hi, Math.Max(lo, arr[i]));
                return FormulaResult.Numeric(result);
            }

            // ── String functions ─────────────────────────────────────────
            case "upper":    return StringElementwise1(f, ctx, s => s?.ToUpperInvariant());
            // Case changes use the invariant culture. Null stays null through upper, lower and
            // trim.
            case "lower":    return StringElementwise1(f, ctx, s => s?.ToLowerInvariant());
            case "trim":     return StringElementwise1(f, ctx, s => s?.Trim());
            case "length": case "len":
            {
                // Null gives NaN. Length counts UTF-16 code units.
                RequireArgs(f, 1);
                var arr    = Evaluate(f.Args[0], ctx).AsStringArray(ctx.RowCount);
                var result = new double[arr.Length];
                for (int i = 0; i < arr.Length; i++) result[i] = arr[i]?.Length ?? double.NaN;
                return FormulaResult.Numeric(result);
            }
            case "substr": case "substring":
            {
                RequireArgs(f, 2, 3);
                var strsResult = Evaluate(f.Args[0], ctx);
                var strs  = strsResult.AsStringArray(ctx.RowCount);
                var stArr = Evaluate(f.Args[1], ctx).AsNumeric();
                var lenArr = f.Args.Length == 3 ? Evaluate(f.Args[2], ctx).AsNumeric() : null;
                var n = strs.Length;
                var result = new string?[n];
                for (int i = 0; i < n; i++)
                {
                    if (strs[i] is null) { result[i] = null; continue; }
                    // The start is zero-based and clamped to 0 through the string length. The
                    // optional length is clamped to the characters remaining. Both arrays are
                    // reused cyclically by row. "hello" with start 1 and length 3 gives "ell". A
                    // start of 10 gives "". A negative start is treated as 0.
                    var s  = Math.Max(0, Math.Min(strs[i]!.Length, (int)stArr[i % stArr.Length]));
                    var avail = strs[i]!.Length - s;
                    var sl = lenArr is not null ? Math.Max(0, Math.Min(avail, (int)lenArr[i % lenArr.Length])) : avail;
                    result[i] = strs[i]!.Substring(s, sl);
                }
                return FormulaResult.Text(result);
            }
            case "concat":
            {
                // The output has RowCount entries. Each argument is reused cyclically and null
                // parts become empty strings, so the result is never null. concat([A],"-",[B])
                // gives "x-y" for the row values x and y.
                if (f.Args.Length == 0) throw new FormulaEvalException("concat() requires at least 1 argument");
                var argArrays = new string?[f.Args.Length][];
                for (int a = 0; a < f.Args.Length; a++)
                    argArrays[a] = Evaluate(f.Args[a], ctx).AsStringArray(ctx.RowCount);
                var n = ctx.RowCount;
                var result = new string?[n];
                for (int i = 0; i < n; i++)
                {
                    var sb = new System.Text.StringBuilder();
                    for (int a = 0; a < argArrays.Length; a++)
                        sb.Append(argArrays[a][i % argArrays[a].Length] ?? "");
                    result[i] = sb.ToString();
                }
                return FormulaResult.Text(result);
            }
            case "replace":
            {
                RequireArgs(f, 3);
                var strs    = Evaluate(f.Args[0], ctx).AsStringArray(ctx.RowCount);
                var olds    = Evaluate(f.Args[1], ctx).AsStringArray(ctx.RowCount);
                var news    = Evaluate(f.Args[2], ctx).AsStringArray(ctx.RowCount);
                var n       = strs.Length;
                var result  = new string?[n];
                for (int i = 0; i < n; i++)
                {
                    var old = olds[i % olds.Length];
                    // string.Replace throws on an empty search value, so a null or empty search
                    // leaves the string unchanged. A null replacement deletes the matches.
                    // Matching is ordinal.
                    result[i] = strs[i] is null || string.IsNullOrEmpty(old) ? strs[i]
                               : strs[i]!.Replace(old, news[i % news.Length] ?? "");
                }
                return FormulaResult.Text(result);
            }
            case "contains": case "startswith": case "endswith":
            {
                RequireArgs(f, 2);
                var strs   = Evaluate(f.Args[0], ctx).AsStringArray(ctx.RowCount);
                var needles = Evaluate(f.Args[1], ctx).AsStringArray(ctx.RowCount);
                var n      = strs.Length;
                var result = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // A null string or null needle gives 0. Otherwise the ordinal test chosen by
                    // the function name yields 1.0 or 0.0.
                    if (strs[i] is null || needles[i % needles.Length] is null) { result[i] = 0; continue; }
                    var s = strs[i]!; var nd = needles[i % needles.Length]!;
                    result[i] = (f.Name switch
                    {
                        "contains"   => s.Contains(nd, StringComparison.Ordinal),
                        "startswith" => s.StartsWith(nd, StringComparison.Ordinal),
                        "endswith"   => s.EndsWith(nd, StringComparison.Ordinal),
                        _ => false
                    }) ? 1.0 : 0.0;
                }
                return FormulaResult.Numeric(result);
            }

            // ── Date/time ─────────────────────────────────────────────────
            case "parse_date":
            {
                RequireArgs(f, 1, 2);
                // With a format, each row parses exactly against its cyclically reused format in
                // the invariant culture. Without a format, the invariant culture is tried first
                // and then the current culture. Blank or unparseable text gives NaN. Success
                // stores the OLE Automation date number, whose fractional part is the time of day.
                var strs    = Evaluate(f.Args[0], ctx).AsStringArray(ctx.RowCount);
                var fmt     = f.Args.Length == 2 ? Evaluate(f.Args[1], ctx).AsStringArray(ctx.RowCount) : null;
                var n       = strs.Length;
                var accum   = new double[n];
                for (int i = 0; i < n; i++)
                {
                    var s = strs[i];
                    if (string.IsNullOrWhiteSpace(s)) { accum[i] = double.NaN; continue; }
                    var parsed = fmt is not null
                        ? DateTime.TryParseExact(s.Trim(), fmt[i % fmt.Length], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var dt)
                        : DateTime.TryParse(s.Trim(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt)
                          || DateTime.TryParse(s.Trim(), System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AssumeLocal, out dt);
                    accum[i] = parsed ? dt.ToOADate() : double.NaN;
                }
                return FormulaResult.Numeric(accum);
            }
            case "format_date":
            {
                RequireArgs(f, 2);
                var dates    = Evaluate(f.Args[0], ctx).AsNumeric();
                // NaN dates give "". The formats are reused cyclically. FromOADate throws for
                // out-of-range numbers and ToString throws on invalid formats, and both cases are
                // caught and give "".
                var fmts     = Evaluate(f.Args[1], ctx).AsStringArray(ctx.RowCount);
                var n        = dates.Length;
                var result   = new string?[n];
                for (int i = 0; i < n; i++)
                {
                    if (double.IsNaN(dates[i])) { result[i] = ""; continue; }
                    try { result[i] = DateTime.FromOADate(dates[i]).ToString(fmts[i % fmts.Length], System.Globalization.CultureInfo.InvariantCulture); }
                    catch { result[i] = ""; }
                }
                return FormulaResult.Text(result);
            }
            case "year":    return DatePart(f, ctx, dt => dt.Year);
            case "month":   return DatePart(f, ctx, dt => dt.Month);
            case "day":     return DatePart(f, ctx, dt => dt.Day);
            case "hour":    return DatePart(f, ctx, dt => dt.Hour);
            case "minute":  return DatePart(f, ctx, dt => dt.Minute);
            case "second":  return DatePart(f, ctx, dt => dt.Second);
            // DayOfWeek numbers Sunday as 0 through Saturday as 6.
            case "weekday": return DatePart(f, ctx, dt => (int)dt.DayOfWeek);
            case "now":
            {
                RequireArgs(f, 0);
                // The local clock is read once, so every row carries the identical timestamp.
                var now = DateTime.Now;
                return FormulaResult.Numeric(Broadcast(now.ToOADate(), ctx.RowCount));
            }
            case "today":
            {
                RequireArgs(f, 0);
                // Today's local midnight, so the value has no fractional part.
                var today = DateTime.Today;
                return FormulaResult.Numeric(Broadcast(today.ToOADate(), ctx.RowCount));
            }

            // ── Random ───────────────────────────────────────────────────
            case "rand": case "random":
            {
                // An optional seed, truncated from the first element, makes the sequence
                // repeatable. Without it every evaluation draws fresh values. Each row gets a
                // value in [0,1).
                RequireArgs(f, 0, 1);
                var rng   = f.Args.Length == 1
                    ? new Random((int)Evaluate(f.Args[0], ctx).AsNumeric()[0])
                    : new Random();
                var n     = ctx.RowCount;
                var result = new double[n];
                for (int i = 0; i < n; i++) result[i] = rng.NextDouble();
                return FormulaResult.Numeric(result);
            }
            case "randint":
            {
                RequireArgs(f, 2);
                var lo  = (int)Evaluate(f.Args[0], ctx).AsNumeric()[0];
                var hi  = (int)Evaluate(f.Args[1], ctx).AsNumeric()[0];
                // Reversed bounds are swapped. Random.Next excludes its upper bound, so hi + 1
                // makes both ends inclusive: randint(1,6) draws from 1 to 6.
                if (hi < lo) (lo, hi) = (hi, lo);
                var rng = new Random();
                var n   = ctx.RowCount;
                var result = new double[n];
                for (int i = 0; i < n; i++) result[i] = rng.Next(lo, hi + 1);
                return FormulaResult.Numeric(result);
            }
            case "randn":
            {
                // Box-Muller transform
                RequireArgs(f, 0);
                var rng  = new Random();
                var n    = ctx.RowCount;
                var result = new double[n];
                for (int i = 0; i < n; i++)
                {
                    // NextDouble lies in [0,1), so 1 - NextDouble lies in (0,1] and Math.Log never
                    // receives zero. The cosine branch gives one standard normal draw per row.
                    var u1 = 1.0 - rng.NextDouble();
                    var u2 = 1.0 - rng.NextDouble();
                    result[i] = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
                }
                return FormulaResult.Numeric(result);
            }

            default:
            {
                // Only registry entries with arity 1 or 2 and a matching argument count are
                // dispatched. Any other arity or mismatch is reported as an unknown function.
                var def = MathFunctions.Find(f.Name);
                if (def is not null && def.Arity == f.Args.Length)
                {
                    if (def.Arity == 1) return Elementwise1(f, ctx, def.EvalUnary);
                    if (def.Arity == 2) return Elementwise2(f, ctx, def.EvalBinary);
                }
                throw new FormulaEvalException("Unknown function: " + f.Name + "()");
            }
        }
    }

    // ─── String element-wise helper ───────────────────────────────────────

    private static FormulaResult StringElementwise1(FunctionCall f, IColumnContext ctx, Func<string?, string?> fn)
    {
        // Runs a nullable string transform on each row of the single argument converted to text.
        RequireArgs(f, 1);
        var arr    = Evaluate(f.Args[0], ctx).AsStringArray(ctx.RowCount);
        var result = new string?[arr.Length];
        for (int i = 0; i < arr.Length; i++) result[i] = fn(arr[i]);
        return FormulaResult.Text(result);
    }

    // ─── Date-part helper ─────────────────────────────────────────────────

    private static FormulaResult DatePart(FunctionCall f, IColumnContext ctx, Func<DateTime, int> part)
    {
        // The fractional part of the number is the time of day, so for example 1.5 yields hour 12.
        // NaN inputs and values FromOADate rejects become NaN instead of failing the formula.
        RequireArgs(f, 1);
        var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
        var result = new double[arr.Length];
        for (int i = 0; i < arr.Length; i++)
        {
            if (double.IsNaN(arr[i])) { result[i] = double.NaN; continue; }
            try { result[i] = part(DateTime.FromOADate(arr[i])); }
            catch { result[i] = double.NaN; }
        }
        return FormulaResult.Numeric(result);
    }

    // ─── Aggregate helpers ───────────────────────────────────────────────

    private static FormulaResult AggBroadcast(FunctionCall f, IColumnContext ctx, Func<double[], double> agg)
    {
        // The argument's own length is ignored for the output, which always has RowCount entries.
        RequireArgs(f, 1);
        var arg    = Evaluate(f.Args[0], ctx);
        var arr    = arg.AsNumeric();
        var scalar = agg(arr);
        return FormulaResult.Numeric(Broadcast(scalar, ctx.RowCount));
    }

    private static FormulaResult AggBroadcast2(FunctionCall f, IColumnContext ctx, Func<double[], int, double> agg)
    {
        RequireArgs(f, 2);
        var arr  = Evaluate(f.Args[0], ctx).AsNumeric();
        var n    = Evaluate(f.Args[1], ctx).AsNumeric();
        // n is truncated from the first element of the second argument, so 2.9 becomes 2. An empty
        // or NaN value becomes 0, which the first-n and last-n helpers turn into NaN.
        int len  = n.Length > 0 && !double.IsNaN(n[0]) ? (int)n[0] : 0;
        return FormulaResult.Numeric(Broadcast(agg(arr, len), ctx.RowCount));
    }

    private static FormulaResult Elementwise1(FunctionCall f, IColumnContext ctx, Func<double, double> fn)
    {
        RequireArgs(f, 1);
        var arr    = Evaluate(f.Args[0], ctx).AsNumeric();
        var result = new double[arr.Length];
        for (int i = 0; i < arr.Length; i++) result[i] = fn(arr[i]);
        return FormulaResult.Numeric(result);
    }

    private static FormulaResult Elementwise2(FunctionCall f, IColumnContext ctx, Func<double, double, double> fn)
    {
        // Like the binary operator path: the result takes the longer length, and missing positions
        // reach fn as NaN.
        RequireArgs(f, 2);
        var a      = Evaluate(f.Args[0], ctx).AsNumeric();
        var b      = Evaluate(f.Args[1], ctx).AsNumeric();
        var len    = Math.Max(a.Length, b.Length);
        var result = new double[len];
        for (int i = 0; i < len; i++)
            result[i] = fn(i < a.Length ? a[i] : double.NaN, i < b.Length ? b[i] : double.NaN);
        return FormulaResult.Numeric(result);
    }

    private static void RequireArgs(FunctionCall f, int exact)
    {
        // The count must match exactly.
        if (f.Args.Length != exact)
            throw new FormulaEvalException($"{f.Name}() requires {exact} argument(s), got {f.Args.Length}");
    }

    private static void RequireArgs(FunctionCall f, int min, int max)
    {
        // Both bounds are inclusive.
        if (f.Args.Length < min || f.Args.Length > max)
            throw new FormulaEvalException($"{f.Name}() requires {min}-{max} argument(s), got {f.Args.Length}");
    }

    // ─── Statistical helpers ─────────────────────────────────────────────

    private static double[] Broadcast(double value, int n)
    {
        // Repeats a scalar into a full column. RowCount 0 gives an empty array.
        var arr = new double[n];
        Array.Fill(arr, value);
        return arr;
    }

    private static string[] Broadcast(string value, int n)
    {
        // The text counterpart of the numeric broadcast, used for string literals.
        var arr = new string[n];
        Array.Fill(arr, value);
        return arr;
    }

    private static double NanMean(double[] vals)
    {
        // Empty input or all-NaN input gives NaN instead of dividing by zero.
        var sum = 0.0; int count = 0;
        foreach (var v in vals) if (!double.IsNaN(v)) { sum += v; count++; }
        return count > 0 ? sum / count : double.NaN;
    }

    private static double NanSd(double[] vals)
    {
        // This is the sample deviation with an n - 1 divisor, so fewer than two valid values give
        // NaN. [1,2,3] gives sqrt(2/2) = 1.
        var mean = NanMean(vals);
        if (double.IsNaN(mean)) return double.NaN;
        var sumSq = 0.0; int count = 0;
        foreach (var v in vals) if (!double.IsNaN(v)) { sumSq += (v - mean) * (v - mean); count++; }
        return count > 1 ? Math.Sqrt(sumSq / (count - 1)) : double.NaN;
    }

    private static double NanMedian(double[] vals)
    {
        // Sorts a copy of the non-NaN values. [4,1,NaN,3,2] sorts to [1,2,3,4]; the count is even,
        // so the median is (2+3)/2 = 2.5.
        var sorted = vals.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToArray();
        if (sorted.Length == 0) return double.NaN;
        int mid = sorted.Length / 2;
        return sorted.Length % 2 == 0 ? (sorted[mid - 1] + sorted[mid]) / 2 : sorted[mid];
    }

    private static double NanSum(double[] vals)
    {
        // Unlike the mean, an empty or all-NaN input sums to 0.
        var sum = 0.0;
        foreach (var v in vals) if (!double.IsNaN(v)) sum += v;
        return sum;
    }

    private static double NanMin(double[] vals)
    {
        // The infinite sentinel means all-NaN or empty input returns NaN.
        double min = double.PositiveInfinity;
        foreach (var v in vals) if (!double.IsNaN(v) && v < min) min = v;
        return double.IsPositiveInfinity(min) ? double.NaN : min;
    }

    private static double NanMax(double[] vals)
    {
        // Mirrors NanMin, using a negative-infinity sentinel.
        double max = double.NegativeInfinity;
        foreach (var v in vals) if (!double.IsNaN(v) && v > max) max = v;
        return double.IsNegativeInfinity(max) ? double.NaN : max;
    }

    private static double NanFirst(double[] vals)
    {
        // Returns the earliest non-NaN value, or NaN if there is none.
        for (int i = 0; i < vals.Length; i++) if (!double.IsNaN(vals[i])) return vals[i];
        return double.NaN;
    }

    private static double NanLast(double[] vals)
    {
        // Scans backwards for the latest non-NaN value.
        for (int i = vals.Length - 1; i >= 0; i--) if (!double.IsNaN(vals[i])) return vals[i];
        return double.NaN;
    }

    private static double NanMeanFirstN(double[] vals, int n)
    {
        // Averages the first n non-NaN values in order. If fewer exist, it averages those.
        // [NaN,2,4,6] with n 2 gives (2+4)/2 = 3.
        if (n <= 0) return double.NaN;
        var sum = 0.0; int count = 0;
        for (int i = 0; i < vals.Length && count < n; i++)
            if (!double.IsNaN(vals[i])) { sum += vals[i]; count++; }
        return count > 0 ? sum / count : double.NaN;
    }

    private static double NanMeanLastN(double[] vals, int n)
    {
        // The same as NanMeanFirstN but scanning from the end: [2,4,6,NaN] with n 2 gives (4+6)/2
        // = 5.
        if (n <= 0) return double.NaN;
        var sum = 0.0; int count = 0;
        for (int i = vals.Length - 1; i >= 0 && count < n; i--)
            if (!double.IsNaN(vals[i])) { sum += vals[i]; count++; }
        return count > 0 ? sum / count : double.NaN;
    }

    private static double[] ComputeRank(double[] vals)
    {
        var n      = vals.Length;
        var ranks  = new double[n];
        // Produces row indices ordered by value with NaN rows excluded. avgRank is the 1-based
        // rank of the next group.
        var sorted = Enumerable.Range(0, n).Where(i => !double.IsNaN(vals[i])).OrderBy(i => vals[i]).ToArray();
        var avgRank = 1;
        for (int i = 0; i < sorted.Length; i++)
        {
            // Extends the tie group while values are within 1e-15 of the group's first value.
            int j = i;
            while (j < sorted.Length && Math.Abs(vals[sorted[j]] - vals[sorted[i]]) < 1e-15) j++;
            // The group gets the mean of the ranks it spans. For [10,20,20,NaN,5], the order is 5,
            // 10, 20, 20; the twin 20s span ranks 3 and 4, so (3+3+2-1)/2 = 3.5. The result is
            // [2,3.5,3.5,NaN,1].
            var avg = (avgRank + avgRank + (j - i) - 1) / 2.0;
            for (int k = i; k < j; k++) ranks[sorted[k]] = avg;
            avgRank += j - i;
            // Jumps to the group's last index so the loop increment lands on the next group.
            i = j - 1;
        }
        // NaN rows were never ranked and still hold 0, so they are reset to NaN here.
        for (int i = 0; i < n; i++) if (double.IsNaN(vals[i])) ranks[i] = double.NaN;
        return ranks;
    }
}
