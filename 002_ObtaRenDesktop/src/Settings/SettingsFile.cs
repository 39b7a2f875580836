using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObtaRen.Desktop.Settings;

/// <summary>
/// The per-user settings.json is shared by <see cref="UserSettings"/>, the auto-save preferences
/// and <see cref="Services.AppSettingsStore"/>. Each writes only its own top-level fields and keeps
/// every other field already in the file, so one save never wipes another's settings.
/// </summary>
internal static class SettingsFile
{
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "ObtaRen", "settings.json");

    public static void Merge<T>(string path, T model, JsonSerializerOptions options)
    {
        JsonObject root;
        try
        {
            root = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject() : new JsonObject();
        }
        catch (JsonException)
        {
            // A corrupt file is replaced; its readers already fall back to defaults for it.
            root = new JsonObject();
        }

        JsonObject fields = JsonSerializer.SerializeToNode(model, options)!.AsObject();
        foreach (var (name, _) in fields.ToList())
        {
            // A node can have one parent only, so it leaves the model object before joining root.
            JsonNode? value = fields[name];
            fields.Remove(name);
            root[name] = value;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, root.ToJsonString(options));
    }
}
