using Dortetro.MathExpressions;
using Xunit;

namespace ObtaRen.Tests.MathExpressions;

public class ExpressionParserTests
{
    /// <summary>A scalar calculator over the parsed tree, as the analysis formulas implement it.</summary>
    private sealed class Calculator(Dictionary<string, double> variables) : IExpressionVisitor<double>
    {
        public double VisitNumber(NumberNode node) => node.Value;
        /// <summary>
        /// Only x and k are defined; any other name throws KeyNotFoundException.
        /// </summary>
        public double VisitIdentifier(IdentifierNode node) => variables[node.Name];
        public double VisitFunctionCall(FunctionCallNode node) => node.Name switch
        {
            "max" => node.Arguments.Max(a => a.Accept(this)),
            "sqrt" => Math.Sqrt(node.Arguments[0].Accept(this)),
            _ => throw new NotSupportedException(node.Name),
        };
        public double VisitUnaryOp(UnaryOpNode node) =>
            node.Op == UnaryOperator.Negate ? -node.Operand.Accept(this) : node.Operand.Accept(this);
        public double VisitBinaryOp(BinaryOpNode node)
        {
            double a = node.Left.Accept(this), b = node.Right.Accept(this);
            return node.Op switch
            {
                BinaryOperator.Add => a + b, BinaryOperator.Subtract => a - b,
                BinaryOperator.Multiply => a * b, BinaryOperator.Divide => a / b,
                BinaryOperator.Modulo => a % b, BinaryOperator.Power => Math.Pow(a, b),
                BinaryOperator.Greater => a > b ? 1 : 0, BinaryOperator.Equal => a == b ? 1 : 0,
                _ => throw new NotSupportedException(node.Op.ToString()),
            };
        }
    }

    /// <summary>
    /// With x=3 and k=0.5: max(3,1)*0.5+sqrt(16) = 1.5+4 = 5.5, and 3*2 &gt; 5 gives 1.
    /// </summary>
    private static double Eval(string text) =>
        ExpressionParser.Parse(text).Accept(new Calculator(new() { ["x"] = 3, ["k"] = 0.5 }));

    [Theory]
    [InlineData("1 + 2 * 3", 7)]
    [InlineData("(1 + 2) * 3", 9)]
    [InlineData("10 - 3 - 2", 5)]     // left-associative
    [InlineData("2 ^ 3 ^ 2", 512)]    // right-associative
    [InlineData("-2 ^ 2", -4)]        // power binds tighter than unary minus
    [InlineData("7 % 4 + 1.5e1", 18)]
    [InlineData("max(x, 1) * k + sqrt(16)", 5.5)]
    [InlineData("x * 2 > 5", 1)]
    public void Parsed_formulas_evaluate_with_the_usual_precedence(string text, double expected)
        => Assert.Equal(expected, Eval(text), 12);

    [Fact]
    public void Column_references_are_listed_once_and_are_refused_by_a_scalar_calculator()
    {
        // Names come in order of first appearance with repeats dropped. Brackets let a name
        // contain spaces.
        Assert.Equal(new[] { "Yield A", "b" }, ExpressionParser.GetReferencedColumns("[Yield A] + [b] * [Yield A]"));

        var node = Assert.IsType<DotMapNode>(ExpressionParser.Parse("[grp].map({'lo': -1, 'hi': 2})"));
        Assert.Equal(new ColumnRefNode("grp"), node.Source);
        Assert.Equal(-1, node.Map.Entries["lo"]);
        Assert.Equal(2, node.Map.Entries["hi"]);
        // This calculator has no handling for column references, and the test expects
        // NotSupportedException.
        Assert.Throws<NotSupportedException>(() => Eval("[grp] + 1"));
    }

    /// <summary>
    /// Position is a zero-based character index, or -1 when the text ends before the expression is
    /// complete.
    /// </summary>
    [Theory]
    [InlineData("", -1)]
    [InlineData("1 2", 2)]
    [InlineData("(1 + 2", -1)]
    [InlineData("a = b", 2)]
    [InlineData("1 < 2 < 3", 6)]
    [InlineData("3 # 4", 2)]
    [InlineData("{'a': x}", 6)]
    [InlineData("[a + 1", 0)]
    public void Bad_formulas_throw_a_syntax_error_at_the_offending_position(string text, int position)
        => Assert.Equal(position, Assert.Throws<ExpressionSyntaxException>(() => ExpressionParser.Parse(text)).Position);
}
