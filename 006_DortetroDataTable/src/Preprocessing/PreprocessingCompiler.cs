/*
 * Builds formula text for single preprocessing steps and applies chains of them to a data store as
 * computed columns. ToFormula dispatches on the step's concrete record type to a per-step builder,
 * which splices the bracketed source column and invariant-culture numbers into function-call
 * syntax. Apply walks the pipeline in order, points each step at the previous output, derives an
 * output name with SuggestOutputName, and has the store add that column or reuse one that already
 * has the name. All members are static, and the only shared state is the invariant culture used
 * for number text.
 */
namespace Dortetro.DataTable.Preprocessing;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Pure compiler that turns a <see cref="PreprocessingStep"/> into a
/// parseable formula string, and a list of steps into a chain of computed
/// columns in a <see cref="IDataStore"/>.
/// </summary>
/// <remarks>
/// Formula conventions:
/// <list type="bullet">
///   <item>The source column is referenced as <c>[Name]</c>.</item>
///   <item>Per-cell operations (log, exp, +, -, *, /, abs) are written with
///         infix or named-function syntax.</item>
///   <item>Whole-column aggregates (<c>mean(Col)</c>, <c>median(Col)</c>,
///         <c>min(Col)</c>, <c>max(Col)</c>, <c>sum(Col)</c>) are written as
///         functions of the column.</item>
///   <item>Column-relative references (<c>first(Col)</c>, <c>last(Col)</c>,
///         <c>mean_first_n(Col, n)</c>, <c>mean_last_n(Col, n)</c>) are
///         written as functions too.</item>
/// </list>
/// </remarks>
public static class PreprocessingCompiler
{
    // ─── Compile a single step ───────────────────────────────────────────

    /// <summary>
    /// Compile a single preprocessing step to a parseable formula string.
    /// The output references <c>[step.Source]</c> as its only column.
    /// </summary>
    public static string ToFormula(PreprocessingStep step)
    {
        // Every builder receives the column already wrapped in brackets, so a source named Dose
        // becomes [Dose] in every generated formula.
        string src = $"[{step.Source}]";
        // Dispatch is on the runtime record type; a step type without a case here throws rather
        // than producing a formula.
        return step switch
        {
            TransformLog log         => CompileLog(src, log.Base, log.ZeroFloor),
            TransformAntilog antilog => CompileAntilog(src, antilog.Base),
            TransformReciprocal _    => $"1/{src}",
            TransformSquare _        => $"pow({src}, 2)",
            TransformSquareRoot _    => $"sqrt({src})",
            TransformPower pwr       => $"pow({src}, {Num(pwr.Exponent)})",
            TransformExp _           => $"exp({src})",
            TransformAbsolute _      => $"abs({src})",
            TransformLogit _         => $"log({src} / (1 - {src}))",
            TransformArcsinSqrt _    => $"asin(sqrt({src}))",
            TransformBoxCox boxCox   => CompileBoxCox(src, boxCox.Lambda),
            TransformLinear linear   => CompileLinear(src, linear.Multiplier, linear.Offset),
            TransformCenter _        => $"{src} - mean({src})",
            TransformZScore _        => $"zscore({src})",
            NormalizeRange range     => CompileNormalizeRange(src, range),
            NormalizePercentOfTotal p=> CompilePercentOfTotal(src, p.Output),
            TransformSubtractBaseline sb => CompileSubtractBaseline(src, sb),
            _ => throw new NotSupportedException(
                     $"PreprocessingStep type {step.GetType().Name} has no compiler case.")
        };
    }

    // ─── Apply a chain of steps to a store ───────────────────────────────

    /// <summary>
    /// Apply a chain of preprocessing steps to a store, creating computed
    /// columns for each step. Returns the final column name.
    /// </summary>
    /// <remarks>
    /// Each step's <see cref="PreprocessingStep.Source"/> is overridden
    /// to point at the previous step's output column (or the caller's
    /// original <paramref name="pipeline"/>[0].Source for the first step).
    /// </remarks>
    public static string Apply(IDataStore store, IReadOnlyList<PreprocessingStep> pipeline)
    {
        // The store and a non-empty pipeline are checked before any column is created, so a bad
        // call leaves the store untouched.
        if (store is null) throw new ArgumentNullException(nameof(store));
        if (pipeline is null || pipeline.Count == 0)
            throw new ArgumentException("pipeline must contain at least one step", nameof(pipeline));

        // Only the first step's own Source is honoured; every later step's Source is replaced
        // inside the loop.
        string currentSource = pipeline[0].Source;
        for (int i = 0; i < pipeline.Count; i++)
        {
            // The with-expression yields a new step record with Source swapped, so the caller's
            // pipeline items keep their original sources.
            PreprocessingStep stepAt = pipeline[i] with { Source = currentSource };
            PreprocessingStep concreteStep = stepAt;
            string formula   = ToFormula(concreteStep);
            string desired   = SuggestOutputName(currentSource, concreteStep);
            // The returned name becomes the next step's source, chaining the columns: a Log10 step
            // then a ZScore step on Dose give Dose_log10, then Dose_log10_z.
            currentSource   = AddOrReuseComputedColumn(store, desired, formula);
        }
        // The name of the last column in the chain is returned, whether it was newly added or
        // reused.
        return currentSource;
    }

    /// <summary>The default output column name for a single step.</summary>
    public static string SuggestOutputName(string sourceName, PreprocessingStep step) =>
        step switch
        {
            TransformLog log        => $"{sourceName}_{LogSuffix(log.Base)}",
            TransformAntilog anti   => $"{sourceName}_anti{LogSuffix(anti.Base)}",
            TransformReciprocal _   => $"{sourceName}_recip",
            TransformSquare _       => $"{sourceName}_sq",
            TransformSquareRoot _   => $"{sourceName}_sqrt",
            TransformPower pwr      => $"{sourceName}_pow{Num(pwr.Exponent)}",
            TransformExp _          => $"{sourceName}_exp",
            TransformAbsolute _     => $"{sourceName}_abs",
            TransformLogit _        => $"{sourceName}_logit",
            TransformArcsinSqrt _   => $"{sourceName}_arcsinsqrt",
            TransformBoxCox bc      => $"{sourceName}_boxcox{Num(bc.Lambda)}",
            TransformLinear lin     => $"{sourceName}_lin{Num(lin.Multiplier)}_{Num(lin.Offset)}",
            TransformCenter _       => $"{sourceName}_centered",
            TransformZScore _       => $"{sourceName}_z",
            NormalizeRange nr       => $"{sourceName}_norm{RangeSuffix(nr)}",
            NormalizePercentOfTotal p => p.Output == NormalizeOutput.Percent ? $"{sourceName}_pct" : $"{sourceName}_frac",
            TransformSubtractBaseline sb => $"{sourceName}_baseline{BaselineSuffix(sb)}",
            _                       => $"{sourceName}_pp"
        };

    // ─── Per-step formula builders ───────────────────────────────────────

    private static string CompileLog(string src, LogBase b, double? floor)
    {
        // With a floor the input is clamped before taking the log, so a floor of 0.001 with base
        // 10 yields log10(max([X], 0.001)); without one the column is used directly.
        string val = floor.HasValue ? $"max({src}, {Num(floor.Value)})" : src;
        return b switch
        {
            LogBase.Log10 => $"log10({val})",
            LogBase.Log2  => $"log2({val})",
            LogBase.Ln    => $"log({val})",
            _             => $"log10({val})"
        };
    }

    /// <summary>
    /// Mirrors CompileLog's bases, so a Log2 antilog gives pow(2, [X]) and an unrecognised base
    /// falls back to base 10, as in CompileLog.
    /// </summary>
    private static string CompileAntilog(string src, LogBase b) => b switch
    {
        LogBase.Log10 => $"pow(10, {src})",
        LogBase.Log2  => $"pow(2, {src})",
        LogBase.Ln    => $"exp({src})",
        _             => $"pow(10, {src})"
    };

    /// <summary>
    /// The tolerance is what decides lambda zero, which switches to the natural log; otherwise
    /// lambda 0.5 gives (pow([X], 0.5) - 1) / 0.5.
    /// </summary>
    private static string CompileBoxCox(string src, double lambda)
    {
        if (Math.Abs(lambda) < 1e-15) return $"log({src})";
        return $"(pow({src}, {Num(lambda)}) - 1) / {Num(lambda)}";
    }

    private static string CompileLinear(string src, double mul, double offset)
    {
        // A multiplier within 1e-15 of one is dropped, so the formula carries no redundant 1 *
        // factor.
        string mPart = Math.Abs(mul - 1) < 1e-15 ? src : $"{Num(mul)} * {src}";
        // With offset zero and multiplier one the formula is just [X], passing the column through
        // unchanged.
        if (Math.Abs(offset) < 1e-15) return mPart;
        // A negative offset is written as a subtraction of its magnitude, so multiplier 2 and
        // offset -3 give 2 * [X] - 3 rather than + -3.
        return offset > 0 ? $"{mPart} + {Num(offset)}" : $"{mPart} - {Num(-offset)}";
    }

    /// <summary>
    /// With Min and Max references and Percent output this yields 100 * ([X] - min([X])) /
    /// (max([X]) - min([X])); both bounds go through ReferenceExpr, so constants and column
    /// statistics can be mixed.
    /// </summary>
    private static string CompileNormalizeRange(string src, NormalizeRange s)
    {
        string lo = ReferenceExpr(src, s.Lower, s.LowerCustom);
        string hi = ReferenceExpr(src, s.Upper, s.UpperCustom);
        string mult = s.Output == NormalizeOutput.Percent ? "100 * " : "";
        return $"{mult}({src} - {lo}) / ({hi} - {lo})";
    }

    /// <summary>
    /// Each cell is divided by the column total, so Percent output gives 100 * [X] / sum([X]) and
    /// fraction output omits the factor.
    /// </summary>
    private static string CompilePercentOfTotal(string src, NormalizeOutput o)
    {
        string mult = o == NormalizeOutput.Percent ? "100 * " : "";
        return $"{mult}{src} / sum({src})";
    }

    /// <summary>
    /// Named references become whole-column functions; Custom and any unrecognised value become the
    /// supplied constant.
    /// </summary>
    private static string ReferenceExpr(string src, NormalizeReference r, double custom) => r switch
    {
        NormalizeReference.Min    => $"min({src})",
        NormalizeReference.Max    => $"max({src})",
        NormalizeReference.First  => $"first({src})",
        NormalizeReference.Last   => $"last({src})",
        NormalizeReference.Mean   => $"mean({src})",
        NormalizeReference.Median => $"median({src})",
        NormalizeReference.Custom => Num(custom),
        _                         => Num(custom)
    };

    // ─── Baseline ────────────────────────────────────────────────────────

    private static string CompileSubtractBaseline(string src, TransformSubtractBaseline s)
    {
        // The anchor is one value for the whole column or a constant, and it is subtracted from
        // every cell.
        string anchor = BaselineAnchorExpr(src, s.Anchor, s.N, s.CustomValue);
        return $"{src} - {anchor}";
    }

    /// <summary>
    /// N is written with the invariant culture, so MeanOfFirstN with N of 3 gives mean_first_n([X],
    /// 3).
    /// </summary>
    private static string BaselineAnchorExpr(string src, BaselineAnchor a, int n, double custom) =>
        a switch
        {
            BaselineAnchor.First          => $"first({src})",
            BaselineAnchor.Last           => $"last({src})",
            BaselineAnchor.MeanOfFirstN   => $"mean_first_n({src}, {n.ToString(Inv)})",
            BaselineAnchor.MeanOfLastN    => $"mean_last_n({src}, {n.ToString(Inv)})",
            BaselineAnchor.Mean           => $"mean({src})",
            BaselineAnchor.Median         => $"median({src})",
            BaselineAnchor.Min            => $"min({src})",
            BaselineAnchor.Max            => $"max({src})",
            BaselineAnchor.Custom         => Num(custom),
            _                             => Num(custom)
        };

    /// <summary>
    /// The suffix follows the anchor and its parameters, so MeanOfFirstN with N of 3 names the
    /// output X_baseline_mfirst3, and an unrecognised anchor adds nothing after _baseline.
    /// </summary>
    private static string BaselineSuffix(TransformSubtractBaseline s) => s.Anchor switch
    {
        BaselineAnchor.First        => "_first",
        BaselineAnchor.Last         => "_last",
        BaselineAnchor.MeanOfFirstN => $"_mfirst{s.N.ToString(Inv)}",
        BaselineAnchor.MeanOfLastN  => $"_mlast{s.N.ToString(Inv)}",
        BaselineAnchor.Mean         => "_mean",
        BaselineAnchor.Median       => "_median",
        BaselineAnchor.Min          => "_min",
        BaselineAnchor.Max          => "_max",
        BaselineAnchor.Custom       => $"_const{Num(s.CustomValue)}",
        _                           => ""
    };

    /// <summary>
    /// The suffix encodes both references, their constants and the output mode so differently
    /// configured normalizations on one column get distinct names.
    /// </summary>
    private static string RangeSuffix(NormalizeRange s) =>
        $"_{RangeRefSuffix(s.Lower, s.LowerCustom)}_{RangeRefSuffix(s.Upper, s.UpperCustom)}"
        + (s.Output == NormalizeOutput.Percent ? "_pct" : "");

    /// <summary>
    /// Custom has no case of its own and reaches the default, so a custom bound of 0.5 contributes
    /// const0.5 to the name.
    /// </summary>
    private static string RangeRefSuffix(NormalizeReference r, double custom) => r switch
    {
        NormalizeReference.Min    => "min",
        NormalizeReference.Max    => "max",
        NormalizeReference.First  => "first",
        NormalizeReference.Last   => "last",
        NormalizeReference.Mean   => "mean",
        NormalizeReference.Median => "median",
        _                         => $"const{Num(custom)}"
    };

    // ─── Utilities ───────────────────────────────────────────────────────

    private static string LogSuffix(LogBase b) => b switch
    {
        LogBase.Log10 => "log10",
        LogBase.Log2  => "log2",
        LogBase.Ln    => "ln",
        _             => "log"
    };

    /// <summary>
    /// The round-trip format keeps enough digits to reproduce the double, and the invariant culture
    /// always writes a dot separator, so 0.5 never becomes 0,5 in formulas or names.
    /// </summary>
    private static string Num(double v) => v.ToString("R", Inv);

    private static string AddOrReuseComputedColumn(IDataStore store, string baseName, string formula)
    {
        // A negative index is treated as no column with this name.
        int existing = store.GetColumnIndex(baseName);
        // An existing column with the desired name is returned as is, without comparing its
        // formula, so applying the same pipeline twice adds no further columns.
        if (existing >= 0) return baseName;
        int added = store.AddComputedColumn(baseName, formula);
        // The name is read back from the store by the returned index, so the chain continues from
        // whatever name the store actually gave the new column.
        return store.GetColumnName(added);
    }

    /// <summary>
    /// Shared by Num and the integer formatting of N, so formulas and names do not depend on the
    /// current thread culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
}
