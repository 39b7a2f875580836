namespace Dortetro.Desktop.OutputRendering;

/// <summary>
/// Per-plot text styling that overrides the theme on a per-plot basis. Null fields mean
/// "use the theme", so only what this plot explicitly sets is overridden.
/// </summary>
public sealed class PlotTextStyling
{
    /// <summary>Fixed font-family choices. "Standard" is index 0 and means "use the theme's font" (no override).</summary>
    public static readonly string[] FontFamilies = { "Standard", "Arial", "Helvetica", "Segoe UI", "Times New Roman", "Georgia", "Courier New" };

    /// <summary>Fixed alignment choices, in the same order. "Standard" is index 0 (no override).</summary>
    public static readonly string[] Alignments = { "Standard", "links", "mittig", "rechts" };

    /// <summary>Displayed alignment label -> canonical alignment key (left/center/right).
    /// Unknown (including "Standard") -> null, meaning no override.</summary>
    public static string? MapAlignment(string displayLabel) => displayLabel switch
    {
        "links" => "left",
        "mittig" => "center",
        "rechts" => "right",
        _ => null,
    };

    /// <summary>
    /// Null keeps the theme's title text; this and the other nullable fields override only when
    /// set.
    /// </summary>
    public string? Text { get; init; }
    public string? FontFamily { get; init; }
    public int? FontSize { get; init; }
    /// <summary>
    /// Bold and Italic are plain booleans, so false cannot mean "use the theme" and always applies
    /// as not bold or not italic.
    /// </summary>
    public bool Bold { get; init; }
    public bool Italic { get; init; }
    public string? Color { get; init; }
    /// <summary>
    /// Holds a canonical key from MapAlignment (left, center or right), or null for no override.
    /// </summary>
    public string? Alignment { get; init; }
}
