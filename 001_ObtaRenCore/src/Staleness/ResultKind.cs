namespace ObtaRen.Core.Staleness
{
    /// <summary>The result sections whose staleness is tracked, in display order.</summary>
    public enum ResultKind
    {
        DesignEvaluation,
        ModelFit,
        Diagnostics,
        Optimization,
        Simulation,
    }
}
