namespace ObtaRen.Core.Generators;

public sealed record FractionalFactorialOptions
{
    /// <summary>Centre points appended after the factorial runs.</summary>
    public int CenterPoints { get; init; }
}
