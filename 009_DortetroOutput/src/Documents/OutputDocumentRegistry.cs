using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Dortetro.Output.Documents;

/// <summary>
/// Bemiddelt tussen editor/exporter (consumers) en runner/analyses (producers)
/// voor de levenscyclus van gegenereerde output-documenten.
/// </summary>
/// <remarks>
/// De registry is thread-safe en houdt hoogstens één document per
/// <see cref="OutputDocument.Id"/> bij — <see cref="Register"/>
/// vervangt een vorige instantie met hetzelfde id atomisch.
/// </remarks>
public sealed class OutputDocumentRegistry : IOutputDocumentRegistry
{
    private readonly ConcurrentDictionary<Guid, OutputDocument> _docs = new();

    /// <inheritdoc />
    public event Action<Guid>? DocumentChanged;

    /// <inheritdoc />
    public void Register(OutputDocument doc)
    {
        ArgumentNullException.ThrowIfNull(doc);
        // The indexer overwrites an existing entry with the same Id, replacing it in one atomic
        // step. The event is raised on the calling thread after the store.
        _docs[doc.Id] = doc;
        DocumentChanged?.Invoke(doc.Id);
    }

    /// <inheritdoc />
    public void Unregister(Guid docId)
    {
        // The event only fires when something was actually removed, so an unknown id raises
        // nothing.
        if (_docs.TryRemove(docId, out _))
        {
            DocumentChanged?.Invoke(docId);
        }
    }

    /// <inheritdoc />
    public OutputDocument? TryGet(Guid docId)
        => _docs.TryGetValue(docId, out var doc) ? doc : null;

    /// <inheritdoc />
    public IEnumerable<OutputDocument> All => _docs.Values;
}
