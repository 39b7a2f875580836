/*
 * Stores directed edges between CellReference values and keeps the graph free of cycles.
 * TryAddEdge inserts the edge, runs a full cycle check, and removes the edge again if a cycle
 * appears. Every public member takes the same lock; HasCycle takes it again when called from
 * TryAddEdge, which works because C# lock is reentrant. A node exists only as the source or target
 * of an edge.
 */
using System;
using System.Collections.Generic;

namespace Dortetro.Output.References;

/// <summary>
/// Directed dependency graph between cells/blocks/plots. Node CYCLE detection uses Tarjan's algorithm.
/// </summary>
public sealed class ReferenceGraph
{
    /// <summary>
    /// Maps each source to its targets; a source whose set would become empty is removed, so no key
    /// maps to an empty set.
    /// </summary>
    private readonly Dictionary<CellReference, HashSet<CellReference>> _edges = new();

    private readonly object _lock = new();

    /// <summary>May only add the edge if it doesn't create a cycle; otherwise returns false.</summary>
    public bool TryAddEdge(CellReference source, CellReference target)
    {
        lock (_lock)
        {
            if (!_edges.TryGetValue(source, out var set))
            {
                set = new HashSet<CellReference>();
                _edges[source] = set;
            }
            // A duplicate edge returns true without a cycle check, because the graph already held
            // it.
            if (!set.Add(target)) return true;  // already present

            // The whole graph is rescanned, so each new edge costs time in proportion to all nodes
            // and edges.
            if (HasCycle())
            {
                // Roll back changes.
                set.Remove(target);
                if (set.Count == 0) _edges.Remove(source);
                return false;
            }
            return true;
        }
    }

    public void RemoveEdge(CellReference source, CellReference target)
    {
        lock (_lock)
        {
            if (_edges.TryGetValue(source, out var set))
            {
                set.Remove(target);
                if (set.Count == 0) _edges.Remove(source);
            }
        }
    }

    public void Clear()
    {
        lock (_lock) { _edges.Clear(); }
    }

    /// <summary>Tarjan SCC detection: returns true if any SCC with size ≥ 2 exists (or self-loop).</summary>
    public bool HasCycle()
    {
        lock (_lock)
        {
            int index = 0;
            var indices = new Dictionary<CellReference, int>();
            var lowlinks = new Dictionary<CellReference, int>();
            var onStack = new HashSet<CellReference>();
            var stack = new Stack<CellReference>();
            bool found = false;

            // Recursive Tarjan.
            void StrongConnect(CellReference v)
            {
                // With edges A→B and B→A, A gets index 0 and B gets index 1. B sees A still on the
                // stack and drops its lowlink to 0. Back at A, lowlink 0 equals index 0, so B and
                // A are popped: size 2, so a cycle is found.
                indices[v] = index;
                lowlinks[v] = index;
                index++;
                stack.Push(v);
                onStack.Add(v);

                if (_edges.TryGetValue(v, out var succ))
                {
                    foreach (var w in succ)
                    {
                        // A self-loop is reported here because its node forms a component of size
                        // 1, which the size check below would not flag.
                        if (w.Equals(v))
                        {
                            // Self-loop
                            found = true;
                            continue;
                        }
                        if (!indices.TryGetValue(w, out var wIndex))
                        {
                            // Recursion depth grows with the length of the longest path, so very
                            // long chains use deep call stacks.
                            StrongConnect(w);
                            lowlinks[v] = Math.Min(lowlinks[v], lowlinks[w]);
                        }
                        else if (onStack.Contains(w))
                        {
                            lowlinks[v] = Math.Min(lowlinks[v], wIndex);
                        }
                    }
                }

                if (lowlinks[v] == indices[v])
                {
                    int size = 0;
                    CellReference top;
                    do
                    {
                        top = stack.Pop();
                        onStack.Remove(top);
                        size++;
                    } while (!top.Equals(v));
                    if (size > 1) found = true;
                }
            }

            // Iterate all nodes (keys and successors)
            var allNodes = new HashSet<CellReference>();
            // Targets that are never sources are added too, so every node gets a start if no
            // earlier traversal reached it.
            foreach (var kv in _edges)
            {
                allNodes.Add(kv.Key);
                foreach (var t in kv.Value) allNodes.Add(t);
            }

            foreach (var n in allNodes)
            {
                // Stops at the first cycle, so only a yes or no answer is produced.
                if (found) break;
                if (!indices.ContainsKey(n)) StrongConnect(n);
            }

            return found;
        }
    }
}
