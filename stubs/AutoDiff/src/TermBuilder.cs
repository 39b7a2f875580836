namespace AutoDiff;

/// <summary>Builds the elementary functions.</summary>
public static class TermBuilder
{
    public static Term Power(Term @base, double exponent) => new Power(@base, new Constant(exponent));

    public static Term Power(Term @base, Term exponent) => new Power(@base, exponent);

    public static Term Exp(Term argument) => new UnaryFunc(Math.Exp, Math.Exp, argument);

    public static Term Log(Term argument) => new UnaryFunc(Math.Log, x => 1.0 / x, argument);
}
