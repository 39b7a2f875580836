/*
 * Compiles a parsed math expression into a fast evaluator and per-parameter gradient functions,
 * and estimates the parameter Hessian by finite differences of that evaluator. The argument array
 * must hold the parameters in the order of parameterNames, followed by the input value when the
 * expression uses it.
 */
namespace Dortetro.Analysis.Regression;

using AutoDiff;

using Dortetro.Analysis.Regression.FunctionFamilies;

internal sealed class AutoDiffCompiled
{
    public Func<double[], double> Evaluate { get; }
    public List<Func<double[], double>> Derivatives { get; }

    public AutoDiffCompiled(string term, string[] parameterNames, string inputName = "x")
    {
        (Term termTerm, var vars) =
            MathExpressionParser.ParseExpression(term);

        // inputs: parameters + x
        var inputs = new List<Variable>();
        foreach (var name in parameterNames)
            inputs.Add(vars[name]);
        // The input variable is appended only when the expression actually contains it, so
        // constant-in-x expressions take a shorter array.
        if (!string.IsNullOrEmpty(inputName) && vars.ContainsKey(inputName))
            inputs.Add(vars[inputName]);

        var compiled = TermUtils.Compile(termTerm, inputs.ToArray());
        Evaluate = inp => compiled.Evaluate(inp);

        Derivatives = [];
        for (int paramIndex = 0; paramIndex < parameterNames.Length; paramIndex++)
        {
            int idx = paramIndex;
            // Each call computes the full gradient and picks one entry; idx holds a fixed copy of
            // the loop index for the closure.
            Derivatives.Add(inp =>
            {
                var grad = CompiledTerm.Differentiate(compiled, inp).Item1;
                double result = grad[idx];
                // Non-finite gradient entries become 0.
                return double.IsFinite(result) ? result : 0.0;
            });
        }
    }

    public double[,] Hessian(double[] point)
    {
        int n = Derivatives.Count;
        double[,] hessian = new double[n, n];
        double h = 1e-5;

        for (int i = 0; i < n; i++)
        {
            // Only the upper triangle is computed and mirrored, since the Hessian is symmetric.
            for (int j = i; j < n; j++)
            {
                var points = new double[4][];
                points[0] = (double[])point.Clone();
                points[0][i] += h;
                points[0][j] += h;

                points[1] = (double[])point.Clone();
                points[1][i] += h;
                points[1][j] -= h;

                points[2] = (double[])point.Clone();
                points[2][i] -= h;
                points[2][j] += h;

                points[3] = (double[])point.Clone();
                points[3][i] -= h;
                points[3][j] -= h;

                // When i equals j, the four points become p+2h, p, p, p-2h, giving
                // (f(p+2h)-2f(p)+f(p-2h))/(4h²).
                hessian[i, j] = (Evaluate(points[0])
                              - Evaluate(points[1])
                              - Evaluate(points[2])
                              + Evaluate(points[3])) / (4 * h * h);
                hessian[j, i] = hessian[i, j];
            }
        }
        return hessian;
    }
}
