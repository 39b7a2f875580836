/*
 * Builds a Euclidean minimum spanning tree with Prim's algorithm, growing from point 0. For each
 * point outside the tree it keeps the shortest known distance to the tree and the tree point that
 * gives it. The result holds the edges in the order they were added, an undirected adjacency list
 * and the summed edge length.
 */
using Dortetro.Analysis.Scagnostics.Geometry;

namespace Dortetro.Analysis.Scagnostics.Engine;

public static class MinimumSpanningTree
{
    /// <summary>
    /// O(V²) Prim's algorithm — sufficient for n ≤ a few thousand
    /// points and avoids the complexity of a full edge-list Kruskal.
    /// </summary>
    public static MstResult Build(IReadOnlyList<Point2D> points)
    {
        int n = points?.Count ?? 0;
        // Null, empty or single-point input returns no edges, an empty adjacency list rather than
        // one entry per point, and zero length.
        if (n < 2) return new MstResult(Array.Empty<Edge>(),
                                       new List<IReadOnlyList<int>>(), 0);

        var inTree = new bool[n];
        var bestDist = new double[n];
        var bestParent = new int[n];

        for (int i = 0; i < n; i++)
        {
            bestDist[i] = double.PositiveInfinity;
            bestParent[i] = -1;
        }

        inTree[0] = true;
        for (int i = 1; i < n; i++)
        {
            bestDist[i] = points[0].DistanceTo(points[i]);
            bestParent[i] = 0;
        }

        var edges = new List<Edge>(n - 1);
        var adjacency = new List<int>[n];
        for (int i = 0; i < n; i++) adjacency[i] = new List<int>();

        double total = 0.0;

        for (int iter = 0; iter < n - 1; iter++)
        {
            // Pick closest un-included point.
            int next = -1;
            double bestD = double.PositiveInfinity;
            for (int i = 0; i < n; i++)
            {
                if (!inTree[i] && bestDist[i] < bestD)
                {
                    bestD = bestDist[i];
                    next = i;
                }
            }
            // If no remaining point has a finite distance, for example because distances are NaN,
            // the loop stops and fewer than n-1 edges are returned.
            if (next < 0 || double.IsInfinity(bestD)) break;

            inTree[next] = true;
            // The parent is the tree point whose distance last lowered bestDist[next], so the edge
            // joins next to its nearest tree point.
            int from = bestParent[next];
            edges.Add(new Edge(from, next, bestD));
            total += bestD;
            adjacency[from].Add(next);
            adjacency[next].Add(from);

            // Update bestDist for each remaining point.
            for (int i = 0; i < n; i++)
                if (!inTree[i])
                {
                    double d = points[next].DistanceTo(points[i]);
                    // Only a strictly shorter distance replaces the parent, so ties keep the
                    // earlier one.
                    if (d < bestDist[i])
                    {
                        bestDist[i] = d;
                        bestParent[i] = next;
                    }
                }
        }

        var adj = new IReadOnlyList<int>[n];
        for (int i = 0; i < n; i++) adj[i] = adjacency[i];

        return new MstResult(edges, adj, total);
    }

    public sealed record Edge(int U, int V, double Length);
    public sealed record MstResult(
        IReadOnlyList<Edge>        Edges,
        IReadOnlyList<IReadOnlyList<int>> Adjacency,
        double                     TotalLength);
}
