using System.Collections.Generic;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes;

/// <summary>
/// Unified repository for both categorical and continuous <see cref="ColorSchemeDefinition"/>s.
/// </summary>
public interface IColorSchemeRepository
{
    /// <summary>Built-in (read-only) schemes.</summary>
    IReadOnlyList<ColorSchemeDefinition> BuiltIn { get; }

    /// <summary>User-defined (editable) schemes.</summary>
    IReadOnlyList<ColorSchemeDefinition> Custom { get; }

    /// <summary>All schemes = BuiltIn + Custom.</summary>
    IReadOnlyList<ColorSchemeDefinition> GetAll();

    /// <summary>Lookup by Id (built-in or custom).</summary>
    ColorSchemeDefinition? GetById(string id);

    /// <summary>Create an empty custom scheme and persist it.</summary>
    ColorSchemeDefinition CreateNew(string name);

    /// <summary>Duplicate an existing scheme as a custom scheme and persist it.</summary>
    ColorSchemeDefinition Duplicate(ColorSchemeDefinition source);

    /// <summary>Insert or update a custom scheme and persist it.</summary>
    void UpsertCustom(ColorSchemeDefinition scheme);

    /// <summary>Delete a custom scheme by Id (no-op for built-in) and persist the change.</summary>
    void DeleteCustom(string id);

    /// <summary>Reload custom schemes from the backing store.</summary>
    void Reload();

    /// <summary> Flushes the current in-memory custom schemes to the backing store. </summary>
    void Save();

    /// <summary>Return true if the Id refers to a built-in scheme.</summary>
    bool IsBuiltIn(string id);
}
