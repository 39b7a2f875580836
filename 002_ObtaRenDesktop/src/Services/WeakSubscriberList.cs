namespace ObtaRen.Desktop.Services;

/// <summary>
/// A list of event handlers that does not keep their targets alive.
/// All accesses are synchronized on this list's lock.
/// </summary>
internal sealed class WeakSubscriberList
{
    private readonly object _gate = new();
    private readonly List<(WeakReference Target, Action<object> OnRaised)> _subscribers = new();

    internal int Count
    {
        get { lock (_gate) { return _subscribers.Count; } }
    }

    /// <summary>
    /// The handler receives its target as an argument, so the list only ever holds a
    /// <see cref="WeakReference"/> to <paramref name="target"/>.
    /// </summary>
    internal void Add<T>(T target, Action<T> onRaised) where T : class
    {
        // A null target could never be collected or dereferenced, so it is rejected up front.
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(onRaised);

        lock (_gate)
        {
            // Prune dead targets while we are here
            _subscribers.RemoveAll(s => !s.Target.IsAlive);
            // The wrapper captures only onRaised and not target; a handler that closes over its
            // target would keep it alive.
            _subscribers.Add((new WeakReference(target), o => onRaised((T)o)));
        }
    }

    internal void Raise()
    {
        // Snapshot the live subscribers under the lock, then invoke outside it.
        (WeakReference Target, Action<object> OnRaised)[] live;
        lock (_gate)
        {
            _subscribers.RemoveAll(s => !s.Target.IsAlive);
            // Handlers run outside the lock, so a handler may call Add or Raise without
            // deadlocking. Subscribers added during a raise wait for the next one.
            live = _subscribers.ToArray();
        }

        foreach (var (target, onRaised) in live)
        {
            // A target may be collected between the snapshot and the call; it is then skipped.
            if (target.Target is { } t)
            {
                onRaised(t);
            }
        }
    }
}
