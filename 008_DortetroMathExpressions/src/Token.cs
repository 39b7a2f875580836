/*
 * Immutable token value holding its type, text, position and an optional number defaulting to
 * zero.
 */
namespace Dortetro.MathExpressions;

public readonly record struct Token(TokenType Type, string Text, int Position, double NumericValue = 0.0)
{
    public override string ToString() => $"{Type}({Text})";
}
