/*
 * Builds one-line summaries of recorded commands. Each public method passes a head word and
 * labelled fields to Compose, which drops empty values and renders "head(label=value; ...)". List
 * arguments pass through Join first, so null or blank lists vanish from the output. Labels come
 * from Loc.T, except the literal "Y" and "X".
 */
using Dortetro.Preferences;

namespace Dortetro.Output.CommandLog;

/// <summary>
/// Short descriptions of recorded commands for the log browser.
/// Pure presentation — the payload, not this string, is the replay
/// contract.
/// </summary>
public static class CommandSummary
{
    public static string Analysis(string displayName, IReadOnlyList<string>? y,
        IReadOnlyList<string>? x, IReadOnlyList<string>? group, string? table)
        => Compose(displayName,
            (Loc.T("Output.CommandSummary.Table"), table),
            ("Y", Join(y)), ("X", Join(x)), (Loc.T("Output.CommandSummary.Group"), Join(group)));

    public static string Plot(string plotType, IReadOnlyList<string>? y,
        IReadOnlyList<string>? x, IReadOnlyList<string>? group, string? aggregator, string? table)
        => Compose(plotType,
            (Loc.T("Output.CommandSummary.Table"), table),
            ("Y", Join(y)), ("X", Join(x)), (Loc.T("Output.CommandSummary.Group"), Join(group)),
            (Loc.T("Output.CommandSummary.Aggr"), aggregator));

    /// <summary>
    /// prettyParams has no label, so it is appended bare after the table and column fields.
    /// </summary>
    public static string Transform(string transformKind, string column,
        string? prettyParams, string? table)
        => Compose(transformKind,
            (Loc.T("Output.CommandSummary.Table"), table), (Loc.T("Output.CommandSummary.Column"), column), (null, prettyParams));

    public static string Data(string operation, IReadOnlyList<string>? sourceTables, string? resultTable)
        => Compose(operation,
            (Loc.T("Output.CommandSummary.Source"), Join(sourceTables)), (Loc.T("Output.CommandSummary.Result"), resultTable));

    public static string InPlace(string operation, string detail, string? table)
        => Compose(operation, (Loc.T("Output.CommandSummary.Table"), table), (null, detail));

    /// <summary>
    /// A file import/export action: file name, table name and an
    /// optional detail.
    /// </summary>
    public static string Import(string importLabel, string fileName, string tableName, string? detail = null)
        => Compose(importLabel,
            (Loc.T("Output.CommandSummary.File"), fileName), (Loc.T("Output.CommandSummary.Table"), tableName), (null, detail));

    /// <summary>
    /// A field with a null or empty label is added without "label=". For example, Compose("Log",
    /// ("Y", "a, b"), (null, "base 10")) gives "Log(Y=a, b; base 10)". When every value is empty,
    /// the result is just "Log", with no parentheses.
    /// </summary>
    private static string Compose(string head, params (string? Label, string? Value)[] fields)
    {
        var parts = new List<string>();
        foreach (var (label, value) in fields)
        {
            if (string.IsNullOrEmpty(value)) continue;
            parts.Add(string.IsNullOrEmpty(label) ? value! : label + "=" + value);
        }
        return parts.Count == 0 ? head : head + "(" + string.Join("; ", parts) + ")";
    }

    private static string? Join(IReadOnlyList<string>? items)
    {
        if (items == null || items.Count == 0) return null;
        // Blank entries are skipped, so ["a", "", "b"] joins to "a, b".
        var text = string.Join(", ", items.Where(s => !string.IsNullOrEmpty(s)));
        // A list made only of blanks returns null rather than "", so Compose drops the field
        // entirely.
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
