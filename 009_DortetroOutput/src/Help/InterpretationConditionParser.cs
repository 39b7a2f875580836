/*
 * Turns a predicate string into a tree of Condition objects by recursive descent. TryParse creates
 * a Parser whose methods all share one cursor, _pos; each reader skips whitespace first and moves
 * the cursor only when it matches. ParseOr calls ParseAnd, which calls ParseCmp, so && binds
 * tighter than ||, and a parenthesis recurses back into ParseExpr. Syntax errors are thrown as
 * FormatException inside the parser, and TryParse turns them into null.
 */
using System;

namespace Dortetro.Output.Help;

/// <summary>
/// Tiny recursive-descent parser for <see cref="InterpretationCue.Predicate"/> strings. Supports a small DSL
/// of the form <c>field op literal</c>, combined with <c>&amp;&amp;</c>, <c>||</c>, and parentheses. Returns
/// <c>null</c> on any syntax error so the caller can degrade gracefully (an unparseable predicate must never
/// crash the evaluator at render time).
///
/// Grammar:
/// <code>
/// expr     := or
/// or       := and ('||' and)*
/// and      := cmp ('&amp;&amp;' cmp)*
/// cmp      := (expr)
///           | IDENT ('&lt;' | '&gt;' | '&lt;=' | '&gt;=' | '==' | '!=') NUMBER
///           | IDENT 'in [' NUMBER ',' NUMBER ']'
/// IDENT    := [A-Za-z][A-Za-z0-9_]*
/// NUMBER   := -?[0-9]+(\.[0-9]+)?
/// </code>
/// Whitespace tolerant; identifiers are case-sensitive; numbers parse with the invariant culture.
/// </summary>
public static class InterpretationConditionParser
{
    public static Condition? TryParse(string? expr)
    {
        // A blank or whitespace-only predicate counts as no condition, so it yields AlwaysTrue
        // rather than null.
        if (string.IsNullOrWhiteSpace(expr))
        {
            return AlwaysTrue.Instance;
        }

        try
        {
            Parser p = new(expr);
            Condition result = p.ParseExpr();
            // Text left after a complete expression makes the whole parse fail; for example, "x >
            // 1 y" reads the comparison, stops at "y", and returns null.
            return p.AtEnd ? result : null;
        }
        catch
        {
            // Catches the FormatException thrown by the parser along with any other exception, so
            // a caller only ever sees null on failure.
            return null;
        }
    }

    private sealed class Parser
    {
        private readonly string _src;
        private int _pos;

        public Parser(string src) { _src = src; _pos = 0; }

        public bool AtEnd { get { SkipWs(); return _pos >= _src.Length; } }

        public Condition ParseExpr() => ParseOr();

        /// <summary>
        /// The loop builds the tree from the left: "a&lt;1 || b&lt;2 || c&lt;3" becomes
        /// Or(Or(a,b),c).
        /// </summary>
        private Condition ParseOr()
        {
            Condition left = ParseAnd();
            while (TryConsume("||"))
            {
                left = new OrExpr(left, ParseAnd());
            }
            return left;
        }

        private Condition ParseAnd()
        {
            Condition left = ParseCmp();
            while (TryConsume("&&"))
            {
                left = new AndExpr(left, ParseCmp());
            }
            return left;
        }

        private Condition ParseCmp()
        {
            SkipWs();
            if (TryConsume("("))
            {
                Condition inner = ParseExpr();
                SkipWs();
                if (!TryConsume(")")) throw new FormatException("missing ')'");
                return inner;
            }

            string ident = ReadIdent();
            SkipWs();
            // The word-boundary check keeps "in" from matching the start of a longer word; for
            // example, in "x inside > 3" it is rejected and ReadCmpOp then fails on "inside".
            if (TryConsumeKeyword("in"))
            {
                SkipWs();
                if (!TryConsume("[")) throw new FormatException("missing '[' after 'in'");
                double lo = ReadNumber();
                SkipWs();
                if (!TryConsume(",")) throw new FormatException("missing ',' inside 'in [...]'");
                double hi = ReadNumber();
                SkipWs();
                if (!TryConsume("]")) throw new FormatException("missing ']' after 'in [...]'");
                // The bounds are swapped when reversed, so "in [5, 1]" gives the same range as "in
                // [1, 5]".
                if (lo > hi) { (lo, hi) = (hi, lo); }
                return new InRange(ident, lo, hi);
            }
            else
            {
                string op = ReadCmpOp();
                double value = ReadNumber();
                return new Comparison(ident, op, value);
            }
        }

        private string ReadIdent()
        {
            SkipWs();
            int start = _pos;
            // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
            while (_pos < _src.Length && (char.IsLetterOrDigit(_src[_pos]) || _src[_pos] == '_'))
            {
                _pos++;
            }
            if (start == _pos) throw new FormatException("expected identifier");
            string ident = _src[start.._pos];
            // A token that starts with a digit, such as "1x", is read in full and then rejected
            // here.
            if (!char.IsLetter(ident[0])) throw new FormatException($"identifier '{ident}' must start with a letter");
            return ident;
        }

        private string ReadCmpOp()
        {
            SkipWs();
            // Two-character operators are tried first; otherwise "<=" would match "<" and the "="
            // would then fail in ReadNumber.
            foreach (string op in new[] { "<=", ">=", "==", "!=" })
            {
                if (TryConsume(op)) return op;
            }
            if (TryConsume("<")) return "<";
            if (TryConsume(">")) return ">";
            throw new FormatException("expected comparison operator");
        }

        private double ReadNumber()
        {
            SkipWs();
            int start = _pos;
            if (_pos < _src.Length && _src[_pos] == '-') _pos++;
            while (_pos < _src.Length && (char.IsDigit(_src[_pos]) || _src[_pos] == '.')) _pos++;
            if (_pos == start) throw new FormatException("expected number");
            string raw = _src[start.._pos];
            if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out double value))
            {
                throw new FormatException($"invalid number '{raw}'");
            }
            return value;
        }

        private bool TryConsume(string lit)
        {
            SkipWs();
            if (_pos + lit.Length > _src.Length) return false;
            // The comparison is ordinal and case-sensitive, and the cursor moves only when every
            // character matches.
            if (string.CompareOrdinal(_src, _pos, lit, 0, lit.Length) != 0) return false;
            _pos += lit.Length;
            return true;
        }

        private bool TryConsumeKeyword(string kw)
        {
            SkipWs();
            if (_pos + kw.Length > _src.Length) return false;
            if (string.CompareOrdinal(_src, _pos, kw, 0, kw.Length) != 0) return false;
            int next = _pos + kw.Length;
            if (next < _src.Length && (char.IsLetterOrDigit(_src[next]) || _src[next] == '_')) return false;
            _pos += kw.Length;
            return true;
        }

        private void SkipWs()
        {
            while (_pos < _src.Length && char.IsWhiteSpace(_src[_pos])) _pos++;
        }
    }
}
