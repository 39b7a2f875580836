namespace AutoDiff;

/// <summary>base ^ exponent, both terms.</summary>
internal sealed class Power : Term
{
    private readonly Term _base, _exponent;

    public Power(Term @base, Term exponent) { _base = @base; _exponent = exponent; }

    internal override double Eval(IReadOnlyDictionary<Variable, int> index, double[] point)
        => Math.Pow(_base.Eval(index, point), _exponent.Eval(index, point));

    internal override void Backprop(IReadOnlyDictionary<Variable, int> index, double[] point, double adjoint, double[] grad)
    {
        double b = _base.Eval(index, point);
        double e = _exponent.Eval(index, point);
        // d(b^e)/db = e * b^(e-1)
        _base.Backprop(index, point, adjoint * e * Math.Pow(b, e - 1), grad);
        // d(b^e)/de = b^e * ln b; a constant exponent contributes nothing, so skip it (ln of a negative base).
        if (_exponent is not Constant)
            _exponent.Backprop(index, point, adjoint * Math.Pow(b, e) * Math.Log(b), grad);
    }
}
