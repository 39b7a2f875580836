/*
 * Carries formatting settings for exports. FormatCulture defaults to the invariant culture, and a
 * null culture passed to the constructor also falls back to it.
 */
using System.Globalization;

namespace Dortetro.Output.Export;

public sealed class ExportOptions
{
    public CultureInfo FormatCulture { get; init; } = CultureInfo.InvariantCulture;

    public ExportOptions() { }

    public ExportOptions(CultureInfo formatCulture)
    {
        FormatCulture = formatCulture ?? CultureInfo.InvariantCulture;
    }

    public static ExportOptions WithCurrentCulture() =>
        new(CultureInfo.CurrentCulture);

    public static ExportOptions Default { get; } = new();
}
