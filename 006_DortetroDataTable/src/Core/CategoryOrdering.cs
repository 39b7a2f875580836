using System;
using System.Collections.Generic;

namespace Dortetro.DataTable.Core;

/// <summary>
/// Shared category-sorting primitive. Contract: labels present in both
/// <paramref name="order"/> and <paramref name="labels"/> come first, in the
/// leading order's order, then every remaining label in the order it has in
/// <paramref name="labels"/>.
/// </summary>
public static class CategoryOrdering
{
    /// <summary>
    /// Stable sort of <paramref name="labels"/> by <paramref name="order"/>.
    /// Null/empty <paramref name="order"/> → a copy of <paramref name="labels"/>
    /// as given; labels not in <paramref name="order"/> sort after the labels
    /// that are, in their original order.
    /// </summary>
    public static List<string> Sort(
        IReadOnlyList<string> labels, IReadOnlyList<string>? order)
    {
        if (order == null || order.Count == 0)
            return new List<string>(labels);

        // Labels in order but absent from labels are skipped; duplicates in either list are
        // emitted once.
        var presentSet = new HashSet<string>(labels, StringComparer.Ordinal);
        var emitted = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>(labels.Count);
        foreach (var label in order)
            if (presentSet.Contains(label) && emitted.Add(label))
                result.Add(label);
        // Labels not already emitted keep their input order, so with labels [c,a,b] and order
        // [b,x,c] the result is [b,c,a].
        foreach (var label in labels)
            if (emitted.Add(label))
                result.Add(label);
        return result;
    }
}
