/*
 * Stores observations in a long layout keyed by a store-assigned id, with two secondary indexes:
 * one from response name to ids, and one from a full address key (response, factors, subject) to
 * ids. Each update of Factors or Subject runs Unindex, then the change, then Index, because the
 * address key is computed from those fields at the time of the call. Value and replicate updates
 * leave the indexes alone, since neither is part of any key. Query answers from the indexes in
 * hash-set order, while QueryAll and QueryAllIds sort by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.DataTable.Tidy;

/// <summary>
/// Backing store for a long/tidy design sheet — one row per observation, rather than one
/// column per response.
/// </summary>
public sealed class TidyDataStore
{
    /// <summary>
    /// Hard cap on total observations across all responses.
    /// </summary>
    public const int MaxObservations = 1_000_000;

    /// <summary>
    /// The primary map; the two index maps below hold ids that are keys here.
    /// </summary>
    private readonly Dictionary<long, TidyObservation> _byId = new();
    private readonly Dictionary<string, HashSet<long>> _byResponse = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<long>> _byAddress = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids only grow, so a removed id is not handed out again until Clear resets the counter to 1.
    /// </summary>
    private long _nextId = 1L;

    public int Count => _byId.Count;

    public IReadOnlyCollection<TidyObservation> Observations => _byId.Values;
    public IEnumerable<string> ResponseNames => _byResponse.Keys;

    public TidyObservation? Get(long id) => _byId.TryGetValue(id, out var o) ? o : null;

    public long AddObservation(string responseName, IReadOnlyDictionary<string, string>? factors = null,
        double? numericValue = null,
        string? categoricalValue = null, string? subject = null, int? replicate = null)
    {
        if (string.IsNullOrEmpty(responseName)) throw new ArgumentException("responseName must not be empty.", nameof(responseName));
        // The cap is checked before an id is consumed, so a rejected add leaves _nextId unchanged.
        if (_byId.Count >= MaxObservations)
            throw new InvalidOperationException($"TidyDataStore is capped at {MaxObservations:N0} observations.");

        // The factors are copied into a new ordinal dictionary, so later edits to the caller's
        // dictionary cannot move the observation away from its indexed key.
        var normalized = NormalizeFactors(factors);
        var obs = new TidyObservation
        {
            ObservationId = _nextId++,
            ResponseName = responseName,
            Factors = normalized,
            NumericValue = numericValue,
            CategoricalValue = categoricalValue,
            Subject = subject,
            Replicate = replicate
        };
        _byId[obs.ObservationId] = obs;
        Index(obs);
        return obs.ObservationId;
    }

    public bool RemoveObservation(long id)
    {
        if (!_byId.TryGetValue(id, out var obs)) return false;
        // Unindexing needs the observation's current fields to rebuild its address key, so it runs
        // before the entry leaves _byId.
        Unindex(obs);
        _byId.Remove(id);
        return true;
    }

    public bool UpdateNumericValue(long id, double? value)
    {
        if (!_byId.TryGetValue(id, out var obs)) return false;
        obs.NumericValue = value;
        return true;
    }

    public bool UpdateCategoricalValue(long id, string? value)
    {
        if (!_byId.TryGetValue(id, out var obs)) return false;
        obs.CategoricalValue = value;
        return true;
    }

    public bool UpdateFactor(long id, string factorName, string? newValue)
    {
        if (!_byId.TryGetValue(id, out var obs)) return false;
        // The old address key must be removed while Factors still holds the old level; indexing
        // after the swap files the id under the new key.
        Unindex(obs);
        // A new ordinal dictionary replaces Factors, copying the old entries and setting or adding
        // factorName; a null newValue keeps the factor as an unset entry instead of removing it.
        var factors = new Dictionary<string, string?>(obs.Factors, StringComparer.Ordinal)
        {
            [factorName] = newValue
        };
        obs.Factors = factors;
        Index(obs);
        return true;
    }

    public bool UpdateSubject(long id, string? subject)
    {
        if (!_byId.TryGetValue(id, out var obs)) return false;
        Unindex(obs);
        obs.Subject = subject;
        Index(obs);
        return true;
    }

    public bool UpdateReplicate(long id, int? replicate)
    {
        if (!_byId.TryGetValue(id, out var obs)) return false;
        obs.Replicate = replicate;
        return true;
    }

    public IReadOnlyList<TidyObservation> Query(string responseName,
        IReadOnlyDictionary<string, string>? factors = null, string? subject = null)
    {
        if (string.IsNullOrEmpty(responseName)) return Array.Empty<TidyObservation>();

        if (factors is { Count: > 0 })
        {
            // With factors given, the match is exact: every factor and the subject must equal the
            // stored ones, and a null subject here matches only observations whose subject is null
            // or empty.
            var addressKey = BuildAddressKey(responseName, factors, subject);
            return _byAddress.TryGetValue(addressKey, out var ids)
                ? ids.Select(id => _byId[id]).ToList()
                : Array.Empty<TidyObservation>();
        }

        if (!_byResponse.TryGetValue(responseName, out var byResp)) return Array.Empty<TidyObservation>();
        // Without factors, all observations of the response are returned, filtered by ordinal
        // subject equality when a subject is given.
        return subject is null
            ? byResp.Select(id => _byId[id]).ToList()
            : byResp.Select(id => _byId[id]).Where(o => string.Equals(o.Subject, subject, StringComparison.Ordinal)).ToList();
    }

    public IReadOnlyList<TidyObservation> QueryAll()
        => _byId.Values.OrderBy(o => o.ObservationId).ToList();

    public long[] QueryAllIds()
    {
        var ids = new long[_byId.Count];
        // Dictionary key order is not guaranteed, so the ids are sorted ascending.
        _byId.Keys.CopyTo(ids, 0);
        Array.Sort(ids);
        return ids;
    }

    public void Clear()
    {
        _byId.Clear();
        _byResponse.Clear();
        _byAddress.Clear();
        _nextId = 1L;
    }

    private void Index(TidyObservation obs)
    {
        if (!_byResponse.TryGetValue(obs.ResponseName, out var set))
        {
            set = new HashSet<long>();
            _byResponse[obs.ResponseName] = set;
        }
        set.Add(obs.ObservationId);

        var addressKey = BuildAddressKey(obs.ResponseName, obs.Factors, obs.Subject);
        if (!_byAddress.TryGetValue(addressKey, out var byAddress))
        {
            byAddress = new HashSet<long>();
            _byAddress[addressKey] = byAddress;
        }
        byAddress.Add(obs.ObservationId);
    }

    private void Unindex(TidyObservation obs)
    {
        if (_byResponse.TryGetValue(obs.ResponseName, out var set))
        {
            set.Remove(obs.ObservationId);
            // Empty sets are dropped, so ResponseNames lists only responses that still have
            // observations.
            if (set.Count == 0) _byResponse.Remove(obs.ResponseName);
        }
        var addressKey = BuildAddressKey(obs.ResponseName, obs.Factors, obs.Subject);
        if (_byAddress.TryGetValue(addressKey, out var byAddress))
        {
            byAddress.Remove(obs.ObservationId);
            if (byAddress.Count == 0) _byAddress.Remove(addressKey);
        }
    }

    private static IReadOnlyDictionary<string, string?> NormalizeFactors(IReadOnlyDictionary<string, string?>? factors)
    {
        if (factors is null || factors.Count == 0) return TidyObservation.EmptyFactors;
        return new Dictionary<string, string?>(factors, StringComparer.Ordinal);
    }

    // Deterministic, factor-order-independent fingerprint of a design-point address, so
    // lookups by address are a dictionary hit. 0x1F (unit separator) keeps key segments apart.
    private static string BuildAddressKey(string responseName,
        IReadOnlyDictionary<string, string?> factors, string? subject)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(responseName);
        sb.Append('\u001F');
        // Factors are sorted by name, so the same levels in any insertion order give one key:
        // response "Y" with factors B=2 and A=1 and no subject gives Y, a separator, "A=1|B=2|", a
        // separator, then an empty subject.
        foreach (var kvp in factors.OrderBy(k => k.Key, StringComparer.Ordinal))
        {
            sb.Append(kvp.Key).Append('=').Append(kvp.Value).Append('|');
        }
        sb.Append('\u001F');
        sb.Append(subject ?? string.Empty);
        return sb.ToString();
    }
}
