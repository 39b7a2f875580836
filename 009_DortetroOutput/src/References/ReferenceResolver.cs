/*
 * Turns a cell reference into a value: it finds the document in the registry, searches its block
 * tree for the block id, and reads the cell from a TableBlock. Each failure returns
 * ResolveResult.Fail with a message instead of throwing. Dependency edges go to a private
 * ReferenceGraph, which refuses any edge that would close a cycle. The constructor forwards the
 * registry's DocumentChanged event, and Dispose stops the forwarding.
 */
using System;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Values;

namespace Dortetro.Output.References;

/// <summary>Default IReferenceResolver with dependency tracking.</summary>
public sealed class ReferenceResolver : IReferenceResolver, IDisposable
{
    private readonly IOutputDocumentRegistry _registry;
    private readonly ReferenceGraph _graph = new();

    public event Action<Guid>? DocumentChanged;

    public ReferenceResolver(IOutputDocumentRegistry registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _registry.DocumentChanged += OnRegistryDocumentChanged;
    }

    private void OnRegistryDocumentChanged(Guid docId)
    {
        DocumentChanged?.Invoke(docId);
    }

    public ResolveResult Resolve(CellReference reference)
    {
        if (reference.IsEmpty) return ResolveResult.Fail("empty reference");

        var doc = _registry.TryGet(reference.DocumentId);
        if (doc is null) return ResolveResult.Fail($"document {reference.DocumentId} not found");

        var block = FindBlock(doc, reference.BlockId);
        // A block that was not found also fails here, and its kind prints as empty.
        if (block is not TableBlock t) return ResolveResult.Fail($"block '{reference.BlockId}' is not a TableBlock (kind={block?.Kind})");

        var v = t.TryGet(reference.ColumnTag, reference.RowTag);
        if (v.IsMissing) return ResolveResult.Fail($"cell [{reference.ColumnTag}/{reference.RowTag}] missing");

        return ResolveResult.Ok(v);
    }

    public bool TryRegisterEdge(CellReference source, CellReference target)
    {
        // Returns false when the edge would close a cycle; an edge already present returns true.
        return _graph.TryAddEdge(source, target);
    }

    public void UnregisterEdge(CellReference source, CellReference target)
    {
        _graph.RemoveEdge(source, target);
    }

    private static OutputBlock? FindBlock(OutputDocument doc, string blockId)
    {
        // A null document or empty id yields null, which Resolve reports as a block that is not a
        // table.
        if (doc is null || string.IsNullOrEmpty(blockId)) return null;
        foreach (var b in doc.Blocks)
        {
            var found = FindInSubtree(b, blockId);
            if (found is not null) return found;
        }
        return null;
    }

    private static OutputBlock? FindInSubtree(OutputBlock block, string blockId)
    {
        // The search is depth-first in document order, so with duplicate ids the first match wins.
        if (block.BlockId == blockId) return block;
        if (block is GroupBlock g)
        {
            foreach (var child in g.Children)
            {
                var f = FindInSubtree(child, blockId);
                if (f is not null) return f;
            }
        }
        return null;
    }

    public void Dispose()
    {
        // Detaching the handler stops the registry from keeping this resolver alive and calling it
        // after disposal.
        _registry.DocumentChanged -= OnRegistryDocumentChanged;
    }
}
