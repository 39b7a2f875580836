namespace ObtaRen.Core.Evaluation;

/// <summary>The response-surface design of a strategy.</summary>
public enum RsmStrategyDesign
{
    CentralComposite,
    BoxBehnken,
    IOptimal,
}
