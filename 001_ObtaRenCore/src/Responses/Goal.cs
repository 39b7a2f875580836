namespace ObtaRen.Core.Responses;

/// <summary>The optimisation goal of a response.</summary>
public enum Goal
{
    Maximize,
    Minimize,
    Target,
}
