/*
 * Turns a formula string into an expression tree. Tokenizer produces the token list, and a
 * ParserState cursor walks it. A chain of recursive-descent methods, one per precedence level from
 * comparison down to atoms, each calls the next tighter level and wraps the results in nodes.
 * Every level reads and advances the same shared cursor, so the order of Consume, Match and Expect
 * calls fixes which tokens each node covers. Parse requires the whole token list to be consumed,
 * and leftovers become an ExpressionSyntaxException carrying the offending token's position.
 * GetReferencedColumns works separately, scanning the raw text for bracketed names.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Dortetro.MathExpressions;

public static class ExpressionParser
{
    public static ExpressionNode Parse(string input)
    {
        var tokens = Tokenizer.Tokenize(input);
        // Whitespace-only input also tokenizes to nothing, so it fails here with position -1.
        if (tokens.Count == 0)
            throw new ExpressionSyntaxException("Empty expression", -1);

        var state = new ParserState(tokens);
        var node = ParseExpression(state);
        // The grammar stops as soon as no rule can continue, so leftovers are reported here: the
        // second '<' in "1 < 2 < 3", for example, or a '.' that is not followed by map(.
        if (!state.AtEnd)
            throw new ExpressionSyntaxException(
                $"Unexpected token '{state.Current.Text}' at position {state.Current.Position}",
                state.Current.Position);
        return node;
    }

    /// <summary>
    /// Scans the raw formula text rather than tokens, so it needs no successful parse. A match
    /// needs at least one character between the brackets, so "[]" is not reported.
    /// </summary>
    public static List<string> GetReferencedColumns(string formula)
    {
        var result = new List<string>();
        var matches = Regex.Matches(formula, @"\[([^\]]+)\]");
        foreach (Match m in matches)
        {
            var name = m.Groups[1].Value;
            // Duplicates are dropped using case-sensitive string equality, and first-appearance
            // order is kept, e.g. "[a]+[b]*[a]" yields a, b.
            if (!result.Contains(name))
                result.Add(name);
        }
        return result;
    }

    // --- Grammar (sorted by precedence ascending = lowest first) ---
    // Comparison  : Addition (> < >= <= == !=) Addition
    // Addition    : Multiplication (+ - ) Multiplication
    // Multiplication : Unary (* / %) Unary
    // Unary       : ('-' | '+') Unary | Power
    // Power       : Postfix ('^' Unary)?            (right-assoc, binds tighter than unary)
    // Postfix     : Atom ('.map(' MapLiteral ')')*
    // Atom        : NUMBER | STRING | COLUMNREF | '(' expr ')' | MapLiteral | IDENT | IDENT '(' args ')'

    private sealed class ParserState
    {
        /// <summary>
        /// Cursor shared by all parse methods: _index points at the next unread token and only ever
        /// moves forward.
        /// </summary>
        private readonly List<Token> _tokens;
        private int _index;

        public ParserState(List<Token> tokens)
        {
            _tokens = tokens;
            _index = 0;
        }

        public bool AtEnd => _index >= _tokens.Count;
        /// <summary>
        /// Current does no bounds check, so callers test AtEnd before reading it.
        /// </summary>
        public Token Current => _tokens[_index];
        /// <summary>
        /// An out-of-range offset returns default instead of indexing past the end of the list.
        /// </summary>
        public Token Peek(int offset = 0)
            => _index + offset < _tokens.Count ? _tokens[_index + offset] : default;

        public Token Consume() => _tokens[_index++];

        /// <summary>
        /// Consumes the token only if it has the given type and reports whether it did; it is used
        /// for optional separators such as commas.
        /// </summary>
        public bool Match(TokenType t)
        {
            if (!AtEnd && Current.Type == t) { _index++; return true; }
            return false;
        }

        /// <summary>
        /// Consumes a required token or throws. At end of input the error carries position -1
        /// because there is no token to point at.
        /// </summary>
        public Token Expect(TokenType t, string what)
        {
            if (AtEnd)
                throw new ExpressionSyntaxException($"Expected {what}, got end of input", -1);
            if (Current.Type != t)
                throw new ExpressionSyntaxException(
                    $"Expected {what}, got '{Current.Text}' at position {Current.Position}", Current.Position);
            return Consume();
        }
    }

    private static ExpressionNode ParseExpression(ParserState s)
        => ParseComparison(s);

    /// <summary>
    /// There is no loop here, so one level holds at most one comparison: "1 &lt; 2 &lt; 3" leaves
    /// the second '&lt;' unread and Parse rejects it, while "(1 &lt; 2) &lt; 3" is accepted.
    /// </summary>
    private static ExpressionNode ParseComparison(ParserState s)
    {
        var left = ParseAddition(s);
        if (s.AtEnd) return left;

        // Any other token leaves op null, and the left operand is returned unchanged, so plain
        // arithmetic passes straight through.
        BinaryOperator? op = s.Current.Type switch
        {
            TokenType.Greater => BinaryOperator.Greater,
            TokenType.Less => BinaryOperator.Less,
            TokenType.GreaterEq => BinaryOperator.GreaterOrEqual,
            TokenType.LessEq => BinaryOperator.LessOrEqual,
            TokenType.Equals => BinaryOperator.Equal,
            TokenType.NotEquals => BinaryOperator.NotEqual,
            _ => null
        };
        if (op is null) return left;

        s.Consume(); // consume operator
        var right = ParseAddition(s);
        return new BinaryOpNode(op.Value, left, right);
    }

    private static ExpressionNode ParseAddition(ParserState s)
    {
        var left = ParseMultiplication(s);
        // Folding each result into left makes this left-associative: "8 - 3 - 2" becomes (8 - 3) -
        // 2 = 3.
        while (!s.AtEnd && (s.Current.Type == TokenType.Plus || s.Current.Type == TokenType.Minus))
        {
            var op = s.Consume().Type == TokenType.Plus ? BinaryOperator.Add : BinaryOperator.Subtract;
            var right = ParseMultiplication(s);
            left = new BinaryOpNode(op, left, right);
        }
        return left;
    }

    private static ExpressionNode ParseMultiplication(ParserState s)
    {
        var left = ParseUnary(s);
        // Same left fold as addition, e.g. "8 / 4 / 2" becomes (8 / 4) / 2 = 1.
        while (!s.AtEnd && (s.Current.Type == TokenType.Star
                            || s.Current.Type == TokenType.Slash
                            || s.Current.Type == TokenType.Percent))
        {
            var op = s.Consume().Type switch
            {
                TokenType.Star => BinaryOperator.Multiply,
                TokenType.Slash => BinaryOperator.Divide,
                TokenType.Percent => BinaryOperator.Modulo,
                _ => BinaryOperator.Multiply
            };
            var right = ParseUnary(s);
            left = new BinaryOpNode(op, left, right);
        }
        return left;
    }

    /// <summary>
    /// Prefix signs recurse, so "--x" nests two Negate nodes. The operand ends up in ParsePower, so
    /// "-2^2" becomes Negate(2^2), which is -4.
    /// </summary>
    private static ExpressionNode ParseUnary(ParserState s)
    {
        if (!s.AtEnd && s.Current.Type == TokenType.Minus)
        {
            s.Consume();
            return new UnaryOpNode(UnaryOperator.Negate, ParseUnary(s));
        }
        if (!s.AtEnd && s.Current.Type == TokenType.Plus)
        {
            s.Consume();
            return new UnaryOpNode(UnaryOperator.Plus, ParseUnary(s));
        }
        return ParsePower(s);
    }

    private static ExpressionNode ParsePower(ParserState s)
    {
        var baseNode = ParsePostfix(s);
        // Only one caret is handled here. Chains still work because the exponent goes through
        // ParseUnary, which reaches ParsePower again, and that path also allows a signed exponent
        // such as "2^-1".
        if (!s.AtEnd && s.Current.Type == TokenType.Caret)
        {
            s.Consume();
            // Right-associative: 2^3^2 = 2^9 = 512
            var exp = ParseUnary(s);
            return new BinaryOpNode(BinaryOperator.Power, baseNode, exp);
        }
        return baseNode;
    }

    private static ExpressionNode ParsePostfix(ParserState s)
    {
        var node = ParseAtom(s);
        // A '.' not followed by map and '(' ends the loop without consuming anything, leaving the
        // '.' for Parse or an enclosing Expect to reject. Several .map calls chain, each wrapping
        // the previous node.
        while (!s.AtEnd && s.Current.Type == TokenType.Dot)
        {
            // .map({...}) — the only legal postfix
            if (s.Peek(1).Type != TokenType.Identifier || s.Peek(1).Text != "map")
                break;
            if (s.Peek(2).Type != TokenType.LParen)
                break;
            // All three tokens are consumed only after the lookahead has confirmed them.
            s.Consume(); // .
            s.Consume(); // map
            s.Consume(); // (
            // The argument must be a braced map literal; ParseMapLiteral throws on anything else.
            var map = ParseMapLiteral(s);
            s.Expect(TokenType.RParen, "')' to close .map(");
            node = new DotMapNode(node, map);
        }
        return node;
    }

    private static ExpressionNode ParseAtom(ParserState s)
    {
        if (s.AtEnd)
            throw new ExpressionSyntaxException("Unexpected end of expression", -1);

        var tok = s.Current;
        switch (tok.Type)
        {
            case TokenType.Number:
                s.Consume();
                return new NumberNode(tok.NumericValue);

            case TokenType.StringLiteral:
                s.Consume();
                return new StringLiteralNode(tok.Text);

            case TokenType.ColumnRef:
                s.Consume();
                return new ColumnRefNode(tok.Text);

            // Parentheses create no node of their own. The inner tree is returned directly, which
            // is how grouping overrides precedence.
            case TokenType.LParen:
                s.Consume();
                var inner = ParseExpression(s);
                s.Expect(TokenType.RParen, "')'");
                return inner;

            // The '{' is left unconsumed for ParseMapLiteral to Expect.
            case TokenType.LBrace:
                return ParseMapLiteral(s);

            case TokenType.Identifier:
                s.Consume();
                // Function call?
                if (!s.AtEnd && s.Current.Type == TokenType.LParen)
                {
                    s.Consume();
                    var args = new List<ExpressionNode>();
                    // An immediate ')' gives an empty argument list. A trailing comma, as in
                    // "f(1,)", fails because ParseAtom then meets ')'.
                    if (!s.AtEnd && s.Current.Type != TokenType.RParen)
                    {
                        args.Add(ParseExpression(s));
                        while (s.Match(TokenType.Comma))
                            args.Add(ParseExpression(s));
                    }
                    s.Expect(TokenType.RParen, "')' to close function call");
                    return new FunctionCallNode(tok.Text, args);
                }
                // A bare name with no following '(' becomes an IdentifierNode.
                return new IdentifierNode(tok.Text);

            default:
                throw new ExpressionSyntaxException(
                    $"Unexpected token '{tok.Text}' at position {tok.Position}", tok.Position);
        }
    }

    /// <summary>
    /// Keys must be string literals and values numbers. "{}" is allowed, but a trailing comma fails
    /// because ParseMapEntry then finds '}' where a key should be.
    /// </summary>
    private static MapLiteralNode ParseMapLiteral(ParserState s)
    {
        s.Expect(TokenType.LBrace, "'{'");
        var entries = new Dictionary<string, double>();
        if (!s.AtEnd && s.Current.Type != TokenType.RBrace)
        {
            ParseMapEntry(s, entries);
            while (s.Match(TokenType.Comma))
                ParseMapEntry(s, entries);
        }
        s.Expect(TokenType.RBrace, "'}'");
        return new MapLiteralNode(entries);
    }

    private static void ParseMapEntry(ParserState s, Dictionary<string, double> entries)
    {
        if (s.AtEnd || s.Current.Type != TokenType.StringLiteral)
            throw new ExpressionSyntaxException(
                $"Map key must be a string literal, got '{(s.AtEnd ? "<end>" : s.Current.Text)}'",
                s.AtEnd ? -1 : s.Current.Position);
        var key = s.Consume().Text;
        s.Expect(TokenType.Colon, "':'");

        // Number (with optional leading minus handled here since JSON allows it)
        var neg = s.Match(TokenType.Minus);
        // Only a numeric literal with at most one minus sign is accepted, so "--1" or a column
        // reference here throws.
        if (s.AtEnd || s.Current.Type != TokenType.Number)
            throw new ExpressionSyntaxException(
                $"Map value must be a number, got '{(s.AtEnd ? "<end>" : s.Current.Text)}'",
                s.AtEnd ? -1 : s.Current.Position);
        var val = s.Consume().NumericValue;
        // Indexer assignment means a repeated key keeps its last value: {"a": 1, "a": 2} stores a
        // = 2.
        entries[key] = neg ? -val : val;
    }
}
