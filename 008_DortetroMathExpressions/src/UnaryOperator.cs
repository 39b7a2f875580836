/*
 * Prefix signs ParseUnary wraps around an operand: negation or plain plus.
 */
namespace Dortetro.MathExpressions;

public enum UnaryOperator
{
    Negate,
    Plus,
}
