namespace ObtaRen.Core.Import;

/// <summary>How a CSV text is read. A null delimiter or header flag is detected from the text.</summary>
public sealed record CsvOptions
{
    /// <summary>Everything detected, double quotes.</summary>
    public static CsvOptions Auto { get; } = new();

    /// <summary>The field delimiter, or null to detect it.</summary>
    public char? Delimiter { get; init; }

    /// <summary>The quote character.</summary>
    public char Quote { get; init; } = '"';

    /// <summary>Whether the first record is a header, or null to detect it.</summary>
    public bool? HasHeader { get; init; }
}
