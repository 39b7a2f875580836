namespace ObtaRen.Core.Design;

/// <summary>The design classes the program can build.</summary>
public enum DesignKind
{
    /// <summary>
    /// Each member is one design class; the classes offered depend on the design purpose.
    /// </summary>
    FullFactorial,
    FractionalFactorial,
    MinRunResIV,
    MinRunResV,
    PlackettBurman,
    DefinitiveScreening,
    CentralComposite,
    BoxBehnken,
    Optimal,
    LatinHypercube,
    Taguchi,
    RobustParameterDesign,
    Nested,
    SimplexLattice,
    SimplexCentroid,
    ExtremeVertices,
    MixtureOptimal,
    MixtureProcessCrossed,
    MixtureAmount,
}
