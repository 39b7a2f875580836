namespace AutoDiff;

/// <summary>A term bound to an ordered list of variables: the i-th argument is the i-th variable.</summary>
public interface ICompiledTerm
{
    double Evaluate(params double[] arg);

    /// <summary>Returns the gradient (in variable order) and the value.</summary>
    Tuple<double[], double> Differentiate(params double[] arg);
}
