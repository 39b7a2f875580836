/*
 * Parses the text of a constraint expression over a given list of factor names into a Polynomial,
 * and also produces a normalized display string. The Tokenizer first turns the text into a flat
 * token list, matching factor names longest-first and case-insensitively, and reading numbers with
 * either comma or dot as the decimal separator. A recursive-descent Reader then walks that list,
 * with precedence from sum through product, unary sign and power down to primary. It builds the
 * polynomial using Add, Scale, Multiply and Pow. The first failure stops the parse and returns a
 * localized message; display is rendered only once every token has been consumed.
 */
using ObtaRen.Core.Localization;

namespace ObtaRen.Core.Constraints;

/// <summary>
/// Liest den Ausdruck einer Nebenbedingung als Polynom über den Faktoren.
/// Faktornamen erlauben die übliche Quadrat-/Kubikschreibung (x², x³),
/// Exponenten sind ganzzahlig von 0 bis 6.
/// </summary>
internal static class ConstraintExpressionParser
{
    /// <summary>
    /// Upper bound checked in TryReadPower; "x^7" is rejected, while "x^6" and "x^0" are accepted.
    /// </summary>
    private const int MaxExponent = 6;

    private enum TokenKind { Number, Name, Plus, Minus, Times, Divide, Power, Open, Close }

    /// <summary>Liest einen Ausdruck als Polynom.</summary>
    public static bool TryParse(
        string text, IReadOnlyList<string> factorNames,
        out Polynomial? polynomial, out string? display, out string? error)
    {
        polynomial = null;
        display = null;
        if (!Tokenizer.TryTokenize(text, factorNames, out var tokens, out error))
            return false;
        // Empty or whitespace-only text reaches this line with zero tokens, because the tokenizer
        // skips whitespace and reports no error for it.
        if (tokens.Count == 0) { error = CoreMessages.Localized("Constraint.NoComponent", text.Trim()); return false; }

        var reader = new Reader(tokens);
        if (!reader.TryReadSum(out polynomial, out error))
            return false;
        // Catches input that forms a valid prefix followed by leftovers, e.g. "x^2^3" or "2 3",
        // since no rule consumes a second power or a bare number after a number.
        if (!reader.AtEnd) { error = CoreMessages.Localized("Constraint.ExpressionTrailing", reader.Rest()); return false; }

        // Display uses the canonical symbol of each token and the factor name as given in
        // factorNames, so input "X*y" with factors x and y renders as "x·y".
        display = Tokenizer.Render(tokens);
        return true;
    }

    /// <summary>
    /// Number holds the parsed value only for Number tokens; Text keeps the original literal for
    /// numbers and the canonical symbol for operators.
    /// </summary>
    private sealed record Token(TokenKind Kind, string Text, double Number = 0);

    private static class Tokenizer
    {
        public static bool TryTokenize(string text, IReadOnlyList<string> factorNames,
            out List<Token> tokens, out string? error)
        {
            tokens = [];
            error = null;
            // Sorting longest-first lets a name such as "x1" win over "x" when both are factors,
            // because FirstOrDefault takes the first match.
            var names = factorNames.Select(n => n.Trim()).Where(n => n.Length > 0)
                .OrderByDescending(n => n.Length).ToList(); // Längster Name zuerst.
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                switch (c)
                {
                    case '+': tokens.Add(new Token(TokenKind.Plus, "+")); i++; continue;
                    case '-' or '−': tokens.Add(new Token(TokenKind.Minus, "−")); i++; continue;
                    case '*' or '·' or '×':
                        tokens.Add(new Token(TokenKind.Times, "·")); i++; continue;
                    case '/' or ':':
                        tokens.Add(new Token(TokenKind.Divide, "/")); i++; continue;
                    case '^':
                        tokens.Add(new Token(TokenKind.Power, "^")); i++; continue;
                    // A superscript is split into a Power token plus a Number token, so "x²"
                    // parses exactly like "x^2" and is rendered as "x^2".
                    case '²': case '³':
                        tokens.Add(new Token(TokenKind.Power, "^"));
                        tokens.Add(new Token(TokenKind.Number, c == '²' ? "2" : "3",
                            c == '²' ? 2 : 3));
                        i++; continue;
                    case '(': tokens.Add(new Token(TokenKind.Open, "(")); i++; continue;
                    case ')': tokens.Add(new Token(TokenKind.Close, ")")); i++; continue;
                }

                // Längster passender Faktorname (ohne folgende Ziffern).
                var name = names.FirstOrDefault(n => MatchesNameAt(text, i, n));
                if (name is not null)
                {
                    tokens.Add(new Token(TokenKind.Name, name));
                    i += name.Length; continue;
                }

                if (char.IsDigit(c) || c is ',' or '.')
                {
                    var start = i;
                    while (i < text.Length && (char.IsDigit(text[i]) || text[i] is ',' or '.')) i++;
                    // Wissenschaftliche Schreibweise („1,5E-6“).
                    if (i < text.Length && text[i] is 'E' or 'e'
                        && i + 1 < text.Length &&
                        (char.IsDigit(text[i + 1]) || text[i + 1] is '+' or '-'))
                    {
                        i += 2;
                        while (i < text.Length && char.IsDigit(text[i])) i++;
                    }
                    var literal = text[start..i];
                    // Every comma becomes a dot before parsing, so "1,5" gives 1.5, and a literal
                    // with two separators such as "1.2.3" fails here with an error.
                    if (!double.TryParse(literal.Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                    {
                        error = CoreMessages.Localized("Constraint.RhsNotNumber", literal);
                        return false;
                    }
                    tokens.Add(new Token(TokenKind.Number, literal, value));
                    continue;
                }

                // Unbekannte Zeichenfolge: bis zum nächsten Trennzeichen für die Meldung.
                var start2 = i;
                // Collects the unrecognized run up to whitespace or an operator, so that the error
                // message can name just that fragment.
                while (i < text.Length && !char.IsWhiteSpace(text[i])
                    && text[i] is not ('(' or ')' or '+' or '-' or '*' or '·' or '×' or '−' or '/' or ':' or '^'))
                    i++;
                var fragment = text[start2..i].Trim();
                error = CoreMessages.Localized("Constraint.UnknownComponent", fragment.Length > 0 ? fragment : text.Trim());
                return false;
            }
            return true;
        }

        private static bool MatchesNameAt(string text, int index, string name)
        {
            // Compares the name ordinal-ignoring-case at the given position without allocating a
            // substring.
            if (index + name.Length > text.Length ||
                string.Compare(text, index, name, 0, name.Length, StringComparison.OrdinalIgnoreCase) != 0)
                return false;
            var after = index + name.Length;
            if (after >= text.Length) return true;
            var c = text[after];
            // Potenz folgt direkt („x²“) ist möglich; weitere Buchstaben-/Ziffernfolgen
            // gehören zu einem längeren Namen („x2a“ bleibt unbekannt).
            if (c is '²' or '³') return true;
            // A following letter, digit or underscore means the text continues as a longer
            // identifier, so "xa" does not match a factor named "x".
            return !char.IsLetterOrDigit(c) && c != '_';
        }

        public static string Render(IReadOnlyList<Token> tokens)
        {
            var builder = new System.Text.StringBuilder();
            for (var k = 0; k < tokens.Count; k++)
            {
                var token = tokens[k];
                // Plus and minus are spaced only when they act as binary operators, i.e. after an
                // operand or ")". So "a-b" renders as "a − b", but "-x" renders as "−x" and "2*-x"
                // as "2·−x".
                var needSpace = token.Kind is TokenKind.Plus or TokenKind.Minus && k > 0
                    && tokens[k - 1].Kind is not (TokenKind.Open or TokenKind.Plus
                        or TokenKind.Minus or TokenKind.Times or TokenKind.Divide or TokenKind.Power);
                if (needSpace) builder.Append(' ').Append(token.Text).Append(' ');
                else builder.Append(token.Text);
            }
            return builder.ToString().Trim();
        }
    }

    private sealed class Reader(IReadOnlyList<Token> tokens)
    {
        /// <summary>
        /// Index of the next unread token. Peek and Next do no bounds check, so every caller tests
        /// AtEnd first.
        /// </summary>
        private int _at;

        public bool AtEnd => _at >= tokens.Count;
        /// <summary>
        /// Joins the unread tokens without spaces; it is used only for error messages.
        /// </summary>
        public string Rest() => string.Concat(tokens.Skip(_at).Select(t => t.Text));

        /// <summary>
        /// Handles the lowest precedence level: products joined by + or −, applied left to right. A
        /// subtraction is done by adding the right operand scaled by −1.
        /// </summary>
        public bool TryReadSum(out Polynomial result, out string? error)
        {
            if (!TryReadProduct(out result, out error)) return false;
            while (!AtEnd && Peek().Kind is TokenKind.Plus or TokenKind.Minus)
            {
                var subtract = Next().Kind == TokenKind.Minus;
                if (!TryReadProduct(out var right, out error)) return false;
                result = result.Add(subtract ? right.Scale(-1) : right);
            }
            return true;
        }

        private bool TryReadProduct(out Polynomial result, out string? error)
        {
            if (!TryReadUnary(out result, out error)) return false;
            while (!AtEnd)
            {
                // Implizite Multiplikation: Name oder Klammer direkt nach Zahl oder Klammer („10x“).
                var implicitProduct = Peek().Kind is TokenKind.Name or TokenKind.Open
                    && _at > 0 && tokens[_at - 1].Kind is TokenKind.Number
                        or TokenKind.Close;
                if (!implicitProduct && Peek().Kind is not (TokenKind.Times or TokenKind.Divide))
                    break;
                // For an implicit product no operator token is consumed, so Next is called only
                // when an explicit operator is present.
                var divide = !implicitProduct && Next().Kind == TokenKind.Divide;
                if (!TryReadUnary(out var right, out error)) return false;
                if (!divide)
                {
                    result = result.Multiply(right);
                }
                else
                {
                    // Nur durch Konstanten teilen.
                    if (!right.TryAsConstant(out var divisor) || Math.Abs(divisor) < 1e-15)
                    {
                        error = CoreMessages.Localized("Constraint.DivisionNotConstant");
                        return false;
                    }
                    result = result.Scale(1.0 / divisor);
                }
            }
            return true;
        }

        private bool TryReadPower(out Polynomial result, out string? error)
        {
            if (!TryReadPrimary(out result, out error)) return false;
            if (AtEnd || Peek().Kind != TokenKind.Power) return true;
            // Exponent: optionale Vorzeichen, dann eine ganze Zahl bis MaxExponent.
            Next();
            var negativeExponent = false;
            // Any minus among the signs marks the exponent as negative; the exponent is then
            // rejected below, so even "x^--2" fails.
            while (!AtEnd && Peek().Kind is TokenKind.Plus or TokenKind.Minus)
                negativeExponent |= Next().Kind == TokenKind.Minus;
            // The exponent must be a plain number token, so "x^(2)" or "x^y" fails with
            // ExponentNotInteger.
            if (AtEnd || Peek().Kind != TokenKind.Number)
            {
                error = CoreMessages.Localized("Constraint.ExponentNotInteger", Rest());
                return false;
            }
            var exponent = Next().Number;
            // The exponent is accepted when it is within 1e-9 of a whole number from 0 to
            // MaxExponent. For example, 2.0000000001 rounds to 2, while 2.5 is rejected.
            if (negativeExponent || exponent < 0 || Math.Abs(exponent - Math.Round(exponent)) > 1e-9 || exponent > MaxExponent)
            {
                error = CoreMessages.Localized("Constraint.ExponentNotInteger",
                    (negativeExponent ? "−" : "") + exponent.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                return false;
            }
            result = result.Pow((int)Math.Round(exponent));
            return true;
        }

        /// <summary>
        /// The sign is applied after the power is taken, because this method calls TryReadPower
        /// for its operand. So "−x²" reads as −(x²).
        /// </summary>
        private bool TryReadUnary(out Polynomial result, out string? error)
        {
            var sign = 1.0;
            // Leading signs are folded by parity, so "--x" gives x and "-+-x" also gives x.
            while (!AtEnd && Peek().Kind is TokenKind.Plus or TokenKind.Minus)
                if (Next().Kind == TokenKind.Minus) sign = -sign;
            if (!TryReadPower(out result, out error)) return false;
            result = sign < 0 ? result.Scale(-1) : result;
            return true;
        }

        private bool TryReadPrimary(out Polynomial result, out string? error)
        {
            // The null assignment only satisfies the out contract; callers read result solely when
            // true is returned.
            result = null!;
            error = null;
            // Reached when an operator has no right operand, e.g. "x+" or "2*".
            if (AtEnd) { error = CoreMessages.Localized("Constraint.ExpressionIncomplete"); return false; }
            var token = Next();
            switch (token.Kind)
            {
                case TokenKind.Number:
                    result = Polynomial.Constant(token.Number);
                    return true;
                case TokenKind.Name:
                    result = Polynomial.Variable(token.Text);
                    return true;
                case TokenKind.Open:
                    // A parenthesized group restarts at the sum level, which is how parentheses
                    // override precedence.
                    if (!TryReadSum(out result, out error)) return false;
                    if (AtEnd || Peek().Kind != TokenKind.Close)
                    { error = CoreMessages.Localized("Constraint.BracketNotClosed"); return false; }
                    Next();
                    return true;
                // Any operator or ")" in operand position ends up here, for example the ")" in
                // "()" or the "·" in "2**3".
                default:
                    error = CoreMessages.Localized("Constraint.ExpressionUnexpected", token.Text);
                    return false;
            }
        }

        private Token Peek() => tokens[_at];
        private Token Next() => tokens[_at++];
    }
}
