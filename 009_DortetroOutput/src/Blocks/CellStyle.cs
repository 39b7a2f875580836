/*
 * Optional ARGB background and foreground colours, each nullable, plus a bold flag.
 */
using Dortetro.Output.Values;

namespace Dortetro.Output.Blocks;

public sealed class CellStyle
{
    public int? BackgroundArgb { get; set; }

    public int? ForegroundArgb { get; set; }

    public bool Bold { get; set; }
}
