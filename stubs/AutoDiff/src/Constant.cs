namespace AutoDiff;

/// <summary>A fixed number inside a term.</summary>
public sealed class Constant : Term
{
    public Constant(double value) => Value = value;

    public double Value { get; }

    internal override double Eval(IReadOnlyDictionary<Variable, int> index, double[] point) => Value;

    internal override void Backprop(IReadOnlyDictionary<Variable, int> index, double[] point, double adjoint, double[] grad) { }
}
