using System.Text.Json;

namespace Dortetro.Output.Templates;

/// <summary>
/// Metadata for one output template row returned by
/// <see cref="IOutputTemplateStore.ListAsync"/>. <see cref="OptionsJson"/>
/// is the raw bytes — the caller deserializes into the typed options
/// matching <see cref="TypeId"/>. Keeping the row opaque keeps the store
/// surface independent of every template type and lets new types arrive
/// without changing the store code.
/// </summary>
/// <param name="TypeId">Logical type id (e.g. <c>output.invoice.fi</c>).</param>
/// <param name="Name">Human-readable distinguisher.</param>
/// <param name="Description">Optional longer note.</param>
/// <param name="SavedUtc">When the row was last upserted.</param>
/// <param name="IsBuiltIn">Whether the row was seeded by first-run SystemSeeder rather than authored by a user.</param>
/// <param name="OptionsJson">Raw bytes of the typed options as persisted.</param>
public sealed record OutputTemplateInfo(
    string TypeId,
    string Name,
    string? Description,
    DateTimeOffset SavedUtc,
    bool IsBuiltIn,
    JsonElement OptionsJson);
