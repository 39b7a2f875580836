using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Dortetro.Output.References;

/// <summary>
/// Bindable wrapper around a value that the user can either hard-code as a
/// <see cref="Literal"/> or link to a live spreadsheet cell. Used by Output
/// document/report definitions wherever a tunable could plausibly come from
/// another document (per-page margins, column widths, font sizes, colors,
/// formula strings, …).
///
/// When <see cref="Reference"/> is null, <see cref="Resolved"/> simply tracks
/// <see cref="Literal"/>. When set, an attached <see cref="IReferenceResolver"/>
/// drives <see cref="Resolved"/> from the referenced cell's current value, and
/// re-resolves on <see cref="IReferenceResolver.DocumentChanged"/> events
/// filtered to the source document.
///
/// Serialization: <see cref="Resolved"/> is JSON-ignored — only
/// <see cref="Literal"/> and <see cref="Reference"/> are persisted.
/// </summary>
public sealed partial class BindableValue<T> : ObservableObject, IDisposable
{
    public BindableValue() { }
    public BindableValue(T literal) { Literal = literal; Resolved = literal; }

    [ObservableProperty] private T _literal = default!;
    /// <summary>
    /// While a reference is set, a literal edit only changes the fallback and leaves the resolved
    /// value alone.
    /// </summary>
    partial void OnLiteralChanged(T value) { if (Reference is null) Resolved = value; }

    /// <summary>
    /// The target cell. When set, <see cref="Resolved"/> follows this cell
    /// instead of <see cref="Literal"/>.
    /// </summary>
    [ObservableProperty] private CellReference? _reference;
    partial void OnReferenceChanged(CellReference? value) => RefreshFromResolver();

    [property: JsonIgnore]
    [ObservableProperty] private T _resolved = default!;

    [property: JsonIgnore]
    [ObservableProperty] private string? _lastResolutionError;

    [JsonIgnore]
    private IReferenceResolver? _resolver;

    /// <summary>
    /// Unhooks any earlier resolver before subscribing, so one value never listens to two
    /// resolvers. Resolves at once.
    /// </summary>
    public void AttachResolver(IReferenceResolver resolver)
    {
        if (_resolver is not null) _resolver.DocumentChanged -= OnResolverDocumentChanged;
        _resolver = resolver;
        if (_resolver is not null) _resolver.DocumentChanged += OnResolverDocumentChanged;
        RefreshFromResolver();
    }

    /// <summary>
    /// Leaves Resolved at its last value; it is not reset to Literal.
    /// </summary>
    public void DetachResolver()
    {
        if (_resolver is not null) _resolver.DocumentChanged -= OnResolverDocumentChanged;
        _resolver = null;
    }

    public void Dispose() => DetachResolver();

    private void OnResolverDocumentChanged(Guid docId)
    {
        // Only changes to the document that holds the referenced cell trigger a refresh.
        if (Reference is CellReference r && r.DocumentId == docId) RefreshFromResolver();
    }

    /// <summary>
    /// Resolved falls back to Literal whenever there is no reference, no resolver, a failed lookup
    /// or an unsupported type, so it always holds a usable value. Only double and string targets
    /// are converted from the cell.
    /// </summary>
    private void RefreshFromResolver()
    {
        if (Reference is not CellReference r || _resolver is null)
        {
            LastResolutionError = null;
            Resolved = Literal;
            return;
        }
        ResolveResult res = _resolver.Resolve(r);
        if (!res.Success)
        {
            LastResolutionError = res.Error;
            Resolved = Literal;   // fall back so the UI remains usable
            return;
        }
        LastResolutionError = null;
        // The target type T must be derivable from the resolved cell value.
        // Today we special-case the two types the Output module's tunables
        // ever need: double and string. Anything else falls back to Literal
        // and reports an error.
        if (typeof(T) == typeof(double))
        {
            if (res.Value.TryGetDouble(out double d)) Resolved = (T)(object)d;
            else { LastResolutionError = "value is not numeric"; Resolved = Literal; }
        }
        else if (typeof(T) == typeof(string))
        {
            // A null string form becomes empty so Resolved is never null for string targets.
            Resolved = (T)(object)(res.Value.ToString() ?? string.Empty);
        }
        else
        {
            LastResolutionError = "resolver does not support target type " + typeof(T).Name;
            Resolved = Literal;
        }
    }
}
