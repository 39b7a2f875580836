/*
 * Binary operators a parsed BinaryOpNode can carry, arithmetic and comparison.
 */
namespace Dortetro.MathExpressions;

public enum BinaryOperator
{
    Add,
    Subtract,
    Multiply,
    Divide,
    Modulo,
    Power,
    Greater,
    Less,
    GreaterOrEqual,
    LessOrEqual,
    Equal,
    NotEqual,
}
