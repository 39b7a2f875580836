/*
 * Builds a plot command from a plot block whose user settings hold a JSON creation config under a
 * fixed key. For a document, the blocks are searched depth-first through group blocks for the
 * first plot carrying that key. The config JSON supplies plot type, Y and X columns, groups and
 * aggregator, which become a localized summary. The command keeps the raw JSON and gets a copy of
 * the settings without that key. The result is null when there is no document, no configured plot,
 * or a blank config.
 */
using System.Text.Json;
using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Preferences;

namespace Dortetro.Output.CommandLog;

public static class PlotCommandFactory
{
    /// <summary>
    /// Both entry points look for this user-settings key to find the creation config.
    /// </summary>
    public const string PlotCreateConfigKey = "plotCreateConfig";

    public static PlotCommand? FromPlotDocument(OutputDocument? document, string tableName,
        DateTimeOffset timestampUtc, Guid? replayOf = null)
    {
        if (document is null) return null;
        var plot = FindConfiguredPlot(document.Blocks);
        return plot is null ? null : FromPlotBlock(plot, tableName, timestampUtc, replayOf);
    }

    public static PlotCommand? FromPlotBlock(PlotBlock? plot, string tableName,
        DateTimeOffset timestampUtc, Guid? replayOf = null)
    {
        // FindConfiguredPlot only checks that the key exists, so a plot found there with a blank
        // value still gives null here, and no later plot is tried.
        if (plot is null ||
            !plot.UserSettings.TryGetValue(PlotCreateConfigKey, out var createConfigJson) ||
            string.IsNullOrWhiteSpace(createConfigJson))
            return null;

        // These defaults stay if parsing fails, so a corrupt config still gives a command with the
        // label "Plot" and empty column lists.
        string plotType = string.Empty;
        IReadOnlyList<string> yColumns = [];
        IReadOnlyList<string> xColumns = [];
        IReadOnlyList<string> groups = [];
        string? aggregator = null;

        try
        {
            using var doc = JsonDocument.Parse(createConfigJson);
            var root = doc.RootElement;
            plotType = GetString(root, "PlotType") ?? string.Empty;
            yColumns = GetStringArray(root, "Y");
            xColumns = GetStringArray(root, "X");
            groups = GetStringArray(root, "Group");
            aggregator = GetString(root, "Aggregator");
        }
        catch (JsonException)
        {
            // Keep the full capability even for partial/corrupt detail metadata.
        }

        // The settings are copied so that removing the key leaves the block's own dictionary
        // unchanged; the config travels separately in CreateConfigJson.
        var settings = new Dictionary<string, string>(plot.UserSettings);
        settings.Remove(PlotCreateConfigKey);
        var table = tableName ?? string.Empty;
        return new PlotCommand
        {
            TimestampUtc = timestampUtc,
            TargetTable = table,
            Summary = CommandSummary.Plot(LabelFor(plotType), yColumns, xColumns, groups,
                AggregatorLabel(aggregator), table),
            ReplayOf = replayOf,
            CreateConfigJson = createConfigJson,
            UserSettings = settings,
            PlotId = plot.PlotRef.PlotId.ToString()
        };
    }

    /// <summary>
    /// The first match in block order wins, so a configured plot inside an earlier group is
    /// returned before a later top-level plot.
    /// </summary>
    private static PlotBlock? FindConfiguredPlot(IEnumerable<OutputBlock> blocks)
    {
        foreach (var block in blocks)
        {
            if (block is PlotBlock plot && plot.UserSettings.ContainsKey(PlotCreateConfigKey))
                return plot;
            if (block is GroupBlock group)
            {
                var nested = FindConfiguredPlot(group.Children);
                if (nested is not null) return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// A property that is missing or not a string, such as a number, counts as absent and returns
    /// null.
    /// </summary>
    private static string? GetString(JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Entries that are not strings, and empty strings, are dropped: ["a", "", 3, "b"] gives ["a",
    /// "b"]. A missing property or a non-array value gives an empty list.
    /// </summary>
    private static IReadOnlyList<string> GetStringArray(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
            return Array.Empty<string>();
        var values = new List<string>();
        foreach (var item in value.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } text)
                values.Add(text);
        return values;
    }

    /// <summary>
    /// Known type names map to localization keys, an unknown name passes through unchanged, and an
    /// empty type becomes "Plot".
    /// </summary>
    private static string LabelFor(string plotType) => plotType switch
    {
        "Scatter" => Loc.T("Output.PlotType.Scatter"),
        "ScatterMultiY" => Loc.T("Output.PlotType.ScatterMultiY"),
        "ScatterMatrix" => Loc.T("Output.PlotType.ScatterMatrix"),
        "Line" => Loc.T("Output.PlotType.Line"),
        "Bar" => Loc.T("Output.PlotType.Bar"),
        "Histogram" => Loc.T("Output.PlotType.Histogram"),
        "Box" => Loc.T("Output.PlotType.Box"),
        "Violin" => Loc.T("Output.PlotType.Violin"),
        "Beeswarm" => Loc.T("Output.PlotType.Beeswarm"),
        "Bubble" => Loc.T("Output.PlotType.Bubble"),
        "Pie" => Loc.T("Output.PlotType.Pie"),
        "Heatmap" => Loc.T("Output.PlotType.Heatmap"),
        "Area" => Loc.T("Output.PlotType.Area"),
        "Density" => Loc.T("Output.PlotType.Density"),
        _ => string.IsNullOrEmpty(plotType) ? "Plot" : plotType
    };

    /// <summary>
    /// Null falls to the last arm and is returned as null, the same result an empty string gets.
    /// Unknown aggregator names pass through unchanged.
    /// </summary>
    private static string? AggregatorLabel(string? aggregator) => aggregator switch
    {
        "Mean" => Loc.T("Output.Aggregator.Mean"),
        "Sum" => Loc.T("Output.Aggregator.Sum"),
        "Count" => Loc.T("Output.Aggregator.Count"),
        "Median" => Loc.T("Output.Aggregator.Median"),
        "Min" => Loc.T("Output.Aggregator.Min"),
        "Max" => Loc.T("Output.Aggregator.Max"),
        "" => null,
        _ => aggregator
    };
}
