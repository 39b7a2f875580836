using System;
using System.Collections.Generic;

namespace Dortetro.Output.Documents;

/// <summary>
/// Tracks open output documents by id.
/// </summary>
public interface IOutputDocumentRegistry
{
    void Register(OutputDocument doc);
    void Unregister(Guid docId);

    /// <summary>
    /// May return no document when the id is not registered.
    /// </summary>
    OutputDocument TryGet(Guid docId);
    IEnumerable<OutputDocument> All { get; }

    /// <summary>
    /// Fires after a document's structural content has been mutated (element reordered,
    /// removed, visibility changed).
    /// </summary>
    event Action<Guid> DocumentChanged;
}
