/*
 * Turns one text statement into a ParsedConstraint that holds one or more constraints, a display
 * string and a form. TryParse trims the text and tries four readings in a fixed order: a leading
 * not keyword gives a disallowed combination, an if…then statement gives conditional constraints,
 * an if without then is an error, and anything else is read as a linear statement with one or two
 * comparison operators. A pattern after not or if is split on and or & into factor = level
 * predicates, which are resolved against the factor list. The consequence of an if and each side
 * of a linear statement go through TrySide, which sends a bare quotient of two factors to the
 * ratio form and any other expression to ConstraintExpressionParser. Failures come back as
 * localized messages through the error out parameter, and Parse throws them as FormatException.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// Parses a constraint statement into constraints:
/// <code>
/// op1/op2 = 2                  the ratio stays fixed
/// op1+op2+op3 &lt;= 10            a total of several factors
/// 2.3 op_1 + 1.8 op_2 &lt; 10     a weighted sum
/// nicht (op1 = niedrig und op2 = hoch)        &quot;not&quot; forbids a combination
/// wenn Mantel = hoch dann Dicke >= 10          &quot;if&quot; restricts a region
/// </code>
/// </summary>
public static class ConstraintParser
{
    // The keyword sets are ORed across cultures, so German and English
    // keywords are both accepted.
    private const string NotWords = "nicht|not";
    private const string IfWords = "wenn|if";
    private const string ThenWords = "dann|then";
    private const string AndWords = "und|and";

    /// <summary>
    /// Group 1 captures everything after the keyword and an optional colon, so "not: op1 = low"
    /// yields "op1 = low". The \b stops a word such as "nothing" from matching.
    /// </summary>
    private static readonly Regex NotPattern = new(
        "^\\s*(?:" + NotWords + ")\\b\\s*:?\\s*(.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The lazy group 1 stops at the first then word, and group 2 takes the rest. For example,
    /// "wenn Mantel = hoch dann Dicke &gt;= 10" gives "Mantel = hoch" and "Dicke &gt;= 10".
    /// </summary>
    private static readonly Regex IfPattern = new(
        "^\\s*(?:" + IfWords + ")\\b\\s*(.+?)\\s*\\b(?:" + ThenWords + ")\\b\\s*(.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// This only tests for a leading if word. It is used after IfPattern has failed, so a statement
    /// that starts with if but has no then is reported instead of being read as linear.
    /// </summary>
    private static readonly Regex IfWithoutThenPattern = new(
        "^\\s*(?:" + IfWords + ")\\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The separator also takes the whitespace around it, and &amp; needs no word boundary. For
    /// example, "op1 = low &amp; op2=high" splits into "op1 = low" and "op2=high".
    /// </summary>
    private static readonly Regex AndSplitPattern = new(
        "\\s*(?:\\b(?:" + AndWords + ")\\b|&)\\s*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The two-character operators come first in the alternation, so "&lt;=" is one match and not
    /// "&lt;" followed by "=".
    /// </summary>
    private static readonly Regex OperatorPattern = new(@"(<=|>=|≤|≥|=|<|>)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 is the end word and group 2 is an optional percentage with a dot or comma decimal,
    /// as in "low30%" or "high 12,5%".
    /// </summary>
    private static readonly Regex ZonePattern = new(
        @"^(niedrig|low|min|hoch|high|max)\s*(?:(\d+(?:[.,]\d+)?)\s*%)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// Group 1 is an optional leading coefficient, which may carry an exponent, followed by an
    /// optional *. Groups 2 and 3 are the numerator and denominator, and neither may contain a
    /// slash. For example, "2.5*op1/op2" gives 2.5, op1 and op2.
    /// </summary>
    private static readonly Regex RatioPattern = new(
        @"^\s*(\d*[.,]?\d+(?:[eE][+-]?\d+)?)?\s*\*?\s*([^/]+?)\s*/\s*([^/]+?)\s*$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The word for &quot;not&quot; in the current culture.</summary>
    public static string NotKeyword => CoreMessages.Localized("Constraint.Word.Not");

    /// <summary>The word for &quot;if&quot; in the current culture.</summary>
    public static string IfKeyword => CoreMessages.Localized("Constraint.Word.If");

    /// <summary>The word for &quot;then&quot; in the current culture.</summary>
    public static string ThenKeyword => CoreMessages.Localized("Constraint.Word.Then");

    /// <summary>The word for &quot;and&quot; in the current culture.</summary>
    public static string AndKeyword => CoreMessages.Localized("Constraint.Word.And");

    /// <summary>The word for &quot;low&quot; in the current culture.</summary>
    public static string LowKeyword => CoreMessages.Localized("Constraint.Word.Low");

    /// <summary>The word for &quot;high&quot; in the current culture.</summary>
    public static string HighKeyword => CoreMessages.Localized("Constraint.Word.High");

    /// <summary>
    /// Parses a statement. Throws <see cref="FormatException"/> if it does
    /// not read.
    /// </summary>
    public static ParsedConstraint Parse(string text, IReadOnlyList<Factor> factors)
    {
        if (!TryParse(text, factors, out ParsedConstraint parsed, out var error))
            throw new FormatException(error);
        return parsed;
    }

    /// <summary>
    /// Parses a statement of the form
    /// <c>op1/op2 = 2</c>,
    /// <c>op1 + op2 ≤ 60</c>,
    /// <c>2.3 op_1 + 1.8 op_2 &lt; 10</c>,
    /// <c>0.35 ≤ op_1/op_2 ≤ 3.5</c>,
    /// <c>nicht (op1 = niedrig und op2 = hoch)</c>,
    /// <c>wenn Mantel = hoch dann Dicke ≥ 10</c>.
    /// </summary>
    public static bool TryParse(string? text, IReadOnlyList<Factor> factors,
        out ParsedConstraint? parsed, out string? error)
    {
        // A null factor list throws, while a null or blank text only returns false with the Empty
        // message.
        ArgumentNullException.ThrowIfNull(factors);

        parsed = null;
        error = null;

        if (string.IsNullOrWhiteSpace(text))
        {
            error = CoreMessages.Localized("Constraint.Empty");
            return false;
        }

        var normalized = text.Trim();

        // The not form is checked before the if form, so any statement that starts with the not
        // word is read as a disallowed combination.
        Match notMatch = NotPattern.Match(normalized);
        if (notMatch.Success)
            return TryParseDisallowed(notMatch.Groups[1].Value, factors, out parsed, out error);

        Match ifMatch = IfPattern.Match(normalized);
        if (ifMatch.Success)
            return TryParseConditional(ifMatch.Groups[1].Value, ifMatch.Groups[2].Value, factors,
                out parsed, out error);

        if (IfWithoutThenPattern.IsMatch(normalized))
        {
            // The message names the then word of the current culture, although the English and
            // German words are both accepted.
            error = CoreMessages.Localized("Constraint.ThenMissing", ThenKeyword);
            return false;
        }

        return TryParseLinear(normalized, factors, out parsed, out error);
    }

    private static bool TryParseDisallowed(string body, IReadOnlyList<Factor> factors,
        out ParsedConstraint? parsed, out string? error)
    {
        parsed = null;

        var trimmedBody = body.Trim();
        // Only one outer pair of parentheses is removed. The text "()" becomes empty, and
        // TryParsePattern then rejects it as ConditionEmpty.
        if (trimmedBody.Length >= 2 && trimmedBody[0] == '(' && trimmedBody[^1] == ')')
            body = trimmedBody[1..^1];

        if (!TryParsePattern(body, factors, out Dictionary<string, object>? pattern, out var labels, out error))
            return false;

        // The display uses the canonical factor names and resolved level labels, so the text a
        // user typed is normalized. An example is "not: op1 = low and op2 = high".
        var display = $"{NotKeyword}: {string.Join(" " + AndKeyword + " ", labels!)}";
        parsed = new ParsedConstraint([new DisallowedCombination(pattern!, display)],
            display, ConstraintForm.Disallowed);
        return true;
    }

    private static bool TryParseConditional(string condition, string consequence,
        IReadOnlyList<Factor> factors, out ParsedConstraint? parsed, out string? error)
    {
        parsed = null;

        // The condition is the same kind of factor = level pattern that a disallowed combination
        // uses.
        if (!TryParsePattern(condition, factors, out Dictionary<string, object>? pattern, out var labels, out error))
            return false;

        // The consequence is an ordinary linear statement.
        if (!TryParseLinear(consequence, factors, out ParsedConstraint inner, out error))
            return false;

        // For example, this gives "if Mantel = high then Dicke ≥ 10" when the culture is English.
        var display = $"{IfKeyword} {string.Join(" " + AndKeyword + " ", labels!)} {ThenKeyword} {inner.Display}";

        // Each inner constraint is wrapped with the same pattern and display, so a range
        // consequence yields two conditional constraints.
        var list = inner.Constraints
            .Select(c => (IConstraint)new ConditionalConstraint(pattern!, c, display)).ToList();

        parsed = new ParsedConstraint(list, display, ConstraintForm.Conditional);
        return true;
    }

    private static bool TryParsePattern(string text, IReadOnlyList<Factor> factors,
        out Dictionary<string, object>? pattern, out List<string>? labels, out string? error)
    {
        pattern = null;
        labels = [];
        error = null;

        // Empty pieces are dropped. A text of only separators therefore ends as ConditionEmpty.
        var predicates = AndSplitPattern.Split(text).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
        if (predicates.Count == 0)
        {
            error = CoreMessages.Localized("Constraint.ConditionEmpty");
            return false;
        }

        var result = new Dictionary<string, object>(StringComparer.Ordinal);

        foreach (var predicate in predicates)
        {
            // The text splits at the first '='. An index of 0 or less means there is no '=' or no
            // factor name, and an index at the last character means there is no level.
            var split = predicate.IndexOf('=');
            if (split <= 0 || split == predicate.Length - 1)
            {
                error = CoreMessages.Localized("Constraint.AssignmentExpected", predicate);
                return false;
            }

            var factorName = predicate[..split].Trim();
            var levelText = predicate[(split + 1)..].Trim();

            Factor? factor = FindFactor(factors, factorName);
            if (factor is null) { error = CoreMessages.Localized("Constraint.UnknownComponent", factorName); return false; }

            // Keys are canonical names and the lookup ignores case, so "op1 = low and OP1 = high"
            // fails as a duplicate.
            if (result.ContainsKey(factor.Name))
            {
                error = CoreMessages.Localized("Constraint.DuplicateFactor", factor.Name);
                return false;
            }

            if (!TryResolveLevel(factor, levelText, out object? level, out string? label))
            {
                error = CoreMessages.Localized("Constraint.UnknownLevel", levelText, factor.Name);
                return false;
            }

            // The dictionary maps each canonical factor name to its resolved level: a CornerZone,
            // a level-name string or a double.
            result[factor.Name] = level!;
            labels.Add($"{factor.Name} = {label}");
        }

        pattern = result;
        return true;
    }

    /// <summary>
    /// Resolves a level name or zone specification against a factor.
    /// Zones are written as &quot;low&quot;, &quot;low30%&quot; or
    /// &quot;low 30%&quot;.
    /// </summary>
    public static bool TryResolveLevel(Factor factor, string text,
        out object? level, out string? label)
    {
        // Zone words are tried before the factor type is looked at. For any factor, a text such as
        // "low" or "max" therefore resolves to a zone and not to a level of that name.
        ArgumentNullException.ThrowIfNull(factor);

        level = null;
        // On failure, label still holds the trimmed input text.
        label = text?.Trim() ?? string.Empty;
        if (label.Length == 0)
            return false;

        // Zone specification.
        Match zoneMatch = ZonePattern.Match(label);
        if (zoneMatch.Success)
        {
            // The words hoch, high and max select the high end. Any other word that the pattern
            // accepts selects the low end.
            var highEnd = IsWord(zoneMatch.Groups[1].Value, "hoch", "high", "max");
            // Without a percentage the share stays 0. For example, "low 30%" gives percent 30 and
            // a share of 0.3 for CornerZone.For.
            var percent = 0.0;
            if (zoneMatch.Groups[2].Success && !TryNumber(zoneMatch.Groups[2].Value, out percent))
                return false;

            // The zone is placed in natural units. If ToNatural does not return a double, the
            // coded end is used instead.
            var natMin = factor.ToNatural(factor.CodedMin);
            var min = natMin is double dMin ? dMin : factor.CodedMin;
            var natMax = factor.ToNatural(factor.CodedMax);
            var max = natMax is double dMax ? dMax : factor.CodedMax;
            level = CornerZone.For(min, max, percent / 100.0, highEnd);
            // For example, this gives "high 12.5%" with the invariant dot, or only "high" when no
            // percentage was given.
            label = FormatLevel(highEnd ? HighKeyword : LowKeyword, percent);
            return true;
        }

        // Categorical or blocking factor: the label is taken as the level name.
        if (factor.Type is FactorType.Categorical or FactorType.Block)
        {
            // The text is taken as the level name as is. This method does not compare it with the
            // factor's levels.
            level = label;
            return true;
        }

        // Continuous or discrete numeric factor: a number.
        if (TryNumber(label, out var number))
        {
            // A number is accepted for any factor that is not categorical or blocking. If the text
            // is not numeric, only a discrete numeric factor takes it as a level name, and the
            // other types fail with level left null.
            level = number;
            return true;
        }

        // Discrete numeric factors also match by name.
        return factor.Type == FactorType.DiscreteNumeric && (level = label) is not null;
    }

    /// <summary>
    /// The comparison ignores case and checks the whole word against each candidate.
    /// </summary>
    private static bool IsWord(string text, params string[] words)
        => words.Any(w => string.Equals(text, w, StringComparison.OrdinalIgnoreCase));

    /// <summary>Formats a zone label.</summary>
    public static string FormatLevel(string endWord, double sharePercent)
        => sharePercent > 0
            ? endWord + " " + sharePercent.ToString("0.#", CultureInfo.InvariantCulture) + "%"
            : endWord;

    /// <summary>
    /// The count of operator matches chooses the reading. One operator gives expression op number,
    /// two give number op expression op number, and zero or more than two are errors.
    /// </summary>
    private static bool TryParseLinear(string text, IReadOnlyList<Factor> factors,
        out ParsedConstraint? parsed, out string? error)
    {
        parsed = null;
        error = null;

        // Every '=', '<' and '>' in the whole text counts, including any inside the expression.
        MatchCollection operators = OperatorPattern.Matches(text);

        if (operators.Count == 0)
        {
            error = CoreMessages.Localized("Constraint.NoOperator", text.Trim());
            return false;
        }

        if (operators.Count > 2)
        {
            error = CoreMessages.Localized("Constraint.TooManyOperators", text.Trim());
            return false;
        }

        if (operators.Count == 1)
        {
            ComparisonOperator op = ToOperator(operators[0].Value);
            var left = text[..operators[0].Index];
            var right = text[(operators[0].Index + operators[0].Length)..];

            // The bound must stand on the right, so "10 >= op1" fails with RhsNotNumber.
            if (!TryNumber(right, out var rightBound))
            { error = CoreMessages.Localized("Constraint.RhsNotNumber", right.Trim()); return false; }

            if (!TrySide(left, op, rightBound, factors,
                out IReadOnlyList<IConstraint>? constraints, out var sideDisplay, out var sideIsRatio, out error))
                return false;

            // A polynomial side is also reported as the Linear form.
            parsed = new ParsedConstraint(constraints!, sideDisplay!, sideIsRatio
                ? ConstraintForm.Ratio : ConstraintForm.Linear);
            return true;
        }

        // Two operators: a range. Each must point the same way.
        ComparisonOperator first = ToOperator(operators[0].Value);
        ComparisonOperator second = ToOperator(operators[1].Value);

        // ToOperator reads the strict and non-strict forms alike, so "1 < x ≤ 3" is accepted as a
        // range and both of its bounds are treated as inclusive.
        if (first == ComparisonOperator.Equal || second == ComparisonOperator.Equal || first != second)
        { error = CoreMessages.Localized("Constraint.RangeOperatorsDiffer", text.Trim()); return false; }

        // The two outer pieces are the bounds and the middle piece is the expression.
        var op1Text = text[..operators[0].Index];
        var middle = text[(operators[0].Index + operators[0].Length)..operators[1].Index];
        var op2Text = text[(operators[1].Index + operators[1].Length)..];

        if (!TryNumber(op1Text, out var bound1) || !TryNumber(op2Text, out var bound2))
        { error = CoreMessages.Localized("Constraint.RangeBoundsNotNumbers", text.Trim()); return false; }

        double lower, upper;
        // With "≤ … ≤" the first number is the lower bound. With "≥ … ≥", as in "5 ≥ x ≥ 1", the
        // lower bound is 1 and the upper is 5.
        if (first == ComparisonOperator.LessOrEqual) { lower = bound1; upper = bound2; }
        else { lower = bound2; upper = bound1; }

        // Equal bounds are allowed and pin the expression to one value.
        if (lower > upper)
        { error = CoreMessages.Localized("Constraint.RangeInverted", text.Trim()); return false; }

        // The middle is parsed once for each bound. Both passes see the same text, so the ratio
        // flag from the first pass holds for both.
        if (!TrySide(middle, ComparisonOperator.GreaterOrEqual, lower, factors,
            out IReadOnlyList<IConstraint>? lowerConstraints, out var lowerDisplay, out var isRatio, out error))
            return false;

        if (!TrySide(middle, ComparisonOperator.LessOrEqual, upper, factors,
            out IReadOnlyList<IConstraint>? upperConstraints, out _, out _, out error))
            return false;

        CultureInfo inv = CultureInfo.InvariantCulture;
        // The subject is the lower display up to its last '≥'. For example, "op_1/op_2 ≥ 0.35"
        // gives "op_1/op_2", and if no '≥' is found the trimmed middle is used.
        var arrow = lowerDisplay!.LastIndexOf('≥');
        var subject = arrow > 0 ? lowerDisplay[..arrow].TrimEnd() : middle.Trim();
        var display = $"{lower.ToString("0.###", inv)} ≤ {subject} ≤ {upper.ToString("0.###", inv)}";

        // The lower-bound constraints come first, followed by the upper-bound constraints.
        parsed = new ParsedConstraint([.. lowerConstraints!, .. upperConstraints!], display,
            isRatio ? ConstraintForm.Ratio : ConstraintForm.Range);
        return true;
    }

    /// <summary>
    /// Parses one side of an inequality against a number. A side that is a
    /// plain quotient of two factors becomes a linear form on the naturals;
    /// any other expression goes through
    /// <see cref="ConstraintExpressionParser"/>.
    /// </summary>
    private static bool TrySide(string expression, ComparisonOperator op, double bound,
        IReadOnlyList<Factor> factors, out IReadOnlyList<IConstraint>? constraints,
        out string? display, out bool isRatio, out string? error)
    {
        constraints = null;
        display = null;
        isRatio = false;
        error = null;

        // The ratio test comes first, so "op1/op2" becomes a linear form and never reaches the
        // expression parser.
        if (IsPlainRatio(expression, factors))
        {
            isRatio = true;
            return TryRatioSide(expression, op, bound, factors, out constraints, out display, out error);
        }

        if (!ConstraintExpressionParser.TryParse(expression,
            [.. factors.Select(f => f.Name)], out Polynomial polynomial, out var canonical, out error))
            return false;

        // A side made of constants only, such as "2 + 3", has no factor to constrain.
        if (polynomial.VariableTerms.Count == 0)
        { error = CoreMessages.Localized("Constraint.NoComponent", expression.Trim()); return false; }

        if (!TryRejectCategorical(polynomial.Names, factors, out error))
            return false;

        // The constant part moves to the bound side. For example, "op1 + 2 ≤ 10" is stored with a
        // bound of 8, while the display keeps 10.
        double adjusted = bound - polynomial.ConstantPart;
        display = $"{canonical} {Symbol(op)} {bound.ToString("0.###", CultureInfo.InvariantCulture)}";

        // Degree 0 or 1 uses the linear coefficients, and any higher degree keeps the full terms.
        // Both kinds are evaluated in natural units.
        constraints = polynomial.Degree <= 1
            ? [new LinearExpressionConstraint(polynomial.LinearCoefficients, op, adjusted, display, UnitSpace.Natural)]
            : [new PolynomialConstraint(polynomial.VariableTerms, op, adjusted, display, UnitSpace.Natural)];

        return true;
    }

    /// <summary>
    /// True if a side is nothing but &quot;[number] op1/op2&quot; with two
    /// known factors.
    /// </summary>
    private static bool IsPlainRatio(string expression, IReadOnlyList<Factor> factors)
    {
        // A side without a slash is rejected at once, before the regex runs.
        if (!expression.Contains('/', StringComparison.Ordinal))
            return false;

        Match match = RatioPattern.Match(expression);
        // Both names must be known factors. A side such as "(op1+op2)/op3" fails here and goes to
        // the expression parser.
        return match.Success
            && FindFactor(factors, match.Groups[2].Value.Trim()) is not null
            && FindFactor(factors, match.Groups[3].Value.Trim()) is not null;
    }

    /// <summary>
    /// The ratio form, solved in the naturals: k·op1/op2 op c becomes
    /// k·op1 − c·op2 op 0, which holds because the denominator stays
    /// positive over its whole range.
    /// </summary>
    private static bool TryRatioSide(string expression, ComparisonOperator op, double bound,
        IReadOnlyList<Factor> factors, out IReadOnlyList<IConstraint>? constraints,
        out string? display, out string? error)
    {
        constraints = null;
        display = null;
        error = null;

        Match match = RatioPattern.Match(expression);
        if (!match.Success)
        { error = CoreMessages.Localized("Constraint.RatioMalformed", expression.Trim()); return false; }

        var factor = 1.0;
        // An absent or empty group 1 leaves the coefficient at 1.
        if (match.Groups[1].Success && match.Groups[1].Value.Length > 0
            && !TryNumber(match.Groups[1].Value, out factor))
        { error = CoreMessages.Localized("Constraint.RatioMalformed", expression.Trim()); return false; }

        Factor? numerator = FindFactor(factors, match.Groups[2].Value.Trim());
        Factor? denominator = FindFactor(factors, match.Groups[3].Value.Trim());
        if (numerator is null) { error = CoreMessages.Localized("Constraint.UnknownComponent", match.Groups[2].Value.Trim()); return false; }
        if (denominator is null) { error = CoreMessages.Localized("Constraint.UnknownComponent", match.Groups[3].Value.Trim()); return false; }

        if (!TryRejectCategorical([numerator.Name, denominator.Name], factors, out error))
            return false;

        // The lookup ignores case, so "op1/OP1" finds the same factor object and is refused.
        if (ReferenceEquals(numerator, denominator))
        { error = CoreMessages.Localized("Constraint.RatioSameFactor", numerator.Name); return false; }

        // These are the natural values at the denominator's two coded ends. A level name gives
        // NaN.
        double denLow = NaturalOrNaN(denominator, denominator.CodedMin);
        double denHigh = NaturalOrNaN(denominator, denominator.CodedMax);
        // Multiplying through by the denominator keeps the inequality's direction only if the
        // denominator is positive at both ends. NaN fails this test because every comparison with
        // NaN is false. For example, a range of 2..8 passes and 0..8 fails.
        if (!(Math.Min(denLow, denHigh) > 0))
        { error = CoreMessages.Localized("Constraint.RatioDenominatorNotPositive", denominator.Name); return false; }

        // factor * op1 - bound * op2 op 0, linear in the naturals.
        var coefficients = new Dictionary<string, double>(StringComparer.Ordinal)
        {
            [numerator.Name] = factor,
            [denominator.Name] = -bound,
        };

        CultureInfo inv = CultureInfo.InvariantCulture;
        // The coefficient prefix is left out when the coefficient is 1 within 1e-12.
        var prefix = Math.Abs(factor - 1) < 1e-12 ? string.Empty : factor.ToString("0.###", inv) + "·";
        display = $"{prefix}{numerator.Name}/{denominator.Name} {Symbol(op)} {bound.ToString("0.###", inv)}";

        // For example, "2*op1/op2 ≤ 3" becomes 2·op1 − 3·op2 ≤ 0, with op1 at 2 and op2 at −3 in
        // the coefficients.
        constraints = [new LinearExpressionConstraint(coefficients, op, 0, display, UnitSpace.Natural)];
        return true;
    }

    /// <summary>
    /// Categorical and blocking factors have no numeric value and are refused
    /// in linear constraints; they belong in a disallowed combination or an
    /// implication.
    /// </summary>
    private static bool TryRejectCategorical(IEnumerable<string> names,
        IReadOnlyList<Factor> factors, out string? error)
    {
        // Names that match no factor are skipped here.
        foreach (var name in names)
        {
            Factor? factor = FindFactor(factors, name);
            if (factor?.Type is FactorType.Categorical or FactorType.Block)
            {
                error = CoreMessages.Localized("Constraint.CategoricalInLinear",
                    factor.Name, NotKeyword, IfKeyword);
                return false;
            }
        }

        error = null;
        return true;
    }

    /// <summary>A factor's natural value at a coded end, or NaN for a level name.</summary>
    private static double NaturalOrNaN(Factor factor, double coded)
        => factor.ToNatural(coded) is double natural ? natural : double.NaN;

    /// <summary>
    /// Both names are trimmed and compared without regard to case. The first factor that matches
    /// wins.
    /// </summary>
    private static Factor? FindFactor(IReadOnlyList<Factor> factors, string name)
        => factors.FirstOrDefault(f => string.Equals(f.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Strict operators map to the non-strict kinds, and only "=" reaches the default arm.
    /// </summary>
    private static ComparisonOperator ToOperator(string symbol) => symbol switch
    {
        "<=" or "<" or "≤" => ComparisonOperator.LessOrEqual,
        ">=" or ">" or "≥" => ComparisonOperator.GreaterOrEqual,
        _ => ComparisonOperator.Equal
    };

    /// <summary>
    /// These are the display symbols. The Unicode ≤ and ≥ are also what the range display looks
    /// for.
    /// </summary>
    private static string Symbol(ComparisonOperator op) => op switch
    {
        ComparisonOperator.LessOrEqual => "≤",
        ComparisonOperator.GreaterOrEqual => "≥",
        _ => "="
    };

    /// <summary>
    /// Commas become dots before parsing, so "2,5" reads as 2.5 and "1,000" reads as 1.0.
    /// NumberStyles.Float allows surrounding whitespace, a sign and an exponent.
    /// </summary>
    private static bool TryNumber(string text, out double value)
        => double.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out value);
}
