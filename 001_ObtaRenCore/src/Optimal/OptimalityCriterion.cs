namespace ObtaRen.Core.Optimal;

/// <summary>The criterion an optimal design is built for.</summary>
public enum OptimalityCriterion
{
    /// <summary>Maximise det(X'X): precise coefficients.</summary>
    D,

    /// <summary>Minimise the average prediction variance over the region.</summary>
    I,

    /// <summary>Minimise trace((X'X)⁻¹): the average coefficient variance.</summary>
    A,

    /// <summary>Minimise the largest prediction variance over the region.</summary>
    G,
}
