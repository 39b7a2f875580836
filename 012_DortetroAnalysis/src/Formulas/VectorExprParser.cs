using Dortetro.MathExpressions;

namespace Dortetro.Analysis.Formulas;

/// <summary>
/// public entry point: parses a user formula into a <see cref="VectorExpr"/>
/// using the shared <c>Dortetro.MathExpressions</c> parser and then walks
/// the resulting <see cref="ExpressionNode"/> tree to map it onto the
/// existing <see cref="VectorExpr"/> AST that the evaluator consumes.
/// </summary>
public class VectorExprParser {
  public static VectorExpr Parse(string formula) {
    // Null, empty and whitespace-only input is rejected here so the shared parser never sees it;
    // callers get the same exception type as for syntax errors.
    if (string.IsNullOrWhiteSpace(formula)) {
      throw new FormulaParseException("Formula is empty");
    }

    ExpressionNode tree;
    // Syntax errors from the shared parser are rethrown as FormulaParseException with the same
    // message, so callers only need to catch one parse exception type.
    try {
      tree = ExpressionParser.Parse(formula);
    } catch (ExpressionSyntaxException ex) {
      throw new FormulaParseException(ex.Message);
    }

    var compiler = new VectorExprCompiler();
    return tree.Accept(compiler);
  }

  /// <summary>
  /// Column references come straight from the shared parser, so this list does not go through the
  /// identifier checks the compiler applies.
  /// </summary>
  public static List<string> GetReferencedColumns(string formula) => ExpressionParser.GetReferencedColumns(formula);

  /// <summary>
  /// Walks the shared <see cref="ExpressionNode"/> AST and produces the
  /// equivalent <see cref="VectorExpr"/>. Unsupported node shapes raise a
  /// <see cref="FormulaParseException"/>.
  /// </summary>
  private sealed class VectorExprCompiler : IExpressionVisitor<VectorExpr> {
    public VectorExpr VisitNumber(NumberNode n) => new ScalarLiteral(n.Value);

    public VectorExpr VisitIdentifier(IdentifierNode n) {
      // Constant names match case-insensitively, so "PI", "Pi" and "pi" all give Math.PI. Any
      // other bare name is an error, because columns must be written in brackets.
      string low = n.Name.ToLowerInvariant();
      return low switch {
        "pi" => new ScalarLiteral(Math.PI),
        "e" => new ScalarLiteral(Math.E),
        "nan" => new ScalarLiteral(double.NaN),
        "inf" => new ScalarLiteral(double.PositiveInfinity),
        "true" => new ScalarLiteral(1),
        "false" => new ScalarLiteral(0),
        _ => throw new FormulaParseException($"Unknown identifier: '{n.Name}'. Use [brackets] for column names.")
      };
    }

    public VectorExpr VisitFunctionCall(FunctionCallNode n) {
      var args = new VectorExpr[n.Arguments.Count];
      for (int i = 0; i < args.Length; i++) {
        // Arguments are compiled left to right before the call node is built, so an error in any
        // argument stops compilation.
        args[i] = n.Arguments[i].Accept(this);
      }
      // Function names are lowercased, so the evaluator only has to match lowercase names.
      return new FunctionCall(n.Name.ToLowerInvariant(), args);
    }

    public VectorExpr VisitBinaryOp(BinaryOpNode n) {
      VectorExpr left = n.Left.Accept(this);
      VectorExpr right = n.Right.Accept(this);
      string op = n.Op switch {
        BinaryOperator.Add => "+",
        BinaryOperator.Subtract => "-",
        BinaryOperator.Multiply => "*",
        BinaryOperator.Divide => "/",
        BinaryOperator.Modulo => "%",
        BinaryOperator.Power => "^",
        BinaryOperator.Greater => ">",
        BinaryOperator.Less => "<",
        BinaryOperator.GreaterOrEqual => ">=",
        BinaryOperator.LessOrEqual => "<=",
        BinaryOperator.Equal => "==",
        BinaryOperator.NotEqual => "!=",
        _ => throw new FormulaParseException($"Unsupported operator {n.Op}")
      };
      return new BinaryOp(left, op, right);
    }

    public VectorExpr VisitUnaryOp(UnaryOpNode n) {
      VectorExpr operand = n.Operand.Accept(this);
      return n.Op switch {
        // Unary plus is a no-op; pass the operand through.
        UnaryOperator.Plus => operand,
        _ => new UnaryOp("-", operand)
      };
    }

    public VectorExpr VisitColumnRef(ColumnRefNode n) => new ColumnRef(n.ColumnName);

    public VectorExpr VisitStringLiteral(StringLiteralNode n) => new StringLiteral(n.Value);

    /// <summary>
    /// The entries are copied into a new dictionary with ordinal comparison, so key lookups are
    /// case-sensitive.
    /// </summary>
    public VectorExpr VisitMapLiteral(MapLiteralNode n) => new MapLiteral(new Dictionary<string, double>(n.Entries, StringComparer.Ordinal));

    public VectorExpr VisitDotMap(DotMapNode n) {
      VectorExpr subject = n.Source.Accept(this);
      // The cast is valid because VisitMapLiteral always returns a MapLiteral.
      MapLiteral map = (MapLiteral)VisitMapLiteral(n.Map);
      return new DotMap(subject, map);
    }
  }
}
