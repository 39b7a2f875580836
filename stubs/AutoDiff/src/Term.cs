namespace AutoDiff;

/// <summary>
/// A node of a differentiable expression tree. Values are computed by <see cref="Eval"/>;
/// gradients by reverse accumulation in <see cref="Backprop"/>.
/// </summary>
public abstract class Term
{
    internal abstract double Eval(IReadOnlyDictionary<Variable, int> index, double[] point);

    /// <summary>Adds <paramref name="adjoint"/> times this term's partial derivatives to <paramref name="grad"/>.</summary>
    internal abstract void Backprop(IReadOnlyDictionary<Variable, int> index, double[] point, double adjoint, double[] grad);

    public static implicit operator Term(double value) => new Constant(value);

    public static Term operator +(Term left, Term right) => new Sum(left, right);
    public static Term operator -(Term left, Term right) => new Sum(left, new Product(new Constant(-1), right));
    public static Term operator *(Term left, Term right) => new Product(left, right);
    public static Term operator /(Term left, Term right) => new Product(left, TermBuilder.Power(right, -1));
    public static Term operator -(Term term) => new Product(new Constant(-1), term);

    public ICompiledTerm Compile(params Variable[] variables) => TermUtils.Compile(this, variables);
}
