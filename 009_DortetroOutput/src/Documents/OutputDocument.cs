using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents.Undo;

namespace Dortetro.Output.Documents;

/// <summary>
/// Het output-dokument van een analyse: een geordende boom van <see cref="OutputBlock"/>s
/// (hierarchie = sectie-titel met kind-blokken).
/// </summary>
/// <remarks>
/// <para><see cref="UndoManager"/> wordt door de GUI-editor gebruikt om elke
/// structurele mutatie via een <see cref="IOutputDocumentOp"/> terug te draaien. De
/// manager is in-memory en wordt niet meeserialiseerd. Tijdens een undo/redo
/// negeert de manager nieuwe pushes door een guard.</para>
/// </remarks>
public sealed class OutputDocument
{
    /// <summary>
    /// A new Guid is generated on construction. The registry keys documents on this value, so
    /// changing it after Register leaves the old key in place.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// This holds the version of the serialized layout that new documents start at.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string AnalysisType { get; set; } = string.Empty; // bv. "Dortetro.Analysis.Ttest.OneSample@1"
    public string Title { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// This is a public mutable list. Code that edits it directly must call NotifyChanged itself,
    /// because only the UndoManager calls it.
    /// </summary>
    public List<OutputBlock> Blocks { get; set; } = new();
    public Dictionary<string, string> CustomProperties { get; set; } = new();

    /// <summary>De analyse-instantie die dit document produceerde.</summary>
    public Guid SourceAnalysisId { get; set; }
    /// <summary>Het command dat aan dit document ten grondslag lag.</summary>
    public Guid? SourceCommandId { get; set; }

    /// <summary>Geserialiseerde parameter-snapshot (alleen input, geen uitvoer-refs).</summary>
    public string SourceParameterJson { get; set; } = string.Empty;
    /// <summary>Volledige typenaam van het parameter-record (voor reproduceren).</summary>
    public string SourceParameterTypeName { get; set; } = string.Empty;

    // ---- Undo (GUI-editor) ----

    private OutputDocumentUndoManager? _undoManager;

    /// <summary>
    /// Undo/redo-history voor gebruikersacties in de output-editor. Lazy: wordt
    /// pas aangemaakt bij het eerste gebruik.
    /// </summary>
    [JsonIgnore]
    public OutputDocumentUndoManager UndoManager =>
        _undoManager ??= new OutputDocumentUndoManager(this);

    /// <summary>
    /// Vuurt wanneer het document programmatisch bewerkt wordt. Let op:
    /// <see cref="Blocks"/> is een publieke <see cref="List{OutputBlock}"/> zonder
    /// change-notifications — hiermee signaleren API-consumers zelf wijzigingen.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>Meld een wijziging (vuurt <see cref="Changed"/>).</summary>
    public void NotifyChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
