namespace ObtaRen.Core.Import;

/// <summary>The design type of an imported Design-Expert study.</summary>
public enum ImportedDesignKind
{
    Unknown,
    Factorial,
    TwoLevelFractionalFactorial,
    CentralComposite,
    BoxBehnken,
    Optimal,
    Simplex,
    SimplexLattice,
    SimplexCentroid,
    MixtureScreening,
    Combined,
}
