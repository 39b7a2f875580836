using Dortetro.Output.Options;

namespace Dortetro.Output.Interactive;

/// <summary>
/// Lets options be edited on a cloned working copy, so Original remains unchanged until the caller
/// applies Pending.
/// </summary>
public sealed class InteractiveOutputController<TOptions> where TOptions : class, IPresentationOptions
{
    private readonly Cloner _clone;
    private TOptions _pending;

    public InteractiveOutputController(TOptions initial, Cloner cloner)
    {
        Original = initial ?? throw new ArgumentNullException(nameof(initial));
        _clone = cloner ?? throw new ArgumentNullException(nameof(cloner));
        // Pending starts as a clone, so edits never reach the initial instance directly.
        _pending = cloner(initial);
    }

    /// <summary>The exact instance handed to the controller; never replaced.</summary>
    public TOptions Original { get; }

    public TOptions Pending
    {
        get => _pending;
        private set
        {
            _pending = value;
            // Every replacement of Pending raises the event, including Discard.
            PendingChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? PendingChanged;

    /// <summary>
    /// Raises <see cref="PendingChanged"/> after properties of <see cref="Pending"/> were
    /// edited directly rather than by replacing the whole object.
    /// </summary>
    public void NotifyPendingMutated() => PendingChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>Replaces the pending copy with a fresh clone of the original.</summary>
    public void Discard() => Pending = _clone(Original);

    /// <summary>Returns an independent clone of the pending state.</summary>
    public TOptions SnapshotPending() => _clone(Pending);

    /// <summary>
    /// Must return an independent deep copy, otherwise edits to Pending would leak into Original.
    /// </summary>
    public delegate TOptions Cloner(TOptions source);
}
