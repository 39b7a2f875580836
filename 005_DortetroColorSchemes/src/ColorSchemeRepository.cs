/*
 * Combines the built-in schemes given to its constructor with an in-memory list of custom schemes
 * loaded from ColorSchemeStorage. CreateNew, Duplicate and ImportAsCustomCopy only build
 * definitions with fresh 'custom-' Ids; UpsertCustom adds them to the list and Save writes the
 * custom list to disk. Each change to that list clears the combined list cached by GetAll.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dortetro.ColorSchemes
{
    public sealed class ColorSchemeRepository : IColorSchemeRepository
    {
        /// <summary>
        /// Static, so it is shared by every repository instance. It receives the scheme Id and is
        /// raised only by UpsertCustom, not by DeleteCustom or Reload.
        /// </summary>
        public static Action<string>? SchemeMutated { get; set; }

        private readonly ColorSchemeStorage _storage = new();
        private readonly List<ColorSchemeDefinition> _custom = new();

        public IReadOnlyList<ColorSchemeDefinition> BuiltIn { get; }
        public IReadOnlyList<ColorSchemeDefinition> Custom => _custom;

        /// <summary>
        /// Lets Reload drop, and UpsertCustom refuse, any scheme that uses a built-in Id.
        /// </summary>
        private HashSet<string> _builtInIds;
        private List<ColorSchemeDefinition>? _allCache;

        /// <summary>
        /// builtIn must be non-null and non-empty: Select throws on null, and GetById returns
        /// BuiltIn[0] as its fallback. Stored schemes are loaded at once.
        /// </summary>
        public ColorSchemeRepository(IReadOnlyList<ColorSchemeDefinition> builtIn)
        {
            BuiltIn = builtIn;
            _builtInIds = new HashSet<string>(builtIn.Select(b => b.Id));
            Reload();
        }

        public void Reload()
        {
            _custom.Clear();
            _allCache = null;
            foreach (var scheme in _storage.LoadOrEmpty())
            {
                // Blank or built-in Ids are skipped. Duplicate stored Ids are kept; GetById and
                // UpsertCustom then act on the first of them, while DeleteCustom removes every
                // copy.
                if (!string.IsNullOrWhiteSpace(scheme.Id) && !_builtInIds.Contains(scheme.Id))
                    _custom.Add(scheme);
            }
        }

        public void Save()
        {
            _storage.Save(_custom);
        }

        /// <summary>
        /// Returns the same list instance until a mutation clears the cache, so a result taken
        /// earlier stays an old snapshot.
        /// </summary>
        public IReadOnlyList<ColorSchemeDefinition> GetAll()
            => _allCache ??= BuiltIn.Concat(_custom).ToList();

        public ColorSchemeDefinition GetById(string id)
        {
            if (!string.IsNullOrEmpty(id))
            {
                foreach (var b in BuiltIn)
                    if (b.Id == id) return b;

                foreach (var c in _custom)
                    if (c.Id == id) return c;
            }

            // Built-ins are searched first, so they win when a custom scheme has the same Id. A
            // null, empty or unknown id returns the first built-in rather than null.
            return BuiltIn[0];
        }

        public bool IsBuiltIn(string id) => _builtInIds.Contains(id);

        public ColorSchemeDefinition CreateNew(string name)
        {
            // Guid format N gives 32 hex digits without hyphens, so the Id is 'custom-' followed
            // by 32 characters, which no Id in BuiltInColorSchemes matches.
            var id = $"custom-{Guid.NewGuid():N}";
            return new ColorSchemeDefinition
            {
                Id = id,
                Name = name,
                PaneHex = "#FFFFFFFF",
                HeaderHex = "#FF000000",
                XAxisLabelHex = "#FF000000",
                YAxisLabelHex = "#FF000000",
                XAxisHeaderHex = "#FF000000",
                YAxisHeaderHex = "#FF000000",
                LegendHex = "#FF000000",
                XAxisHex = "#FF000000",
                YAxisHex = "#FF000000",
                XAxisGridLineHex = "#22000000",
                YAxisGridLineHex = "#22000000",
                XAxisMinorGridLineHex = "#11000000",
                YAxisMinorGridLineHex = "#11000000",
                SeriesHex = new()
                {
                    "#FF1F77B4", "#FFFF7F0E", "#FF2CA02C", "#FFD62728", "#FF9467BD"
                }
            };
        }

        public ColorSchemeDefinition Duplicate(ColorSchemeDefinition source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            var id = $"custom-{Guid.NewGuid():N}";
            // ToList copies the palette, so editing the duplicate's series leaves the source
            // untouched even when the source is a shared built-in. A null or empty palette becomes
            // five fallback colors.
            var series = source.SeriesHex != null ? source.SeriesHex.ToList() : new List<string>();
            if (series.Count == 0)
            {
                series.AddRange(new[] {
                    "#FF1F77B4", "#FFFF7F0E", "#FF2CA02C", "#FFD62728", "#FF9467BD"
                });
            }

            return new ColorSchemeDefinition
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(source.Name) ? "Copy" : source.Name + " (Copy)",
                PaneHex = source.PaneHex,
                HeaderHex = source.HeaderHex,
                XAxisLabelHex = source.XAxisLabelHex,
                YAxisLabelHex = source.YAxisLabelHex,
                XAxisHeaderHex = source.XAxisHeaderHex,
                YAxisHeaderHex = source.YAxisHeaderHex,
                LegendHex = source.LegendHex,
                XAxisHex = source.XAxisHex,
                XAxisGridLineHex = source.XAxisGridLineHex,
                XAxisMinorGridLineHex = source.XAxisMinorGridLineHex,
                YAxisHex = source.YAxisHex,
                YAxisGridLineHex = source.YAxisGridLineHex,
                YAxisMinorGridLineHex = source.YAxisMinorGridLineHex,
                SeriesHex = series
            };
        }

        public void UpsertCustom(ColorSchemeDefinition scheme)
        {
            if (scheme is null) return;
            if (string.IsNullOrWhiteSpace(scheme.Id)) return;
            // Built-in Ids are ignored without error. The object itself is stored, so later
            // changes to its SeriesHex show through the repository.
            if (IsBuiltIn(scheme.Id)) return;

            var idx = _custom.FindIndex(c => c.Id == scheme.Id);
            if (idx >= 0) _custom[idx] = scheme;
            else _custom.Add(scheme);
            _allCache = null;
            SchemeMutated?.Invoke(scheme.Id);
        }

        public void DeleteCustom(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            _custom.RemoveAll(x => x.Id == id);
            _allCache = null;
        }

        public ColorSchemeDefinition ImportAsCustomCopy(ColorSchemeDefinition source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            // The source Id is dropped, so importing the same scheme twice gives two entries.
            // 'Solar Warm' becomes 'Solar Warm (Imported)'.
            var id = $"custom-{Guid.NewGuid():N}";

            var copy = new ColorSchemeDefinition
            {
                Id = id,
                Name = string.IsNullOrWhiteSpace(source.Name) ? "Imported scheme" : source.Name + " (Imported)",
                PaneHex = source.PaneHex,
                HeaderHex = source.HeaderHex,
                XAxisLabelHex = source.XAxisLabelHex,
                YAxisLabelHex = source.YAxisLabelHex,
                XAxisHeaderHex = source.XAxisHeaderHex,
                YAxisHeaderHex = source.YAxisHeaderHex,
                LegendHex = source.LegendHex,
                XAxisHex = source.XAxisHex,
                XAxisGridLineHex = source.XAxisGridLineHex,
                XAxisMinorGridLineHex = source.XAxisMinorGridLineHex,
                YAxisHex = source.YAxisHex,
                YAxisGridLineHex = source.YAxisGridLineHex,
                YAxisMinorGridLineHex = source.YAxisMinorGridLineHex,
                SeriesHex = source.SeriesHex?.ToList() ?? new List<string>()
            };

            if (copy.SeriesHex.Count == 0)
            {
                copy.SeriesHex.AddRange(new[] {
                    "#FF1F77B4", "#FFFF7F0E", "#FF2CA02C", "#FFD62728", "#FF9467BD"
                });
            }

            return copy;
        }
    }
}
