/*
 * Resolves cell references and tracks source-to-target edges between them, raising DocumentChanged
 * with a document id.
 */
using System;

namespace Dortetro.Output.References;

public interface IReferenceResolver
{
    ResolveResult Resolve(CellReference reference);
    event Action<Guid> DocumentChanged;

    bool TryRegisterEdge(CellReference source, CellReference target);
    void UnregisterEdge(CellReference source, CellReference target);
}
