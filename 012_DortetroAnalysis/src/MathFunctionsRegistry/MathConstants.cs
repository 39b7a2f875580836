/*
 * Holds a fixed catalog of math constants (pi and e) with their numeric values and LaTeX commands,
 * built once when the class is first used. Every alias maps to its definition in a
 * case-insensitive dictionary, and the three public members read from that same map.
 */
namespace Dortetro.Analysis.MathFunctionsRegistry;

/// <summary>
/// Catalog of math constants with their values and LaTeX commands.
/// </summary>
public static class MathConstants
{
    // Lookup is case-insensitive over every alias of each constant.
    private static readonly Dictionary<string, MathConstantDef> _byName = BuildRegistry();

    private static Dictionary<string, MathConstantDef> BuildRegistry()
    {
        var defs = new[] {
            new MathConstantDef {
                CanonicalName = "pi",
                Aliases = new[] { "pi" },
                Value = Math.PI,
                LatexCommand = @"\pi",
            },
            new MathConstantDef {
                CanonicalName = "e",
                Aliases = new[] { "e" },
                Value = Math.E,
                LatexCommand = "e",
            },
        };

        var map = new Dictionary<string, MathConstantDef>(StringComparer.OrdinalIgnoreCase);
        foreach (var def in defs)
        {
            foreach (var alias in def.Aliases)
            {
                // TryAdd returns false for an alias already taken, so a repeated alias fails
                // static initialization, and the class is then unusable through a
                // TypeInitializationException.
                if (!map.TryAdd(alias, def))
                    throw new InvalidOperationException(
                        $"MathConstants: duplicate alias '{alias}' on '{def.CanonicalName}'");
            }
        }
        return map;
    }

    public static MathConstantDef Find(string name)
        => _byName.TryGetValue(name, out var def) ? def : null;

    /// <summary>
    /// Distinct is needed because a definition with several aliases appears once per alias among
    /// the dictionary values.
    /// </summary>
    public static IReadOnlyCollection<MathConstantDef> All => _byName.Values.Distinct().ToList();

    public static IReadOnlySet<string> SupportedNames => _byName.Keys.ToHashSet();
}
