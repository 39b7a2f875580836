namespace AutoDiff;

/// <summary>An input of a term; identified by reference.</summary>
public sealed class Variable : Term
{
    internal override double Eval(IReadOnlyDictionary<Variable, int> index, double[] point) => point[IndexOf(index)];

    internal override void Backprop(IReadOnlyDictionary<Variable, int> index, double[] point, double adjoint, double[] grad)
        => grad[IndexOf(index)] += adjoint;

    private int IndexOf(IReadOnlyDictionary<Variable, int> index)
        => index.TryGetValue(this, out int i)
            ? i
            : throw new ArgumentException("The term uses a variable that was not given to Compile.");
}
