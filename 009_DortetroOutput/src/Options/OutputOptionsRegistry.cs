using System.Collections.Concurrent;

namespace Dortetro.Output.Options;

/// <summary>
/// Static lookup table for output-options types. Each entry maps a JSON discriminator id
/// (e.g. "OneWayAnova") to its concrete <see cref="IPresentationOptions"/> runtime type. Used
/// by the dictionary converter and by tests to verify a known option id is present.
/// </summary>
public static class OutputOptionsRegistry
{
    /// <summary>
    /// Pairs the concrete type, used for deserialising, with a factory that produces default
    /// instances.
    /// </summary>
    private sealed record Entry (Type RuntimeType, Func<IPresentationOptions> Factory);

    /// <summary>
    /// Ordinal comparison, so ids differ by case. "pca" is not "PCA".
    /// </summary>
    private static readonly Dictionary<string, Entry> _byId = new(StringComparer.Ordinal);

    /// <summary>
    /// Registers a concrete options type under the supplied id. Re-registering the same id is a
    /// no-op (idempotent).
    /// </summary>
    public static void Register<T> (string typeId, Func<T> defaultFactory)
        where T : class, IPresentationOptions
    {
        if (string.IsNullOrEmpty(typeId))
        {
            throw new ArgumentException("typeId required", nameof(typeId));
        }

        if (defaultFactory is null)
        {
            throw new ArgumentNullException(nameof(defaultFactory));
        }

        // The first registration of an id wins. A later call with a different type or factory for
        // the same id is silently ignored.
        if (_byId.ContainsKey(typeId))
        {
            return;
        }

        // Wraps the typed factory so it can be stored as Func<IPresentationOptions>. Each
        // CreateDefault call invokes it again and returns a new instance.
        _byId[typeId] = new Entry(typeof(T), () => defaultFactory());
    }

    /// <summary>Returns a fresh default instance, or <c>null</c> if the id is unknown.</summary>
    public static IPresentationOptions? CreateDefault (string typeId)
    {
        return _byId.TryGetValue(typeId, out var entry) ? entry.Factory() : null;
    }

    /// <summary>Returns the registered concrete type, or <c>null</c> if the id is unknown.</summary>
    public static Type? TypeOf (string typeId)
    {
        return _byId.TryGetValue(typeId, out var entry) ? entry.RuntimeType : null;
    }

    /// <summary>
    /// Reverse-lookup: returns the registered type-id for an instance of a known options class,
    /// or <c>null</c> if the runtime type is not registered. Used by serialisers that need to
    /// emit a type-id alongside the options body.
    /// </summary>
    public static string? IdOf (IPresentationOptions? instance)
    {
        // A null instance has no id, so null is returned rather than an exception.
        if (instance is null)
        {
            return null;
        }

        var runtimeType = instance.GetType();
        // Linear scan over all entries, matching the exact runtime type. A subclass of a
        // registered type does not match. When several ids share a type, whichever the enumeration
        // reaches first is returned.
        foreach (var (id, entry) in _byId)
        {
            if (entry.RuntimeType == runtimeType)
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>All registered ids in ascending order (for diagnostics / tests).</summary>
    public static IReadOnlyList<string> KnownTypeIds
        => _byId.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList();

    /// <summary>Clears the registry. Test-only — production code must not call this.</summary>
    public static void ResetForTests ()
    {
        // Empties the registry, after which every converter lookup fails until EnsureRegistered
        // runs again.
        _byId.Clear();
    }
}
