/*
 * Declares the per-node operations that a tree walk implements, each returning a T.
 */
namespace Dortetro.MathExpressions;

public interface IExpressionVisitor<T>
{
    /// <summary>
    /// These five have no default body, so every visitor must handle them.
    /// </summary>
    T VisitNumber(NumberNode node);
    T VisitIdentifier(IdentifierNode node);
    T VisitFunctionCall(FunctionCallNode node);
    T VisitBinaryOp(BinaryOpNode node);
    T VisitUnaryOp(UnaryOpNode node);

    /// <summary>Default: vector-only node types throw NotSupportedException.</summary>
    T VisitColumnRef(ColumnRefNode node) =>
        throw new NotSupportedException("Column references are only valid in vector expressions.");

    T VisitStringLiteral(StringLiteralNode node) =>
        throw new NotSupportedException("String literals are only valid in vector expressions.");

    T VisitMapLiteral(MapLiteralNode node) =>
        throw new NotSupportedException("Map literals are only valid in vector expressions.");

    /// <summary>
    /// Because of these default bodies, a scalar-only visitor compiles without these four methods
    /// and fails only when it meets such a node.
    /// </summary>
    T VisitDotMap(DotMapNode node) =>
        throw new NotSupportedException(".map() is only valid in vector expressions.");
}
