using System.Collections.Generic;

namespace ObtaRen.Core.Generators;

/// <summary>One nested level: its name and the unit counts under each parent unit.</summary>
/// <param name="Name">Level name.</param>
/// <param name="CountsPerParent">Unit counts per parent unit.</param>
public sealed record NestedLevelSpec(
    string Name,
    IReadOnlyList<int> CountsPerParent);
