namespace ObtaRen.Core.Responses;

/// <summary>The distribution of a response, which picks the analysis (OLS, or a binomial/Poisson GLM).</summary>
public enum ResponseDistribution
{
    Normal,
    Binomial,
    Poisson,
}
