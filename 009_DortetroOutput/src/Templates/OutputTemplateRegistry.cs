using Dortetro.Output.Options;
using System.Text.Json;

namespace Dortetro.Output.Templates;

/// <summary>
/// Discovers every registered <see cref="IPresentationOptions"/> type via
/// <see cref="OutputOptionsRegistry"/> and exposes a per-type template store
/// under <c>rootDirectory</c>.
/// Adding a new output-join means registering its options type — this registry
/// picks it up automatically with no code change here.
/// </summary>
public sealed class OutputTemplateRegistry
{
    private readonly string _root;

    public OutputTemplateRegistry(string rootDirectory)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
            throw new ArgumentException("rootDirectory required", nameof(rootDirectory));
        _root = rootDirectory;
        // The root is created up front so stores opened later can write straight away. This is a
        // no-op when the directory already exists.
        Directory.CreateDirectory(_root);
    }

    /// <summary>Path the registry writes under.</summary>
    public string Root => _root;

    /// <summary>All type ids the registry knows about. Source: OutputOptionsRegistry.</summary>
    public IReadOnlyList<string> KnownTypeIds
    {
        get
        {
            // Registration is ensured on every entry point, so the type ids are known whichever
            // member is called first.
            OutputOptionsBootstrap.EnsureRegistered();
            return OutputOptionsRegistry.KnownTypeIds;
        }
    }

    /// <summary>All templates for a given type id. Returns an empty list for an unknown type id.</summary>
    public IReadOnlyList<OutputTemplateInfo> List(string typeId)
    {
        OutputOptionsBootstrap.EnsureRegistered();
        var t = OutputOptionsRegistry.TypeOf(typeId);
        if (t is null) return Array.Empty<OutputTemplateInfo>();

        var store = OpenStore(typeId, t);
        // The store is a generic closed over a runtime type, so ListAll is reached through
        // reflection. The nameof on the IPresentationOptions closure only supplies the member
        // name.
        var raws = (System.Collections.IList)store.GetType()
            .GetMethod(nameof(OutputTemplateStore<IPresentationOptions>.ListAll))!
            .Invoke(store, null)!;

        var list = new List<OutputTemplateInfo>(raws.Count);
        foreach (var raw in raws)
            list.Add(ToInfo(typeId, raw!));
        return list;
    }

    /// <summary>Every template across every registered type.</summary>
    public IReadOnlyList<OutputTemplateInfo> ListAll()
    {
        var all = new List<OutputTemplateInfo>();
        foreach (var typeId in KnownTypeIds)
            all.AddRange(List(typeId));
        return all;
    }

    public OutputTemplateInfo? Get(string typeId, string name)
    {
        // A blank name never matches, so Create, Update and Delete treat it as absent.
        if (string.IsNullOrWhiteSpace(name)) return null;
        foreach (var info in List(typeId))
            if (string.Equals(info.Name, name, StringComparison.OrdinalIgnoreCase))
                return info;
        return null;
    }

    /// <summary>
    /// Persists a new template snapshotted from the caller's current options.
    /// Validation: name must be non-empty and not already taken; type id must be known.
    /// Returns null on any validation failure so the caller can surface a friendly message.
    /// </summary>
    public OutputTemplateInfo? Create(string typeId, string name, JsonElement optionsJson, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        OutputOptionsBootstrap.EnsureRegistered();
        var t = OutputOptionsRegistry.TypeOf(typeId);
        if (t is null) return null;
        if (Get(typeId, name) is not null) return null; // dedupe by name

        // Options JSON that does not deserialize into the runtime type yields null here instead of
        // an exception.
        var options = MaterialiseOptions(optionsJson, t);
        if (options is null) return null;

        var store = OpenStore(typeId, t);
        var saveMethod = store.GetType().GetMethod(nameof(OutputTemplateStore<IPresentationOptions>.Save))!;
        var saved = saveMethod.Invoke(store, [name, options, description]);
        // A null from Save is passed on as a failed create.
        if (saved is null) return null;
        return ToInfo(typeId, saved);
    }

    /// <summary>
    /// Replace an existing template's options (and optionally rename / redescribe it).
    /// IsBuiltIn templates are immutable — the call returns null without touching disk.
    /// </summary>
    public OutputTemplateInfo? Update(
        string typeId,
        string name,
        JsonElement? optionsJson = null,
        string? description = null,
        string? newName = null)
    {
        OutputOptionsBootstrap.EnsureRegistered();
        var t = OutputOptionsRegistry.TypeOf(typeId);
        if (t is null) return null;
        var existing = Get(typeId, name);
        if (existing is null) return null;
        if (existing.IsBuiltIn) return null;

        // A blank newName means no rename. A given newName is trimmed, while the existing name is
        // kept as stored.
        var targetName = string.IsNullOrWhiteSpace(newName) ? existing.Name : newName!.Trim();
        // A rename that only changes case skips the clash check, because Get would find this same
        // template and reject it.
        if (!string.Equals(targetName, existing.Name, StringComparison.OrdinalIgnoreCase)
            && Get(typeId, targetName) is not null) return null;

        object options;
        if (optionsJson is { } j)
        {
            var mat = MaterialiseOptions(j, t);
            if (mat is null) return null;
            options = mat;
        }
        else
        {
            // With no new options, the stored JSON is deserialized again into a fresh instance. A
            // JSON null falls back to a default-constructed instance.
            options = JsonSerializer.Deserialize(existing.OptionsJson.GetRawText(), t)
                      ?? Activator.CreateInstance(t)!;
        }

        var store = OpenStore(typeId, t);
        var saveMethod = store.GetType().GetMethod(nameof(OutputTemplateStore<IPresentationOptions>.Save))!;
        var deleteMethod = store.GetType().GetMethod(nameof(OutputTemplateStore<IPresentationOptions>.Delete))!;

        // Rename branch: delete the old file so the new file owns the slug.
        var renamed = !string.Equals(targetName, existing.Name, StringComparison.OrdinalIgnoreCase);
        if (renamed)
            deleteMethod.Invoke(store, [existing.Name]);

        // Writes the original template back under its old name if the renamed save fails.
        void RestoreOld() => saveMethod.Invoke(store, [existing.Name,
            JsonSerializer.Deserialize(existing.OptionsJson.GetRawText(), t) ?? Activator.CreateInstance(t)!,
            existing.Description]);

        // A null description keeps the existing one, so Update cannot reset the description to
        // null.
        var d = description ?? existing.Description;
        object? saved;
        try
        {
            saved = saveMethod.Invoke(store, [targetName, options, d]);
        }
        catch
        {
            if (renamed) RestoreOld();
            throw;
        }
        if (saved is null)
        {
            if (renamed) RestoreOld();
            return null;
        }
        return ToInfo(typeId, saved);
    }

    public bool Delete(string typeId, string name)
    {
        OutputOptionsBootstrap.EnsureRegistered();
        var t = OutputOptionsRegistry.TypeOf(typeId);
        if (t is null) return false;
        var existing = Get(typeId, name);
        if (existing is null) return false;
        if (existing.IsBuiltIn) return false; // built-ins are immutable
        var store = OpenStore(typeId, t);
        return (bool)store.GetType()
            .GetMethod(nameof(OutputTemplateStore<IPresentationOptions>.Delete))!
            .Invoke(store, [name])!;
    }

    /// <summary>
    /// Apply pattern: returns the template's options as JSON so the host can
    /// materialise its own options instance; subsequent edits don't bleed back
    /// into the persisted template.
    /// </summary>
    public JsonElement? Apply(string typeId, string name)
        => Get(typeId, name)?.OptionsJson;

    private object OpenStore(string typeId, Type runtimeType)
    {
        var genericStore = typeof(OutputTemplateStore<>).MakeGenericType(runtimeType);
        // A new store is built on every call, so the registry keeps no store state between calls.
        return Activator.CreateInstance(genericStore, _root, typeId, null)!;
    }

    private static object? MaterialiseOptions(JsonElement json, Type runtimeType)
    {
        try
        {
            // Only JsonException is caught. Any other exception from deserialization reaches the
            // caller.
            return JsonSerializer.Deserialize(json.GetRawText(), runtimeType);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// OutputTemplate&lt;TOptions&gt; is generic, so we can't pass it back through a non-generic
    /// call site. Reflect the wire fields off the boxed instance and project into
    /// <see cref="OutputTemplateInfo"/> — the non-generic surface.
    /// </summary>
    private static OutputTemplateInfo ToInfo(string typeId, object raw)
    {
        var type = raw.GetType(); // runtime closed type — let reflection find the generic props
        var name = (string)type.GetProperty(nameof(OutputTemplate<IPresentationOptions>.Name))!.GetValue(raw)!;
        var description = (System.String?)type.GetProperty(nameof(OutputTemplate<IPresentationOptions>.Description))!.GetValue(raw);
        var saved = (DateTimeOffset)type.GetProperty(nameof(OutputTemplate<IPresentationOptions>.SavedUtc))!.GetValue(raw)!;
        var builtIn = (bool)type.GetProperty(nameof(OutputTemplate<IPresentationOptions>.IsBuiltIn))!.GetValue(raw)!;
        var options = type.GetProperty(nameof(OutputTemplate<IPresentationOptions>.Options))!.GetValue(raw)!;

        // Serializing with the runtime type includes the concrete options class's own properties,
        // not only those of the interface.
        var optionsJson = JsonSerializer.SerializeToElement(options, options.GetType(), _json);
        return new OutputTemplateInfo(typeId, name, description, saved, builtIn, optionsJson);
    }

    /// <summary>
    /// One shared options instance, so System.Text.Json can reuse its cached type metadata across
    /// calls.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { WriteIndented = true };

    private sealed class DummyOptions : IPresentationOptions { }
}
