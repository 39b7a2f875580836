using ObtaRen.Core.Design;

namespace ObtaRen.Core.Generators
{
    /// <summary>
    /// The design and any warnings from generating one.
    /// </summary>
    public sealed record DesignResult(DesignMatrix Design, IReadOnlyList<string> Warnings, AliasStructure? Aliases = null);
}
