/*
 * Keeps custom schemes in a single JSON file. Reading returns an empty list whenever it fails, but
 * failures in Save reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Dortetro.ColorSchemes
{
    /// <summary>
    /// Persists custom schemes as JSON in a "Dortetro" folder under the user's application-data
    /// directory.
    /// </summary>
    public sealed class ColorSchemeStorage
    {
        /// <summary>
        /// APPDATA wins when it is set; otherwise the platform ApplicationData folder is used. The
        /// path is recomputed on each access.
        /// </summary>
        private static string AppDir => Path.Combine(Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dortetro");
        private static string FilePath => Path.Combine(AppDir, "color_schemes.json");

        private static readonly JsonSerializerOptions IndentedOptions = new() { WriteIndented = true };

        public List<ColorSchemeDefinition> LoadOrEmpty()
        {
            try
            {
                if (!File.Exists(FilePath)) return new List<ColorSchemeDefinition>();
                var json = File.ReadAllText(FilePath);
                // No options are passed, so property names must match the PascalCase names Save
                // writes. A file holding JSON null also gives an empty list.
                return JsonSerializer.Deserialize<List<ColorSchemeDefinition>>(json) ?? new List<ColorSchemeDefinition>();
            }
            catch
            {
                return new List<ColorSchemeDefinition>();
            }
        }

        public void Save(List<ColorSchemeDefinition> schemes)
        {
            Directory.CreateDirectory(AppDir);
            var json = JsonSerializer.Serialize(schemes, IndentedOptions);
            WriteAtomic(FilePath, json);
        }


        private static void WriteAtomic(string path, string content)
        {
            // The target is never written directly: content goes to a sibling .tmp file, which
            // File.Replace swaps in while keeping the old file as .bak. A first save just moves
            // the file into place. On failure the temp file is deleted and the error rethrown.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content);
            try
            {
                if (File.Exists(path))
                {
                    var backup = path + ".bak";
                    File.Replace(tmp, path, backup, ignoreMetadataErrors: true);
                }
                else
                {
                    File.Move(tmp, path, overwrite: true);
                }
            }
            catch
            {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch {}
                throw;
            }
        }
    }
}
