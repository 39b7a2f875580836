
namespace Dortetro.Output.Options;

/// <summary>
/// Überträgt gespeicherte Ausgabe-Defaults auf die Ausgabe-Optionen
/// einer Analyse. Analysen ohne gesetzte Defaults bleiben unverändert.
/// </summary>
public static class OutputDefaultsApplicator
{
    /// <summary>
    /// Replaces the options of a parameter with the saved defaults that have the same registry id.
    /// </summary>
    public static void Apply(
        object parameter,
        System.Collections.Generic.IReadOnlyDictionary<string, IPresentationOptions> defaults)
    {
        // Parameters that do not expose presentation options are skipped.
        if (parameter is not IPresentationOptionsSource holder) return;
        // A null or empty defaults map leaves the options as they are.
        if (defaults is null || defaults.Count == 0) return;

        // The id comes from the current options. Types unknown to the registry return null and are
        // skipped.
        var id = OutputOptionsRegistry.IdOf(holder.ExportOptions());
        if (id is null) return;
        // If there is no saved entry for this id, the options are left untouched.
        if (defaults.TryGetValue(id, out var saved))
            holder.ImportOptions(saved);
    }
}
