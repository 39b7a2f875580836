using System;
using System.Globalization;
using Dortetro.Preferences;
using Dortetro.Output.Values;

namespace Dortetro.Output.Export;

/// <summary>
/// Formatteert een <see cref="OutputValue"/> als tekst voor Word/HTML-export.
/// Getallen worden weergegeven in de meegegeven cultuur.
/// </summary>
public static class OutputValueFormatter
{
    /// <summary>Compacte tekst: Double en PValue in G4-formaat, Bool als "true"/"false".</summary>
    /// <param name="v">De te formatteren waarde.</param>
    /// <param name="culture">Cultuur voor het decimaalscheidingsteken.</param>
    public static string FormatJournal(OutputValue v, CultureInfo culture)
    {
        // Doubles and p-values share the same G4 formatting here, so 0.000123456 becomes
        // "0.0001235" and 12345.6 becomes "1.235E+04". Bool is always in English and does not
        // depend on the culture.
        return v.Kind switch
        {
            OutputValueKind.Missing => string.Empty,
            OutputValueKind.String => v.String ?? string.Empty,
            OutputValueKind.Double => v.Double.ToString("G4", culture),
            OutputValueKind.Long => v.Long.ToString(culture),
            OutputValueKind.Bool => v.Bool ? "true" : "false",
            OutputValueKind.PValue => v.Double.ToString("G4", culture),
            _ => string.Empty,
        };
    }

    /// <summary>Documentvriendelijke weergave (cel-waarden): doubles/p-waarden via <see cref="Dortetro.Output.Formatting.StatNumberFormat"/>.</summary>
    public static string FormatDocument(OutputValue v, CultureInfo culture) => v.Kind switch
    {
        OutputValueKind.Missing => string.Empty,
        OutputValueKind.String => v.String ?? string.Empty,
        OutputValueKind.Double => Dortetro.Output.Formatting.StatNumberFormat.Descriptive(v.Double, culture, 2),
        OutputValueKind.Long => v.Long.ToString(culture),
        // Boolean: gelokaliseerde Ja/Nee via Loc-sleutels.
        OutputValueKind.Bool => v.Bool ? Loc.T("Output.Value.Yes") : Loc.T("Output.Value.No"),
        OutputValueKind.PValue => Dortetro.Output.Formatting.StatNumberFormat.PValue(v.Double, culture, 3),
        _ => v.ToString() ?? string.Empty,
    };
}
