/*
 * Maps category labels to palette colors, one result per label in input order. ColorsByIndex
 * assigns colors by first appearance, so results depend on label order. ColorsByHash derives each
 * color from the label text alone, so a label keeps its color across calls, but distinct labels
 * may share one.
 */
using System;
using System.Collections.Generic;
using Dortetro.ColorSchemes.Domain;

namespace Dortetro.ColorSchemes.Services
{
    public static class CategoricalPaletteCycler
    {
        public static IReadOnlyList<string> ColorsByIndex(CategoricalColorPalette palette, IReadOnlyList<string> labels)
        {
            if (palette is null) throw new ArgumentNullException(nameof(palette));
            if (labels is null) throw new ArgumentNullException(nameof(labels));

            var colors = palette.ColorsHex;
            // An empty palette yields an array of nulls, one per label.
            if (colors.Count == 0) return new string[labels.Count];

            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            var result = new string[labels.Count];

            for (var i = 0; i < labels.Count; i++)
            {
                var label = labels[i] ?? string.Empty;

                if (!map.TryGetValue(label, out var index))
                {
                    // Each new label takes the next slot, wrapping around. With two colors, labels
                    // b, a, b, c get slots 0, 1, 0, 0, because c is the third distinct label and 2
                    // % 2 is 0.
                    index = map.Count % colors.Count;
                    map[label] = index;
                }

                result[i] = colors[index];
            }

            return result;
        }

        public static IReadOnlyList<string> ColorsByHash(CategoricalColorPalette palette, IReadOnlyList<string> labels)
        {
            if (palette is null) throw new ArgumentNullException(nameof(palette));
            if (labels is null) throw new ArgumentNullException(nameof(labels));

            var colors = palette.ColorsHex;
            if (colors.Count == 0) return new string[labels.Count];

            var result = new string[labels.Count];
            for (var i = 0; i < labels.Count; i++)
            {
                var label = labels[i] ?? string.Empty;
                var h = Fnv1a32(label);
                var colorIndex = (int)(h % (uint)colors.Count);
                result[i] = colors[colorIndex];
            }

            return result;
        }

        public static string AtIndex(CategoricalColorPalette palette, int index)
        {
            if (palette is null || palette.ColorsHex.Count == 0)
                return "#000000";

            var count = palette.ColorsHex.Count;
            // Negative indexes wrap too: -1 with five colors gives (-1 % 5 + 5) % 5 = 4, the last
            // color.
            var wrapped = ((index % count) + count) % count;
            return palette.ColorsHex[wrapped];
        }

        private static uint Fnv1a32(string s)
        {
            unchecked
            {
                const uint offsetBasis = 2166136261;
                const uint prime = 16777619;

                var hash = offsetBasis;

                foreach (var ch in s)
                {
                    // Hashes UTF-16 chars rather than bytes; the multiplication wraps under
                    // unchecked.
                    hash ^= ch;
                    hash *= prime;
                }

                return hash;
            }
        }
    }
}
