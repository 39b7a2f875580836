/*
 * Shared base record: each scheme has an id, name, kind and origin.
 */
namespace Dortetro.ColorSchemes.Domain;

public abstract record ColorScheme(
    string Id,
    string Name,
    ColorSchemeKind Kind,
    ColorSchemeOrigin Origin);
