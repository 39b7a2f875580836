/*
 * Turns pairwise comparison results into letter codes, where groups sharing a letter were not
 * found different. A symmetric difference matrix is built first. A greedy pass then places every
 * group in one clique of mutually non-different groups. A second pass extends or adds cliques
 * until each non-different pair shares one, and each clique's index becomes a letter.
 */
namespace Dortetro.Analysis.MultipleComparisons;

public static class CompactLetterDisplay
{
    public static Dictionary<string, string> Compute(List<TukeyResultEntry> tukeyResults, string[] groupNames)
    {
        var k = groupNames.Length;
        
        // Build significance matrix
        var isDifferent = new bool[k, k];
        foreach (var result in tukeyResults)
        {
            // Pairs naming a group absent from groupNames are ignored; indices follow the
            // groupNames order.
            var i = Array.IndexOf(groupNames, result.GroupName1);
            var j = Array.IndexOf(groupNames, result.GroupName2);
            
            if (i >= 0 && j >= 0)
            {
                // Check both IsSignificantlyDifferent flag and p-value
                if (result.IsSignificantlyDifferent || result.PValue < 0.05)
                {
                    isDifferent[i, j] = true;
                    isDifferent[j, i] = true;
                }
            }
        }

        // Find maximal cliques
        var cliques = new List<HashSet<int>>();
        var possibleGroups = new HashSet<int>(Enumerable.Range(0, k));
        
        while (possibleGroups.Count > 0)
        {
            var clique = new HashSet<int>();
            // Each pass scans the remaining groups in ascending order; the first is always
            // accepted, so every pass removes at least one group and the loop ends.
            foreach (var group in possibleGroups.OrderBy(g => g))
            {
                bool canAdd = true;
                foreach (var c in clique)
                {
                    if (isDifferent[group, c])
                    {
                        canAdd = false;
                        break;
                    }
                }
                if (canAdd)
                {
                    clique.Add(group);
                }
            }
            cliques.Add(clique);
            foreach (var group in clique)
            {
                possibleGroups.Remove(group);
            }
        }

        // Postprocess: merge pairs into larger cliques
        for (var i = 0; i < k; i++)
        {
            for (var j = i + 1; j < k; j++)
            {
                // Example with three groups where only 0 and 2 differ: the greedy pass gives {0,1}
                // then {2}; pair (1,2) cannot join {0,1}, so {1,2} is added, giving 0 "a", 1 "ac"
                // and 2 "bc".
                if (!isDifferent[i, j] && !cliques.Any(clique => clique.Contains(i) && clique.Contains(j)))
                {
                    var found = false;
                    foreach (var clique in cliques)
                    {
                        // The first clique holding i that j fits with entirely is extended in
                        // place.
                        if (clique.Contains(i))
                        {
                            var allContained = true;
                            foreach (var node in clique)
                            {
                                if (isDifferent[j, node])
                                {
                                    allContained = false;
                                    break;
                                }
                            }
                            if (allContained)
                            {
                                clique.Add(j);
                                found = true;
                                break;
                            }
                        }
                    }
                    if (!found)
                    {
                        cliques.Add(new HashSet<int> { i, j });
                    }
                }
            }
        }

        // Assign letters
        var result_dict = new Dictionary<string, string>();
        for (var i = 0; i < k; i++)
        {
            var letters = "";
            for (var j = 0; j < cliques.Count; j++)
            {
                if (cliques[j].Contains(i))
                {
                    // Letters follow clique order, so the first clique is 'a'.
                    letters += (char)('a' + j);
                }
            }
            if (string.IsNullOrEmpty(letters))
                letters = "?";
            
            result_dict[groupNames[i]] = letters;
        }

        return result_dict;
    }
}
