namespace ObtaRen.Core.Optimal;

/// <summary>How the optimal-design search exchanges points.</summary>
public enum ExchangeStrategy
{
    /// <summary>Coordinate exchange: one factor of one run at a time, over the factor's levels.</summary>
    CoordinateExchange,

    /// <summary>Fedorov exchange: whole runs swapped against a candidate set.</summary>
    Fedorov,
}
