/*
 * Base record for every logged action. JSON serialization writes a "kind" discriminator, so each
 * derived command is read back as its concrete type.
 */
using System;
using System.Text.Json.Serialization;

namespace Dortetro.Output.CommandLog;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(AnalysisCommand), "analysis")]
[JsonDerivedType(typeof(PlotCommand),     "plot")]
[JsonDerivedType(typeof(TransformCommand),"transform")]
[JsonDerivedType(typeof(DataCommand),     "data")]
[JsonDerivedType(typeof(InPlaceDataCommand), "inplace")]
[JsonDerivedType(typeof(ImportCommand), "import")]
[JsonDerivedType(typeof(UnknownCommand), "unknown")]
public abstract record ActionCommand
{
    public Guid            CommandId     { get; init; }
    public DateTimeOffset  TimestampUtc  { get; init; }
    public string          TargetTable   { get; init; } = string.Empty;
    public string          Summary       { get; init; } = string.Empty;
    public Guid?           ReplayOf      { get; init; }

    protected ActionCommand()
    {
        // Each construction gets a fresh id. On deserialization, any CommandId in the JSON is set
        // after construction and replaces it.
        CommandId = Guid.NewGuid();
    }
}
