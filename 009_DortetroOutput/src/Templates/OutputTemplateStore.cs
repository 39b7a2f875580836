/*
 * Keeps named presentation-option templates for one output kind as indented JSON files under the
 * root directory's kind subfolder, one file per slugged name, alongside an in-memory list of
 * built-in templates. Built-ins are flagged once in the constructor and always listed first,
 * followed by readable user files ordered by SavedUtc, newest first. Save and Rename both go
 * through WriteAtomic and PathOf, so the file name is derived from the template name.
 */
#nullable enable

using System.Text.Json;
using System.Text.Json.Serialization;
using Dortetro.Output.Options;

namespace Dortetro.Output.Templates;

public sealed class OutputTemplateStore<TOptions> where TOptions : class, IPresentationOptions
{
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented          = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string                             _dir;
    private readonly IReadOnlyList<OutputTemplate<TOptions>> _builtIns;

    public OutputTemplateStore(string rootDirectory, string kind,
                               IReadOnlyList<OutputTemplate<TOptions>>? builtIns = null)
    {
        _dir = Path.Combine(rootDirectory, kind);
        System.IO.Directory.CreateDirectory(_dir);
        _builtIns = builtIns ?? Array.Empty<OutputTemplate<TOptions>>();
        // Built-ins are marked here rather than persisted, so they never come from disk.
        foreach (OutputTemplate<TOptions> d in _builtIns)
            d.IsBuiltIn = true;
    }

    /// <summary>The on-disk directory that holds this kind's user-saved templates.</summary>
    public string Directory => _dir;

    public List<OutputTemplate<TOptions>> ListAll()
    {
        var user = new List<OutputTemplate<TOptions>>();
        try
        {
            foreach (string f in System.IO.Directory.EnumerateFiles(_dir, "*.json"))
            {
                OutputTemplate<TOptions>? t = LoadFile(f);
                if (t is not null) user.Add(t);
            }
        }
        catch { /* best-effort listing */ }

        var all = new List<OutputTemplate<TOptions>>(_builtIns);
        all.AddRange(user.OrderByDescending(t => t.SavedUtc));
        return all;
    }

    public OutputTemplate<TOptions>? Save(string name, TOptions options, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name) || options is null) return null;
        // The trimmed name is stored, but the file is keyed by its slug, so names that differ only
        // in case or punctuation, such as "My Report!" and "my report", share one file and the
        // later save overwrites the earlier.
        var t = new OutputTemplate<TOptions> { Name = name.Trim(), Description = description, Options = options };
        WriteAtomic(PathOf(t.Name), JsonSerializer.Serialize(t, _json));
        return t;
    }

    public bool Delete(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        string p = PathOf(name);
        if (!File.Exists(p)) return false;
        try { File.Delete(p); return true; } catch { return false; }
    }

    public bool Rename(string oldName, string newName)
    {
        if (string.IsNullOrWhiteSpace(newName)) return false;
        string src = PathOf(oldName);
        if (!File.Exists(src)) return false;
        OutputTemplate<TOptions>? t = LoadFile(src);
        if (t is null) return false;
        t.Name = (newName ?? string.Empty).Trim();
        string dst = PathOf(t.Name);
        WriteAtomic(dst, JsonSerializer.Serialize(t, _json));
        // When both names slug alike, the rewrite replaced src in place, so it must not be
        // deleted.
        if (dst != src) File.Delete(src);
        return true;
    }

    private static void WriteAtomic(string path, string content)
    {
        // The .tmp and .bak names end in other extensions, so the *.json listing ignores them.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        try
        {
            if (File.Exists(path))
            {
                string bak = path + ".bak";
                // Replace swaps in the new content and keeps the previous file as path.bak.
                File.Replace(tmp, path, bak, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tmp, path, overwrite: true);
            }
        }
        catch
        {
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            throw;
        }
    }

    private OutputTemplate<TOptions>? LoadFile(string path)
    {
        try
        {
            string json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<OutputTemplate<TOptions>>(json);
        }
        catch { return null; }
    }

    private string PathOf(string name) => Path.Combine(_dir, SlugOf(name) + ".json");

    private static string SlugOf(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            else if (sb.Length > 0 && sb[^1] != '_') sb.Append('_');
        }
        // Runs of non-alphanumerics become one underscore and edge ones are trimmed, so "--A  b!"
        // gives "a_b"; a name with no letters or digits yields an empty slug.
        return sb.ToString().Trim('_');
    }
}
