using System.Threading;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Keeps the current project's lock fresh. Reports a lock taken over by another owner once
/// (lost), and whether the lock is held each time that changes (e.g. a network folder that drops
/// out and comes back). The callbacks run on a timer thread.
/// </summary>
public sealed class ProjectLockHeartbeat : IDisposable
{
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    private readonly ProjectLockService _service;
    private readonly Action<string> _onLost;
    private readonly Action<string, bool> _onHoldChanged;
    private readonly Timer _timer;
    private string? _projectId;
    private bool _held = true;

    public ProjectLockHeartbeat(ProjectLockService service, Action<string> onLost, Action<string, bool> onHoldChanged)
    {
        _service = service;
        _onLost = onLost;
        _onHoldChanged = onHoldChanged;
        _timer = new Timer(_ => Beat(), null, Timeout.Infinite, Timeout.Infinite);
    }

    public void Start(string projectId)
    {
        lock (_timer)
        {
            _projectId = projectId;
            _held = true;
        }
        _timer.Change(Interval, Interval);
    }

    public void Stop()
    {
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        lock (_timer) _projectId = null;
    }

    /// <summary>One refresh; the timer calls it every <see cref="Interval"/>.</summary>
    internal void Beat()
    {
        string? id;
        lock (_timer) id = _projectId;
        if (id is null) return;

        switch (_service.Refresh(id))
        {
            case ProjectLockState.Lost:
                // The lock now belongs to someone else: stop refreshing it and report once.
                Stop();
                _onLost(id);
                break;
            case ProjectLockState.Uncertain when _held:
                _held = false;
                _onHoldChanged(id, false);
                break;
            case ProjectLockState.Held when !_held:
                _held = true;
                _onHoldChanged(id, true);
                break;
        }
    }

    public void Dispose() => _timer.Dispose();
}
