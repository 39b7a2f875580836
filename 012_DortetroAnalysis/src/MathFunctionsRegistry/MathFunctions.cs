/*
 * Maps function names and aliases to definitions that pair a plain double evaluator with an
 * optional AutoDiff term builder. The registry is built once, when the class is first used, and
 * its keys ignore case. Callers look a name up with Find and get null when the name is unknown.
 * Entries with a null builder, such as ceil, floor, sign, atan2, min and max, can be evaluated but
 * have no derivative term.
 */
namespace Dortetro.Analysis.MathFunctionsRegistry;

using AutoDiff;

public static class MathFunctions
{
    /// <summary>
    /// Every alias is its own key, so one definition can sit under several keys, for example both
    /// "log" and "ln".
    /// </summary>
    private static readonly Dictionary<string, MathFunctionDef> _byName = BuildRegistry();

    /// <summary>
    /// Returns null for an unknown name, and a null name throws in ToLowerInvariant.
    /// </summary>
    public static MathFunctionDef Find(string name)
        => _byName.TryGetValue(name.ToLowerInvariant(), out var fn) ? fn : null;

    /// <summary>
    /// Distinct collapses the repeated values that aliases produce, so log is listed once despite
    /// having two keys. A new list is built on every read.
    /// </summary>
    public static IReadOnlyCollection<MathFunctionDef> All => _byName.Values.Distinct().ToList();

    /// <summary>
    /// Holds every alias, not only the canonical names.
    /// </summary>
    public static IReadOnlySet<string> SupportedNames => _byName.Keys.ToHashSet();

    private static Dictionary<string, MathFunctionDef> BuildRegistry()
    {
        // Base-10 and base-2 logs are built from the natural log by change of base, for example
        // log10(100) = ln 100 × (1/ln 10) ≈ 4.605 × 0.434 = 2. For each UnaryFunc the second
        // delegate is the derivative, and abs takes slope 1 at zero.
        var all = new[]
        {
            // ── Unary ─────────────────────────────────────────────────────────────
            Unary("log", ["log", "ln"], Math.Log, arg => TermBuilder.Log(arg)),
            Unary("log10", ["log10"], Math.Log10, arg => TermBuilder.Log(arg) * (Term)(1.0 / Math.Log(10))),
            Unary("log2", ["log2"], d => Math.Log2(d), arg => TermBuilder.Log(arg) * (Term)(1.0 / Math.Log(2))),
            Unary("exp", ["exp"], Math.Exp, arg => TermBuilder.Exp(arg)),
            Unary("sqrt", ["sqrt"], Math.Sqrt, arg => TermBuilder.Power(arg, 0.5)),
            Unary("abs", ["abs"], Math.Abs, arg => new UnaryFunc(Math.Abs, x => x >= 0 ? 1.0 : -1.0, arg)),
            Unary("sin", ["sin"], Math.Sin, arg => new UnaryFunc(Math.Sin, Math.Cos, arg)),
            Unary("cos", ["cos"], Math.Cos, arg => new UnaryFunc(Math.Cos, x => -Math.Sin(x), arg)),
            Unary("tan", ["tan"], Math.Tan, arg => new UnaryFunc(Math.Tan, x => 1.0 / (Math.Cos(x) * Math.Cos(x)), arg)),
            Unary("asin", ["asin", "arcsin"], Math.Asin, arg => new UnaryFunc(Math.Asin, x => 1.0 / Math.Sqrt(1.0 - x * x), arg)),
            Unary("acos", ["acos", "arccos"], Math.Acos, arg => new UnaryFunc(Math.Acos, x => -1.0 / Math.Sqrt(1.0 - x * x), arg)),
            Unary("atan", ["atan", "arctan"], Math.Atan, arg => new UnaryFunc(Math.Atan, x => 1.0 / (1.0 + x * x), arg)),
            Unary("sinh", ["sinh"], Math.Sinh, arg => new UnaryFunc(Math.Sinh, Math.Cosh, arg)),
            Unary("cosh", ["cosh"], Math.Cosh, arg => new UnaryFunc(Math.Cosh, Math.Sinh, arg)),
            Unary("tanh", ["tanh"], Math.Tanh, arg => new UnaryFunc(Math.Tanh, x => 1.0 - Math.Tanh(x) * Math.Tanh(x), arg)),
            Unary("ceil", ["ceil"], Math.Ceiling, null),
            Unary("floor", ["floor"], Math.Floor, null),
            Unary("sign", ["sign"], x => Math.Sign(x), null),

            // ── Binary ────────────────────────────────────────────────────────────
            Binary("pow", ["pow"], Math.Pow, (arg0, arg1) => TermBuilder.Power(arg0, arg1)),
            Binary("atan2", ["atan2"], Math.Atan2, null),
            Binary("min", ["min"], Math.Min, null),
            Binary("max", ["max"], Math.Max, null),
        };

        // Because the keys ignore case, "LOG" finds the same entry as "log".
        var dict = new Dictionary<string, MathFunctionDef>(StringComparer.OrdinalIgnoreCase);
        // A repeated alias throws here, which fails the class's static initialization, so every
        // alias must be unique across all entries.
        foreach (MathFunctionDef fn in all)
            foreach (string alias in fn.Aliases)
                if (!dict.TryAdd(alias, fn))
                    throw new InvalidOperationException($"MathFunctions: duplicate alias '{alias}' on '{fn.CanonicalName}'");
        return dict;
    }

    /// <summary>
    /// Only the unary delegates are set and the binary ones stay unset, so callers rely on Arity to
    /// know which pair to use.
    /// </summary>
    private static MathFunctionDef Unary(string canonical, string[] aliases, Func<double, double> eval,
        Func<Term, Term> autodiff) => new()
        {
            CanonicalName = canonical,
            Aliases = aliases,
            Arity = 1,
            EvalUnary = eval,
            BuildAutoDiffUnary = autodiff
        };

    /// <summary>
    /// Mirrors Unary with Arity 2, setting only the binary delegates.
    /// </summary>
    private static MathFunctionDef Binary(string canonical, string[] aliases, Func<double, double, double> eval,
        Func<Term, Term, Term> autodiff) => new()
        {
            CanonicalName = canonical,
            Aliases = aliases,
            Arity = 2,
            EvalBinary = eval,
            BuildAutoDiffBinary = autodiff
        };
}
