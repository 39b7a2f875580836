using AutoDiff;
using Dortetro.Analysis.Formulas;
using Dortetro.Analysis.Regression.FunctionFamilies;
using Xunit;

namespace ObtaRen.Tests.Analysis;

public class FormulaAndAutoDiffTests
{
    /// <summary>
    /// A fake context with three rows. Any name gets the same values, so the Has* checks decide
    /// which names are columns: "a" is numeric and "g" is categorical.
    /// </summary>
    private sealed class Columns : IColumnContext
    {
        public int RowCount => 3;
        public bool HasNumericColumn(string name) => name == "a";
        public bool HasCategoricalColumn(string name) => name == "g";
        public double[] GetNumericValues(string name) => new[] { 1.0, 2.0, 3.0 };
        public string[] GetCategoricalValues(string name) => new[] { "lo", "hi", "lo" };
    }

    [Fact]
    public void VectorFormula_EvaluatesOperatorsFunctionsAndMaps()
    {
        var ctx = new Columns();

        // [a] = 1, 2, 3, so 3a − 2 = 1, 4, 7.
        Assert.Equal(new[] { 1.0, 4.0, 7.0 }, VectorFormulaEngine.Evaluate("[a] * 3 - 2", ctx).NumericValues);
        Assert.Equal(new[] { 0.0, 1.0, 1.0 }, VectorFormulaEngine.Evaluate("if([a] >= 2, 1, 0)", ctx).NumericValues);
        // An aggregate like mean is repeated on every row, so the result keeps the row count.
        Assert.Equal(new[] { 2.0, 2.0, 2.0 }, VectorFormulaEngine.Evaluate("mean([a])", ctx).NumericValues);
        // Comparisons give 1 for true and 0 for false, row by row.
        Assert.Equal(new[] { 1.0, 0.0, 1.0 }, VectorFormulaEngine.Evaluate("[g] == \"lo\"", ctx).NumericValues);
        Assert.Equal(new[] { "a", "g" }, VectorFormulaEngine.GetReferencedColumns("[a] + [g]").OrderBy(s => s));
        // Validate reports an unknown column by returning a message rather than throwing.
        Assert.NotNull(VectorFormulaEngine.Validate("[missing] + 1", ctx));
        // A column name without brackets is a parse error, not a column reference.
        Assert.Throws<FormulaParseException>(() => VectorFormulaEngine.Evaluate("a + 1", ctx));
    }

    [Fact]
    public void VectorFormula_RankAveragesTies()
    {
        // Values 0, 1, 1: the tied pair shares positions 2 and 3, so both get 2.5.
        var r = VectorFormulaEngine.Evaluate("rank(if([a] >= 2, 1, 0))", new Columns());

        Assert.Equal(new[] { 1.0, 2.5, 2.5 }, r.NumericValues);
    }

    [Fact]
    public void AutoDiff_GradientOfParsedRegressionFormula()
    {
        // f = a·x² + exp(b·x): ∂f/∂a = x², ∂f/∂b = x·exp(b·x); at a = 2, b = 0.5, x = 2:
        // f = 8 + e, ∂a = 4, ∂b = 2e.
        var (term, vars) = MathExpressionParser.ParseExpression("a * x^2 + exp(b * x)");
        // The order of the Compile arguments fixes the order of Evaluate's arguments and of the
        // gradient: a, b, x.
        var compiled = TermUtils.Compile(term, vars["a"], vars["b"], vars["x"]);

        var (grad, value) = compiled.Differentiate(2.0, 0.5, 2.0);

        Assert.Equal(8 + Math.E, value, 12);
        Assert.Equal(8 + Math.E, compiled.Evaluate(2.0, 0.5, 2.0), 12);
        Assert.Equal(4.0, grad[0], 12);
        Assert.Equal(2 * Math.E, grad[1], 12);
        // ∂f/∂x = 2a·x + b·exp(b·x) = 8 + 0.5e
        Assert.Equal(8 + 0.5 * Math.E, grad[2], 12);
    }
}
