namespace Dortetro.ColorSchemes.Domain;

/// <summary>
/// Categorical schemes are plain colour lists; continuous schemes carry positioned stops, and plot
/// themes also report this kind.
/// </summary>
public enum ColorSchemeKind
{
    Categorical,
    Continuous,
}

public enum ColorSchemeOrigin
{
    BuiltIn,              // shipped with Dortetro
    Custom,               // user-created palette
    ImportedFromProject   // imported from a project
}

/// <summary>
/// Base for every scheme kind; Description is always null in the derived records shown here.
/// </summary>
public abstract record ColorSchemeDefinition(
    string Id,
    string Name,
    string? Description,
    ColorSchemeKind Kind,
    ColorSchemeOrigin Origin
);
