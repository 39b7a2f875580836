namespace ObtaRen.Core.Import;

/// <summary>One monomial of an imported model term: a coefficient and one power per factor.</summary>
public sealed record ImportedMonomial(double Coefficient, int[] Powers);
