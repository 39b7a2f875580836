using AutoDiff;
using Dortetro.MathExpressions;

namespace Dortetro.Analysis.Regression.FunctionFamilies
{
    /// <summary>
    /// Parses mathematical expressions in NLR function family definitions into AutoDiff terms.
    /// Variables are registered in a case-insensitive dictionary that keeps the first-seen casing.
    /// </summary>
    public static class MathExpressionParser
    {
        /// <summary>Exception thrown when an expression cannot be compiled into an NLR term.</summary>
        public class ParseException : Exception
        {
            public ParseException(string message) : base(message) { }
        }

        /// <summary>
        /// Parses a mathematical expression and returns the term together with a lookup for the variables.
        /// </summary>
        /// <param name="input">The expression with variables enclosed in '#', e.g. "#V1# * x / (#V2# + x)".</param>
        /// <returns>The compiled term and the dictionary of variables used (keys preserve the input casing).</returns>
        public static (Term term, IReadOnlyDictionary<string, Variable> variables) ParseExpression(string input)
        {
            ExpressionNode ast;

            try
            {
                ast = ExpressionParser.Parse(input);
            }
            catch (ExpressionSyntaxException ex)
            {
                // Only syntax errors are wrapped here; unknown functions or bad arity surface
                // later from the compiler as ParseException or NotSupportedException.
                throw new ParseException("Invalid expression: " + input + " (" + ex.Message + ")");
            }

            // Case-insensitive keys mean "#V1#" and "#v1#" share one Variable, and the dictionary
            // keeps whichever casing was seen first.
            var variables = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
            var compiler = new AutoDiffCompiler(variables);
            // The visitor fills the dictionary as a side effect, so variables appear in the order
            // they are first met in the tree.
            Term term = ast.Accept(compiler);

            return (term, variables);
        }

        /// <summary>
        /// Walks the parsed AST and builds an AutoDiff term. Variables map into the shared dictionary
        /// case-insensitively; functions and constants go through the shared registry.
        /// </summary>
        private sealed class AutoDiffCompiler : IExpressionVisitor<Term>
        {
            private readonly Dictionary<string, Variable> _vars;

            public AutoDiffCompiler(Dictionary<string, Variable> vars)
            {
                _vars = vars;
            }

            public Term VisitNumber(NumberNode n) => n.Value;

            public Term VisitIdentifier(IdentifierNode n)
            {
                // "pi" in any casing is a constant, never a fitted variable, so a parameter named
                // "Pi" cannot exist in a formula.
                if (string.Equals(n.Name, "pi", StringComparison.OrdinalIgnoreCase))
                    return MathFunctionsRegistry.MathConstants.Find("pi")!.Value;

                // Reusing the existing Variable ties every occurrence of a name to one AutoDiff
                // variable, which gives a single shared gradient entry.
                if (!_vars.TryGetValue(n.Name, out var v))
                {
                    v = new Variable();
                    _vars[n.Name] = v;
                }

                return v;
            }

            public Term VisitFunctionCall(FunctionCallNode n)
            {
                // Only one-argument functions can be compiled; this check comes before the
                // argument is visited, so nested errors in extra arguments are not reported.
                if (n.Arguments.Count != 1)
                    throw new ParseException($"Function '{n.Name}' expects exactly one argument, got {n.Arguments.Count}.");

                var arg = n.Arguments[0].Accept(this);
                var fn = MathFunctionsRegistry.MathFunctions.Find(n.Name);

                // A registry entry with any other arity is rejected even though the call itself
                // has one argument.
                if (fn is null || fn.Arity != 1)
                    throw new NotSupportedException(
                        $"Function '{n.Name}' is not supported. Supported: {string.Join(", ", MathFunctionsRegistry.MathFunctions.SupportedNames)}");

                if (fn.BuildAutoDiffUnary is null)
                    throw new NotSupportedException(
                        $"Function '{n.Name}' has no derivative defined and cannot be used in an NLR formula.");

                // The registry supplies the term builder and its derivative, so new functions
                // become usable here only once they define BuildAutoDiffUnary.
                return fn.BuildAutoDiffUnary.Invoke(arg);
            }

            public Term VisitBinaryOp(BinaryOpNode n)
            {
                var l = n.Left.Accept(this);
                var r = n.Right.Accept(this);

                return n.Op switch
                {
                    BinaryOperator.Add => l + r,
                    BinaryOperator.Subtract => l - r,
                    BinaryOperator.Multiply => l * r,
                    BinaryOperator.Divide => l / r,
                    BinaryOperator.Power => TermBuilder.Power(l, r),
                    _ => throw new NotSupportedException($"Operator {n.Op} not supported in regression formulas (no comparisons/modulo).")
                };
            }

            public Term VisitUnaryOp(UnaryOpNode n)
            {
                var operand = n.Operand.Accept(this);

                // Any unary operator other than Negate passes the operand through unchanged rather
                // than failing.
                return n.Op switch
                {
                    UnaryOperator.Negate => -operand,
                    UnaryOperator.Plus => operand,
                    _ => operand
                };
            }
        }
    }
}
