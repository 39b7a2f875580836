/*
 * Error raised by the tokenizer and parser; Position is the zero-based input index, or -1 when no
 * token is available.
 */
using System;

namespace Dortetro.MathExpressions;

public sealed class ExpressionSyntaxException : Exception
{
    public int Position { get; }

    public ExpressionSyntaxException(string message, int position = -1)
        : base(message)
    {
        Position = position;
    }
}
