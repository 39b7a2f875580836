using System.Globalization;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Generators;

/// <summary>
/// A two-(or more-)stage nested hierarchy: units at the top level, subunits within them, …,
/// leaves at the bottom — e.g. Batch: 3 > SubBatch: 2 > Sample: 3. Each level is a
/// categorical factor whose labels carry the level name ("Batch" has labels
/// "Batch1…Batchk"); a subunit's index restarts beneath each parent.
/// Unbalanced nesting is modeled with one count per parent unit (the comma-separated
/// form of the specification string).
/// </summary>
public sealed class NestedDesignSpec
{
    public NestedDesignSpec(
        IReadOnlyList<NestedLevelSpec> levels,
        IReadOnlyList<int>? replicates = null)
    {
        ArgumentNullException.ThrowIfNull(levels);
        if (levels.Count == 0)
        {
            throw new ArgumentException("A nested design needs at least one hierarchy level.", nameof(levels));
        }

        // Names are compared trimmed and case-insensitively, so " Batch" and "batch" collide.
        if (levels.Select(l => l.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != levels.Count
            || levels.Any(l => string.IsNullOrWhiteSpace(l.Name)))
        {
            throw new ArgumentException("Hierarchy level names must be non-empty and unique.", nameof(levels));
        }

        Levels = levels;

        // Walk the hierarchy top-down to validate per-level counts and find the unit totals.
        var units = 1;
        for (var i = 0; i < levels.Count; i++)
        {
            var counts = levels[i].CountsPerParent;
            if (counts is null || counts.Count == 0 || counts.Any(c => c < 1))
            {
                throw new ArgumentException($"Level '{levels[i].Name}': counts must be positive.", nameof(levels));
            }

            // A per-parent list must match the unit count of the level above; the top level has
            // one parent, so it takes a single count.
            if (counts.Count != 1 && counts.Count != units)
            {
                throw new ArgumentException(
                    $"Level '{levels[i].Name}': give one count (balanced) or exactly one per parent unit ({units}).",
                    nameof(levels));
            }

            // Balanced multiplies, unbalanced sums; Batch: 3 > Sample: 2,3,2 gives 3 then 7 units.
            units = counts.Count == 1 ? units * counts[0] : counts.Sum();
        }

        // Only the first count is checked, so this relies on the top level having a single parent.
        if (levels[0].CountsPerParent[0] < 2)
        {
            throw new ArgumentException("The top level needs at least two units.", nameof(levels));
        }

        // Missing or empty replicates default to one run per leaf.
        Replicates = replicates is { Count: > 0 } ? replicates : [1];
        if (Replicates.Any(r => r < 1))
        {
            throw new ArgumentException("Replicate counts must be positive.", nameof(replicates));
        }

        // Per-leaf replicates must match the lowest-level unit total, since Emit indexes them by
        // leaf in walk order.
        if (Replicates.Count != 1 && Replicates.Count != UnitsAtLevel(levels.Count - 1))
        {
            throw new ArgumentException(
                $"Replicates: give one count (balanced) or exactly one per lowest-level unit ({UnitsAtLevel(levels.Count - 1)}).",
                nameof(replicates));
        }
    }

    public IReadOnlyList<NestedLevelSpec> Levels { get; }

    /// <summary>Replicate measurements per lowest-level unit; a single entry repeats for all units.</summary>
    public IReadOnlyList<int> Replicates { get; }

    /// <summary>Number of units at a hierarchy level (0 = top).</summary>
    public int UnitsAtLevel(int level)
    {
        var units = 1;
        for (var i = 0; i <= level; i++)
        {
            var counts = Levels[i].CountsPerParent;
            units = counts.Count == 1 ? units * counts[0] : counts.Sum();
        }

        return units;
    }

    public int TotalRuns => Replicates.Count == 1
        ? UnitsAtLevel(Levels.Count - 1) * Replicates[0]
        : Replicates.Sum();

    public bool IsBalanced => Levels.All(l => l.CountsPerParent.Count == 1) && Replicates.Count == 1;

    /// <summary>
    /// Parses the engineer-facing hierarchy syntax; each segment is <c>name: count</c> for a
    /// balanced level or <c>name: c1,c2,…</c> for one count per parent, and the final segment
    /// <c>n: r</c> (or <c>n: r1,r2,…</c>) sets replicates:
    /// <c>Batch: 3 > SubBatch: 2 > Sample: 3 > n: 2</c>, or the unbalanced
    /// <c>Batch: 3 > Sample: 2,3,2</c>.
    /// </summary>
    public static NestedDesignSpec Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new FormatException("Empty nested-design specification.");
        }

        // Empty segments are dropped, so a stray or trailing '>' does not create a level.
        var segments = text.Split(['>'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var levels = new List<NestedLevelSpec>();
        IReadOnlyList<int>? replicates = null;
        for (var i = 0; i < segments.Length; i++)
        {
            // Splitting into at most 2 pieces leaves any further colon in the count text, where it
            // fails integer parsing.
            var parts = segments[i].Split([':'], 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || parts[0].Length == 0)
            {
                throw new FormatException($"Segment '{segments[i]}' is not of the form 'Name: count[,count,…]'.");
            }

            // Both ',' and ';' separate counts. Zero or negative values parse here and are
            // rejected by the constructor.
            var counts = parts[1].Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : throw new FormatException($"'{s}' in segment '{segments[i]}' is not an integer."))
                .ToArray();
            if (counts.Length == 0)
            {
                throw new FormatException($"Segment '{segments[i]}' has no counts.");
            }

            // The name "n", in any case, is reserved for replicates and cannot be a level name.
            if (string.Equals(parts[0], "n", StringComparison.OrdinalIgnoreCase))
            {
                if (i != segments.Length - 1)
                {
                    throw new FormatException("The replicate segment 'n:' must come last.");
                }

                replicates = counts;
            }
            else
            {
                levels.Add(new NestedLevelSpec(parts[0], counts));
            }
        }

        return new NestedDesignSpec(levels, replicates);
    }

    /// <summary>Compacts back to the specification string for recipe persistence.</summary>
    public string ToSpecString()
    {
        var ci = CultureInfo.InvariantCulture;
        var parts = Levels
            .Select(l => l.Name + ": " + string.Join(",", l.CountsPerParent.Select(c => c.ToString(ci))))
            .ToList();
        // The replicate segment is always written, even as "n: 1", and Parse reads it back the
        // same way.
        parts.Add("n: " + string.Join(",", Replicates.Select(r => r.ToString(ci))));
        return string.Join(" > ", parts);
    }

    /// <summary>
    /// One categorical factor per hierarchy level; labels are the level name followed by
    /// the unit index within its parent.
    /// </summary>
    public IReadOnlyList<Factor> BuildFactors()
    {
        var factors = new List<Factor>(Levels.Count);
        for (var level = 0; level < Levels.Count; level++)
        {
            var counts = Levels[level].CountsPerParent;
            // Labels cover the widest parent, so narrower parents use only the leading labels.
            var arity = counts.Max();

            // Labels run 1..n over the largest count per parent, with at least two labels.
            if (arity < 2)
            {
                arity = 2;
            }

            var labels = Enumerable.Range(1, arity).Select(i => $"{Levels[level].Name}{i}");
            factors.Add(new CategoricalFactor(Levels[level].Name, labels, CategoricalCoding.Effect));
        }

        return factors;
    }
}

public sealed class NestedDesignGenerator : IDesignGenerator
{
    public string Family => "Nested (Hierarchical)";

    public DesignCapabilities Capabilities { get; } = new()
    {
        FactorTypes = [FactorType.Categorical],
        DefinesOwnFactors = true,
    };

    public DesignResult Generate(NestedDesignSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        var factors = spec.BuildFactors();
        var rows = new List<double[]>();
        var kinds = new List<RunKind>();
        var lowestUnit = 0;
        // prefix is shared and overwritten during the walk; each leaf run clones it. lowestUnit
        // counts leaves across the whole walk.
        Emit(spec, 0, new double[spec.Levels.Count], 0, rows, kinds, ref lowestUnit);

        var values = new double[rows.Count, factors.Count];
        for (var row = 0; row < rows.Count; row++)
        {
            for (var column = 0; column < factors.Count; column++)
            {
                values[row, column] = rows[row][column];
            }
        }

        var unitNote = $"Nested design: {spec.Levels.Count} hierarchy level(s), "
            + $"{spec.UnitsAtLevel(spec.Levels.Count - 1)} lowest-level units, {rows.Count} runs"
            + (spec.IsBalanced ? " (balanced)." : " (unbalanced).");
        var notes = new List<string> { unitNote };
        return new DesignResult(new DesignMatrix(factors, values, kinds), notes);
    }

    /// <summary>
    /// Depth-first walk down the hierarchy: every unit at a level is visited in order, and a
    /// child level's ordinals run contiguously within its parent. Leaf units emit their
    /// replicates; the first run of each leaf is a nested run, the rest are replicates.
    /// </summary>
    private static void Emit(
        NestedDesignSpec spec,
        int level,
        double[] prefix,
        int parentOrdinal,
        List<double[]> rows,
        List<RunKind> kinds,
        ref int lowestUnit)
    {
        var counts = spec.Levels[level].CountsPerParent;
        // Per-parent counts are indexed by the parent's global ordinal at the level above, not by
        // its index within its own parent.
        var units = counts.Count == 1 ? counts[0] : counts[parentOrdinal];

        // Child ordinals are contiguous within each parent.
        var childOrdinalBase = ChildOrdinalBase(spec, level, parentOrdinal);
        for (var unit = 0; unit < units; unit++)
        {
            // Factor values are 0-based unit indices within the parent, matching label order
            // Name1, Name2, and so on.
            prefix[level] = unit;
            var ordinal = childOrdinalBase + unit;
            if (level == spec.Levels.Count - 1)
            {
                // lowestUnit advances in depth-first order, which matches the order the per-leaf
                // replicate list is given in.
                var replicates = spec.Replicates.Count == 1 ? spec.Replicates[0] : spec.Replicates[lowestUnit];
                lowestUnit++;
                for (var replicate = 0; replicate < replicates; replicate++)
                {
                    rows.Add((double[])prefix.Clone());
                    kinds.Add(replicate == 0 ? RunKind.Nested : RunKind.Replicate);
                }

                continue;
            }

            Emit(spec, level + 1, prefix, ordinal, rows, kinds, ref lowestUnit);
        }
    }

    private static int ChildOrdinalBase(NestedDesignSpec spec, int level, int parentOrdinal)
    {
        var counts = spec.Levels[level].CountsPerParent;
        if (counts.Count == 1)
        {
            // Balanced children of parent p start at p·count; with 2 per parent, parent 3's
            // children start at 6.
            return parentOrdinal * counts[0];
        }

        // Unbalanced children start after all earlier parents' counts; with 2,3,2, parent 2 starts
        // at 5.
        var ordinal = 0;
        for (var p = 0; p < parentOrdinal; p++)
        {
            ordinal += counts[p];
        }

        return ordinal;
    }
}
