using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dortetro.Output.CommandLog;

/// <summary>
/// Renames column references in a recorded command.
/// <para>
/// The mapping table is supplied by the caller per call — the remapper
/// is pure, no global state, no hidden dependency.
/// </para>
/// <para>
/// Remaps: transform target columns, in-place columns and their
/// ConfigJson, [name] references inside CalculatedColumn formulas
/// (best-effort), and any JSON STRING value in the command's JSON
/// payloads that exactly matches a mapped column name.
/// </para>
/// </summary>
public static class CommandColumnRemapper
{
    public static ActionCommand Remap(
        ActionCommand command, IReadOnlyDictionary<string, string> map)
    {
        // Empty or missing map returns the command unchanged; a null command comes back as null.
        if (command == null || map == null || map.Count == 0) return command!;
        return command switch
        {
            AnalysisCommand a => a with { ParameterJson = RemapJsonValues(a.ParameterJson, map) ?? a.ParameterJson },
            PlotCommand p => p with
            {
                CreateConfigJson = RemapJsonValues(p.CreateConfigJson, map) ?? p.CreateConfigJson,
                OptionsJson = RemapJsonValues(p.OptionsJson, map),
            },
            TransformCommand t => t with { Column = MapName(t.Column, map) },
            InPlaceDataCommand ip => ip with
            {
                Column = MapName(ip.Column, map),
                ConfigJson = RemapInPlaceConfig(ip, map),
            },
            DataCommand d => d with { ParamsJson = RemapJsonValues(d.ParamsJson, map) ?? d.ParamsJson },
            _ => command,
        };
    }

    /// <summary>
    /// Empty names are never looked up, so a map entry with an empty key cannot rename them.
    /// </summary>
    private static string MapName(string name, IReadOnlyDictionary<string, string> map)
        => !string.IsNullOrEmpty(name) && map.TryGetValue(name, out var repl) ? repl : name;

    private static string? RemapJsonValues(string? json, IReadOnlyDictionary<string, string> map)
    {
        if (string.IsNullOrWhiteSpace(json)) return json;
        try
        {
            // Nested objects and arrays are rewritten in place, then the whole tree is
            // re-serialized, so formatting of the recorded JSON is not kept.
            var node = JsonNode.Parse(json);
            if (node is null) return json;
            RemapNode(node, map);
            return node.ToJsonString();
        }
        catch (JsonException)
        {
            // Not parseable — ship as recorded.
            return json;
        }
    }

    private static void RemapNode(JsonNode node, IReadOnlyDictionary<string, string> map)
    {
        switch (node)
        {
            case JsonObject obj:
                // Snapshot the keys — the loop replaces values in place.
                foreach (var key in obj.Select(kv => kv.Key).ToList())
                {
                    var value = obj[key];
                    // Only string values are matched, never property names, numbers or partial
                    // strings; e.g. with {"a":"b"}, "b" stays, "a" becomes "b" only as a value.
                    if (TryMapStringValue(value, map, out var replacement))
                    {
                        obj[key] = replacement;
                        continue;
                    }
                    // Non-matching containers are walked recursively; scalar non-strings are left
                    // as they are.
                    if (value is not null) RemapNode(value, map);
                }
                break;
            case JsonArray arr:
                for (var i = 0; i < arr.Count; i++)
                {
                    var item = arr[i];
                    if (TryMapStringValue(item, map, out var replacement))
                    {
                        arr[i] = replacement;
                        continue;
                    }
                    if (item is not null) RemapNode(item, map);
                }
                break;
        }
    }

    private static bool TryMapStringValue(JsonNode? node, IReadOnlyDictionary<string, string> map, out string? replacement)
    {
        replacement = null;
        if (node is JsonValue v && v.GetValueKind() == JsonValueKind.String
            && v.TryGetValue<string>(out var s) && s is not null
            && map.TryGetValue(s, out var repl))
        {
            replacement = repl;
            return true;
        }
        return false;
    }

    /// <summary>CalculatedColumn formulas reference columns as [name].
    /// Best-effort textual rewrite of those tokens in the "formula"
    /// string.</summary>
    private static string? RemapInPlaceConfig(InPlaceDataCommand ip, IReadOnlyDictionary<string, string> map)
    {
        // Generic string remapping runs first, so a formula that exactly equals a column name is
        // already replaced before the token rewrite.
        var config = RemapJsonValues(ip.ConfigJson, map) ?? ip.ConfigJson;
        if (!string.Equals(ip.Kind, "CalculatedColumn", StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(config)) return config;
        try
        {
            if (JsonNode.Parse(config) is JsonObject obj
                && obj["formula"] is JsonValue fv
                && fv.GetValueKind() == JsonValueKind.String
                && fv.TryGetValue<string>(out var formula)
                && formula is not null)
            {
                // Replacements are applied one after another over the map, so a chain like a=b;b=c
                // turns [a] into [c]; the result depends on dictionary order.
                foreach (var kv in map)
                {
                    formula = formula.Replace("[" + kv.Key + "]", "[" + kv.Value + "]", StringComparison.Ordinal);
                }
                obj["formula"] = formula;
                return obj.ToJsonString();
            }
        }
        catch (JsonException)
        {
            // Unparseable — ship the already JSON-string-remapped config.
        }
        return config;
    }

    /// <summary>Parses an "old=new;old2=new2" mapping spec.</summary>
    public static Dictionary<string, string> ParseMap(string spec)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(spec)) return map;
        foreach (var part in spec.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = part.IndexOf('=');
            if (eq <= 0) continue;
            var from = part[..eq].Trim();
            var to = part[(eq + 1)..].Trim();
            if (from.Length > 0 && to.Length > 0) map[from] = to;
        }
        return map;
    }
}
