/*
 * Splits a formula string into a flat list of Tokens in a single left-to-right pass. Each token
 * records its kind, its text, its starting index and, for numbers, the parsed value. The main loop
 * dispatches on the current character. Punctuation becomes a token directly, one character of
 * lookahead tells apart the two-character operators, and multi-character tokens go to helper
 * readers that advance the shared index by reference. Whitespace separates tokens and is otherwise
 * dropped. A character that fits no rule, a lone '=' or '!', a malformed number, or an unclosed
 * quote or bracket throws ExpressionSyntaxException with the offending index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dortetro.MathExpressions;

public static class Tokenizer
{
    public static List<Token> Tokenize(string input)
    {
        // Null is rejected outright. An empty or all-whitespace string returns an empty list,
        // which Parse turns into an "Empty expression" error.
        if (input is null) throw new ArgumentNullException(nameof(input));
        var tokens = new List<Token>();
        int i = 0;
        while (i < input.Length)
        {
            char c = input[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }

            // start is the index of the token's first character and becomes its Position.
            // Single-character tokens carry 0 as their numeric value.
            int start = i;

            // Each branch ends in continue or a throw, so the loop resumes at the updated index.
            switch (c)
            {
                case '(': tokens.Add(new Token(TokenType.LParen, "(", start, 0)); i++; continue;
                case ')': tokens.Add(new Token(TokenType.RParen, ")", start, 0)); i++; continue;
                case '{': tokens.Add(new Token(TokenType.LBrace, "{", start, 0)); i++; continue;
                case '}': tokens.Add(new Token(TokenType.RBrace, "}", start, 0)); i++; continue;
                case ',': tokens.Add(new Token(TokenType.Comma, ",", start, 0)); i++; continue;
                case ':': tokens.Add(new Token(TokenType.Colon, ":", start, 0)); i++; continue;
                case '+': tokens.Add(new Token(TokenType.Plus, "+", start, 0)); i++; continue;
                case '-': tokens.Add(new Token(TokenType.Minus, "-", start, 0)); i++; continue;
                case '*': tokens.Add(new Token(TokenType.Star, "*", start, 0)); i++; continue;
                case '/': tokens.Add(new Token(TokenType.Slash, "/", start, 0)); i++; continue;
                case '%': tokens.Add(new Token(TokenType.Percent, "%", start, 0)); i++; continue;
                case '^': tokens.Add(new Token(TokenType.Caret, "^", start, 0)); i++; continue;
                case '.':
                    // '.' is the operator for postfix .map().
                    // Decimal numbers like .5 are handled below.
                    if (i + 1 < input.Length && char.IsDigit(input[i + 1]))
                    {
                        ReadNumber(input, ref i, tokens);
                        continue;
                    }
                    tokens.Add(new Token(TokenType.Dot, ".", start, 0));
                    i++; continue;
                case '>':
                    // One character of lookahead picks the two-character form, e.g. ">=" becomes a
                    // single GreaterEq token and i advances by 2.
                    if (i + 1 < input.Length && input[i + 1] == '=')
                    {
                        tokens.Add(new Token(TokenType.GreaterEq, ">=", start, 0));
                        i += 2;
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.Greater, ">", start, 0));
                        i++;
                    }
                    continue;
                case '<':
                    if (i + 1 < input.Length && input[i + 1] == '=')
                    {
                        tokens.Add(new Token(TokenType.LessEq, "<=", start, 0));
                        i += 2;
                    }
                    else
                    {
                        tokens.Add(new Token(TokenType.Less, "<", start, 0));
                        i++;
                    }
                    continue;
                // '=' is only valid when doubled, so an assignment-style "a = 1" is rejected at
                // the single '='.
                case '=':
                    if (i + 1 < input.Length && input[i + 1] == '=')
                    {
                        tokens.Add(new Token(TokenType.Equals, "==", start, 0));
                        i += 2;
                        continue;
                    }
                    throw new ExpressionSyntaxException($"Unexpected '=' at position {i}", i);
                // '!' exists only as part of "!=", and there is no logical-not token.
                case '!':
                    if (i + 1 < input.Length && input[i + 1] == '=')
                    {
                        tokens.Add(new Token(TokenType.NotEquals, "!=", start, 0));
                        i += 2;
                        continue;
                    }
                    throw new ExpressionSyntaxException($"Unexpected '!' at position {i}", i);
                // Either quote kind opens a string, and it must close with the same kind.
                case '"':
                case '\'':
                    ReadStringLiteral(input, ref i, c, tokens);
                    continue;
                case '[':
                    ReadColumnRef(input, ref i, tokens);
                    continue;
                default:
                    // Digits start a number, and letters or '_' start an identifier; char.IsLetter
                    // also accepts non-ASCII letters.
                    if (char.IsDigit(c)) { ReadNumber(input, ref i, tokens); continue; }
                    if (char.IsLetter(c) || c == '_') { ReadIdentifier(input, ref i, tokens); continue; }
                    throw new ExpressionSyntaxException(
                        $"Unexpected character '{c}' at position {i}", i);
            }
        }
        return tokens;
    }

    /// <summary>
    /// Greedily takes digits and dots, then an optional exponent, and lets double.TryParse with the
    /// invariant culture validate the whole span, so '.' is the decimal separator on any machine.
    /// "1.2.3" is read in full and then rejected at its start index.
    /// </summary>
    private static void ReadNumber(string input, ref int i, List<Token> tokens)
    {
        int start = i;
        // digits, optional decimal part, optional exponent
        while (i < input.Length && (char.IsDigit(input[i]) || input[i] == '.')) i++;
        // An 'e' right after digits always begins an exponent, so "2else" is read as "2e" and
        // fails instead of splitting into a number and an identifier.
        if (i < input.Length && (input[i] == 'e' || input[i] == 'E'))
        {
            i++;
            if (i < input.Length && (input[i] == '+' || input[i] == '-')) i++;
            while (i < input.Length && char.IsDigit(input[i])) i++;
        }
        var text = input.Substring(start, i - start);
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            throw new ExpressionSyntaxException($"Invalid number literal '{text}' at position {start}", start);
        // The token keeps the literal text as written along with the parsed double.
        tokens.Add(new Token(TokenType.Number, text, start, d));
    }

    /// <summary>
    /// Names continue over letters, digits and '_', so "x1_y" is one identifier; the parser decides
    /// later whether it is a function name.
    /// </summary>
    private static void ReadIdentifier(string input, ref int i, List<Token> tokens)
    {
        int start = i;
        while (i < input.Length && (char.IsLetterOrDigit(input[i]) || input[i] == '_')) i++;
        var text = input.Substring(start, i - start);
        tokens.Add(new Token(TokenType.Identifier, text, start, 0));
    }

    /// <summary>
    /// There are no escape sequences: the literal ends at the first matching quote, so the other
    /// quote kind may appear inside, as in "it's".
    /// </summary>
    private static void ReadStringLiteral(string input, ref int i, char quote, List<Token> tokens)
    {
        int start = i;
        i++; // skip opening quote
        int contentStart = i;
        while (i < input.Length && input[i] != quote) i++;
        if (i >= input.Length)
            throw new ExpressionSyntaxException($"Unterminated string literal at position {start}", start);
        // The token text excludes the quotes, but Position points at the opening quote.
        var text = input.Substring(contentStart, i - contentStart);
        i++; // closing quote
        tokens.Add(new Token(TokenType.StringLiteral, text, start, 0));
    }

    /// <summary>
    /// Everything up to the first ']' is the column name, spaces included, so "[Unit Price]" yields
    /// Unit Price. Brackets do not nest, and "[]" gives an empty name.
    /// </summary>
    private static void ReadColumnRef(string input, ref int i, List<Token> tokens)
    {
        int start = i;
        i++; // skip '['
        int contentStart = i;
        while (i < input.Length && input[i] != ']') i++;
        if (i >= input.Length)
            throw new ExpressionSyntaxException(
                $"Missing ']' for column reference starting at position {start}", start);
        var text = input.Substring(contentStart, i - contentStart);
        i++; // skip ']'
        tokens.Add(new Token(TokenType.ColumnRef, text, start, 0));
    }
}
