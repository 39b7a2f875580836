/*
 * Defines the expression syntax tree as immutable sealed records under one abstract base. Each
 * node's Accept makes one double-dispatch call into the matching IExpressionVisitor method. An
 * evaluator or printer walks the tree by calling Accept again on child nodes such as Left, Right,
 * Operand and Arguments.
 */
namespace Dortetro.MathExpressions;

public abstract record ExpressionNode
{
    /// <summary>
    /// Each record passes itself as its concrete type, so the right visitor overload is chosen at
    /// compile time with no type checks.
    /// </summary>
    public abstract T Accept<T>(IExpressionVisitor<T> visitor);
}

public sealed record NumberNode(double Value) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitNumber(this);
}

public sealed record IdentifierNode(string Name) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitIdentifier(this);
}

public sealed record FunctionCallNode(string Name, IReadOnlyList<ExpressionNode> Arguments) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitFunctionCall(this);
}

public sealed record BinaryOpNode(BinaryOperator Op, ExpressionNode Left, ExpressionNode Right) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitBinaryOp(this);
}

public sealed record UnaryOpNode(UnaryOperator Op, ExpressionNode Operand) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitUnaryOp(this);
}

public sealed record ColumnRefNode(string ColumnName) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitColumnRef(this);
}

public sealed record StringLiteralNode(string Value) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitStringLiteral(this);
}

public sealed record MapLiteralNode(IReadOnlyDictionary<string, double> Entries) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitMapLiteral(this);
}

/// <summary>
/// Map is typed as MapLiteralNode rather than any node, so a DotMapNode can only pair a source
/// expression with a literal string-to-number table.
/// </summary>
public sealed record DotMapNode(ExpressionNode Source, MapLiteralNode Map) : ExpressionNode
{
    public override T Accept<T>(IExpressionVisitor<T> visitor) => visitor.VisitDotMap(this);
}
