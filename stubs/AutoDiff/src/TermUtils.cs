namespace AutoDiff;

public static class TermUtils
{
    /// <summary>Binds <paramref name="term"/> to <paramref name="variables"/>, in that order.</summary>
    public static ICompiledTerm Compile(Term term, params Variable[] variables) => new CompiledTerm(term, variables);
}
