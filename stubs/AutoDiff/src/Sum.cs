namespace AutoDiff;

/// <summary>left + right.</summary>
internal sealed class Sum : Term
{
    private readonly Term _left, _right;

    public Sum(Term left, Term right) { _left = left; _right = right; }

    internal override double Eval(IReadOnlyDictionary<Variable, int> index, double[] point)
        => _left.Eval(index, point) + _right.Eval(index, point);

    internal override void Backprop(IReadOnlyDictionary<Variable, int> index, double[] point, double adjoint, double[] grad)
    {
        _left.Backprop(index, point, adjoint, grad);
        _right.Backprop(index, point, adjoint, grad);
    }
}
