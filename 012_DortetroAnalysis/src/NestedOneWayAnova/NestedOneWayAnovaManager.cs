/*
 * Reorders category names so those in a given order come first in that sequence, followed by the
 * remaining ones in their original order.
 */
using MathNet.Numerics.Distributions;
using Microsoft.VisualBasic;
using static System.Double;

namespace Dortetro.Analysis.NestedOneWayAnova;

public partial class NestedOneWayAnovaManager {
    private static List<string> ReorderByCategoryOrder(List<string> present, IReadOnlyList<string> order) {
        var ord = new HashSet<string>(present, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var res = new List<string>(present.Count);
        foreach (var c in order)
            if (ord.Contains(c) && seen.Add(c))
                res.Add(c);

        // The shared seen set drops repeats, so present [b,x,b,a] with order [a,b,c] gives
        // [a,b,x].
        foreach (var c in present)
            if (seen.Add(c))
                res.Add(c);

        return res;
    }
}
