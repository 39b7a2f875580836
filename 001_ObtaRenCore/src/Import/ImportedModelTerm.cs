namespace ObtaRen.Core.Import;

/// <summary>A model term of an imported study, by its label (e.g. "AB", "A^2") and its monomials.</summary>
public sealed record ImportedModelTerm(string Term)
{
    public IReadOnlyList<ImportedMonomial> Monomials { get; init; } = [];
}
