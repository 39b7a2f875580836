/*
 * Immutable record pairing a defining relation and resolution with per-key alias lists.
 */
using System.Collections.Generic;

namespace ObtaRen.Core.Generators;

public sealed record AliasStructure(IReadOnlyList<string> DefiningRelation, int Resolution, IReadOnlyDictionary<string, IReadOnlyList<string>> Aliases);
