namespace AutoDiff;

/// <summary>A user-defined function of one term, given by its value and its derivative.</summary>
public sealed class UnaryFunc : Term
{
    private readonly Func<double, double> _eval;
    private readonly Func<double, double> _diff;
    private readonly Term _argument;

    public UnaryFunc(Func<double, double> eval, Func<double, double> diff, Term argument)
    {
        _eval = eval;
        _diff = diff;
        _argument = argument;
    }

    internal override double Eval(IReadOnlyDictionary<Variable, int> index, double[] point)
        => _eval(_argument.Eval(index, point));

    internal override void Backprop(IReadOnlyDictionary<Variable, int> index, double[] point, double adjoint, double[] grad)
        => _argument.Backprop(index, point, adjoint * _diff(_argument.Eval(index, point)), grad);
}
