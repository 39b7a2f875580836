namespace AutoDiff;

/// <summary>The compiled form of a term over an ordered list of variables.</summary>
public sealed class CompiledTerm : ICompiledTerm
{
    private readonly Term _term;
    private readonly Dictionary<Variable, int> _index = new();

    internal CompiledTerm(Term term, Variable[] variables)
    {
        _term = term;
        for (int i = 0; i < variables.Length; i++)
            _index[variables[i]] = i;
    }

    public double Evaluate(params double[] arg)
    {
        CheckLength(arg);
        return _term.Eval(_index, arg);
    }

    public Tuple<double[], double> Differentiate(params double[] arg)
    {
        CheckLength(arg);
        var grad = new double[arg.Length];
        _term.Backprop(_index, arg, 1.0, grad);
        return Tuple.Create(grad, _term.Eval(_index, arg));
    }

    public static Tuple<double[], double> Differentiate(ICompiledTerm term, double[] arg) => term.Differentiate(arg);

    private void CheckLength(double[] arg)
    {
        if (arg.Length != _index.Count)
            throw new ArgumentException($"Expected {_index.Count} arguments, got {arg.Length}.", nameof(arg));
    }
}
