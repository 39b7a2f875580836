/*
 * Turns schemes into indented JSON and back, reading either an array of schemes or a single scheme
 * object.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dortetro.ColorSchemes
{
    public static class ColorSchemeExchange
    {
        private static readonly JsonSerializerOptions Settings = new() { WriteIndented = true };

        public static string SerializeOne(ColorSchemeDefinition scheme)
            => JsonSerializer.Serialize(scheme, Settings);

        public static string SerializeMany(IEnumerable<ColorSchemeDefinition> schemes)
            => JsonSerializer.Serialize(schemes, Settings);

        /// <summary>
        /// The array attempt comes first: an object makes it throw JsonException and falls through
        /// to the single-object attempt. Malformed input or the literal null yields an empty list,
        /// but a null string still throws.
        /// </summary>
        public static List<ColorSchemeDefinition> DeserializeOneOrMany(string json)
        {
            try
            {
                var list = JsonSerializer.Deserialize<List<ColorSchemeDefinition>>(json, Settings);
                if (list is not null) return list;
            }
            catch (JsonException) {  }

            try
            {
                var single = JsonSerializer.Deserialize<ColorSchemeDefinition>(json, Settings);
                return single is null ? new List<ColorSchemeDefinition>() : new List<ColorSchemeDefinition> { single };
            }
            catch (JsonException)
            {
                return new List<ColorSchemeDefinition>();
            }
        }
    }
}
