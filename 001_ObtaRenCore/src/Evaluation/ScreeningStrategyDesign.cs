namespace ObtaRen.Core.Evaluation;

/// <summary>The screening design of the sequential strategy.</summary>
public enum ScreeningStrategyDesign
{
    FractionalFactorial,
    PlackettBurman,
    DefinitiveScreening,
}
