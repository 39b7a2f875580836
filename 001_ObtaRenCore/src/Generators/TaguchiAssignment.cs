/*
 * Pairs a Taguchi array spec with a list of integer column indices.
 */
namespace ObtaRen.Core.Generators;

public sealed record TaguchiAssignment(
    TaguchiArraySpec Array,
    IReadOnlyList<int> ColumnOfFactor
);
