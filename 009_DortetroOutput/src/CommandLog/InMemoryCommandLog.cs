namespace Dortetro.Output.CommandLog;

/// <summary>
/// Default in-memory command recorder: ordered list of accepted commands
/// for the current output document/session. <see cref="LoadFrom"/>
/// is for opening a saved script: one Changed raise for the whole
/// collection instead of one per replayed action.
///
/// Persistence is delegated to an optional <see cref="ICommandLogSink"/>:
/// every appended command is also forwarded to it, so a file-backed sink
/// captures exactly the accepted-action command set in order. No sink
/// (default) = in-memory only.
/// </summary>
public sealed class InMemoryCommandLog : ICommandLog
{
    private readonly ICommandLogSink? _sink;
    private readonly List<ActionCommand> _commands = new();
    private readonly object _gate = new();

    public InMemoryCommandLog() { }

    /// <summary>Sink-backed log: every appended command is also persisted.</summary>
    public InMemoryCommandLog(ICommandLogSink? sink) => _sink = sink;

    public IReadOnlyList<ActionCommand> Commands
    {
        get
        {
            lock (_gate)
            {
                // Returns a copy, so callers can enumerate while other threads append.
                return _commands.ToArray();
            }
        }
    }

    public void Append(ActionCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_gate)
        {
            _commands.Add(command);
        }
        // Sink and event run outside the lock, so handlers may read Commands without deadlock; the
        // sink can see commands in a different order than the list if appends race.
        _sink?.Record(command);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void LoadFrom(IEnumerable<ActionCommand> commands)
    {
        lock (_gate)
        {
            // Loading does not forward anything to the sink; only Append and the two replacing
            // methods persist.
            _commands.Clear();
            if (commands != null)
            {
                _commands.AddRange(commands);
            }
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        lock (_gate)
        {
            _commands.Clear();
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A plot REPLACES the previous configuration for its PlotCommand.PlotId
    /// slot — a single-command log cell overwrites instead of accumulating.
    ///
    /// Idempotency guard: a command whose user settings equal those of the
    /// slot's latest one records nothing at all — replaying a recorded log
    /// must leave the log untouched (no replacement-remove/re-append churn).
    /// </summary>
    public void AppendReplacingPlot(PlotCommand command)
    {
        if (command == null)
        {
            return;
        }

        lock (_gate)
        {
            // A plot with no PlotId is always appended and never replaces or is skipped.
            if (!string.IsNullOrEmpty(command.PlotId))
            {
                var last = LastPlotLocked(command.PlotId);
                // Only UserSettings are compared; a command differing in other fields but with
                // equal settings is still dropped.
                if (last is not null && DictEqual(last.UserSettings, command.UserSettings))
                {
                    return;
                }
                // Removes every earlier command for the slot, not just the last, so at most one
                // per PlotId remains.
                _commands.RemoveAll(c => c is PlotCommand p && p.PlotId == command.PlotId);
            }
            _commands.Add(command);
        }

        _sink?.Record(command);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// In-place per-analysis-plot merge: set ONE plot's user settings on
    /// the command with <paramref name="commandId"/>. Record-CHANGES-only:
    /// merging settings identical to what is already recorded for that plot
    /// records nothing — no remove/append churn, no Changed event.
    /// </summary>
    public bool TryUpdateAnalysisPlotSettings(Guid commandId, string plotKey,
        IReadOnlyDictionary<string, string> userSettings)
    {
        if (commandId == Guid.Empty || string.IsNullOrEmpty(plotKey)) return false;
        AnalysisCommand? updated = null;
        lock (_gate)
        {
            for (var i = 0; i < _commands.Count; i++)
            {
                if (_commands[i] is not AnalysisCommand a || a.CommandId != commandId) continue;
                // The caller's dictionary is copied, so later changes to it do not alter the log;
                // null counts as empty.
                var merged = new Dictionary<string, string>(userSettings ?? new Dictionary<string, string>());
                // plotCreateConfig is removed before comparing and storing, so a change only to
                // that entry records nothing.
                merged.Remove("plotCreateConfig");
                if (a.PlotUserSettingsByKey.TryGetValue(plotKey, out var prev)
                    && DictEqual(prev, merged))
                {
                    // Reported as success though nothing changed, so callers cannot tell a no-op
                    // from an update.
                    return true; // already recorded
                }
                var byKey = new Dictionary<string, Dictionary<string, string>>(a.PlotUserSettingsByKey)
                {
                    [plotKey] = merged,
                };
                updated = a with { PlotUserSettingsByKey = byKey };
                // The updated command moves to the end of the list, so replay order follows the
                // latest change, not the original position.
                _commands.RemoveAt(i);
                _commands.Add(updated);
                break;
            }
        }
        // False when no AnalysisCommand has that id.
        if (updated is null) return false;
        _sink?.Record(updated);
        Changed?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The slot's latest recorded configuration.
    /// </summary>
    private PlotCommand? LastPlotLocked(string plotId)
    {
        for (var i = _commands.Count - 1; i >= 0; i--)
        {
            if (_commands[i] is PlotCommand p && p.PlotId == plotId) return p;
        }
        return null;
    }

    /// <summary>
    /// Dictionaries compared by CONTENT (ordinal value comparison).
    /// </summary>
    private static bool DictEqual(IReadOnlyDictionary<string, string>? a, IReadOnlyDictionary<string, string>? b)
    {
        // Two nulls are equal; null and an empty dictionary are not.
        if (ReferenceEquals(a, b)) return true;
        if (a is null || b is null || a.Count != b.Count) return false;
        foreach (var kv in a)
        {
            if (!b.TryGetValue(kv.Key, out var other) || !string.Equals(other, kv.Value, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    public event EventHandler? Changed;
}
