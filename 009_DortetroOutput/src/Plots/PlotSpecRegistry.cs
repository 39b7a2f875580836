using System;
using System.Collections.Concurrent;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;

namespace Dortetro.Output.Plots;

/// <summary>
/// Global registry: PlotId → JSON spec string (serialized; not a typed PlotSpec object).
/// This way Core stays free of Plotting.* dependencies.
/// The App layer (plugin) serializes its own PlotSpec and registers in this registry
/// when a plot card is shown on screen / saved to the document.
/// </summary>
public static class PlotSpecRegistry
{
    private static readonly ConcurrentDictionary<Guid, string> _specs = new();

    /// <summary>Fires after a spec is removed; <c>Guid.Empty</c> means clear-all.</summary>
    public static event Action<Guid>? SpecRemoved;

    /// <summary>
    /// Empty ids and blank specs are silently ignored. A later call for the same id overwrites the
    /// earlier spec.
    /// </summary>
    public static void Register(Guid plotId, string specJson)
    {
        if (plotId == Guid.Empty || string.IsNullOrWhiteSpace(specJson)) return;
        _specs[plotId] = specJson;
    }

    public static bool TryGet(Guid plotId, out string? specJson)
    {
        return _specs.TryGetValue(plotId, out specJson);
    }

    public static void Unregister(Guid plotId)
    {
        if (plotId == Guid.Empty) return;
        _specs.TryRemove(plotId, out _);
        // The event is raised even when no spec was stored for this id.
        SpecRemoved?.Invoke(plotId);
    }

    public static void UnregisterDocument(OutputDocument document)
    {
        if (document is null) return;
        foreach (var block in document.Blocks)
        {
            UnregisterFromSubtree(block);
        }
    }

    public static void Clear()
    {
        // Listeners receive Guid.Empty, meaning every spec was removed.
        _specs.Clear();
        SpecRemoved?.Invoke(Guid.Empty);
    }

    private static void UnregisterFromSubtree(OutputBlock block)
    {
        // Plots nested in groups at any depth are removed too; plots without a reference or with
        // an empty id are skipped.
        if (block is PlotBlock plot && plot.PlotRef is { } plotRef && plotRef.PlotId != Guid.Empty)
        {
            _specs.TryRemove(plotRef.PlotId, out _);
            SpecRemoved?.Invoke(plotRef.PlotId);
        }

        if (block is GroupBlock group)
        {
            foreach (var child in group.Children)
            {
                UnregisterFromSubtree(child);
            }
        }
    }
}
