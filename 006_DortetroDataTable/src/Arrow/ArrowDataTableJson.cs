/*
 * Saves and loads an ArrowDataTableStore as indented, version-tagged JSON by copying it into
 * private DTO classes and back. On save, BuildDto walks every column and row, keeps only values
 * that differ from defaults, and SaveToFile writes through a temporary file while keeping the
 * previous file as a .bak copy. On load, Deserialize checks the version and calls RebuildStore,
 * which first adds source columns and row values in a bulk load, then computed columns, then the
 * saved column order, row and cell properties, pipelines and recodings. LoadFromFile falls back to
 * the .bak copy when the main file cannot be read or parsed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dortetro.DataTable.Enums;
using Dortetro.DataTable.Preprocessing;
using Dortetro.DataTable.Recoding;
using CDomain = Dortetro.ColorSchemes.Domain;

namespace Dortetro.DataTable.Arrow;

/// <summary>
/// JSON serialization for <see cref="ArrowDataTableStore"/>.
/// Human-readable, pretty-printed, version-tagged.
/// </summary>
public static class ArrowDataTableJson
{
    /// <summary>
    /// Written into every saved file; Deserialize rejects files whose version is higher than this,
    /// while lower versions still load because newer fields are nullable.
    /// </summary>
    private const int CurrentVersion = 2;

    // ── Serialization ──

    public static string Serialize(ArrowDataTableStore store)
        => JsonSerializer.Serialize(BuildDto(store), Options);

    /// <summary>
    /// Creates any missing parent directory, writes the JSON to path.tmp, then swaps it into place,
    /// so the target path never holds a half-written file.
    /// </summary>
    public static void SaveToFile(ArrowDataTableStore store, string path)
    {
        // Serialization runs before any file is touched, so an exception in BuildDto leaves both
        // the target and the .bak file unchanged.
        var json = Serialize(store);

        // GetDirectoryName returns empty or null for a bare file name or a root path, so no
        // directory is created in those cases.
        var dir = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            System.IO.Directory.CreateDirectory(dir);

        // Atomic write: tmp + replace, with .bak rotation. A crash mid-write leaves the
        // previous file intact at <path>.bak so the user never loses their data.
        var tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, json);

        try
        {
            // The first save of a path has no file to back up, so File.Replace cannot be used and
            // no .bak is produced.
            if (System.IO.File.Exists(path))
            {
                // File.Replace copies path -> .bak and moves tmp -> path.
                System.IO.File.Replace(tmp, path, path + ".bak", ignoreMetadataErrors: true);
            }
            else
            {
                // overwrite is set because the target could appear between the Exists check and
                // the move.
                System.IO.File.Move(tmp, path, overwrite: true);
            }
        }
        catch
        {
            // Best effort: if anything went wrong we should not leave the tmp file behind.
            try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
            // The original exception is rethrown with its stack intact; any failure from the
            // cleanup delete is swallowed.
            throw;
        }
    }

    /// <summary>
    /// WhenWritingNull lets BuildDto drop a field by setting it to null; the matching defaults are
    /// restored on read by the ?? fallbacks in BuildColumnMetadata and by the property
    /// initializers.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        // Enums are written by name instead of by number.
        Converters = { new JsonStringEnumConverter() },
        // Allow "NaN" / "Infinity" literals as doubles.
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    // ── DTOs ──

    private sealed class StoreDto
    {
        /// <summary>
        /// A file without a version property deserializes with this initializer value, so it is
        /// treated as the current version.
        /// </summary>
        [JsonPropertyName("version")]
        public int Version { get; set; } = CurrentVersion;

        /// <summary>
        /// The value that decides how many rows RebuildStore creates; value arrays longer than this
        /// are cut to it on both save and load.
        /// </summary>
        [JsonPropertyName("rowCount")]
        public int RowCount { get; set; }

        /// <summary>
        /// Written in the store's column ordinal order, and RebuildStore restores each column's
        /// ordinal from its position here.
        /// </summary>
        [JsonPropertyName("columns")]
        public List<ColumnDto> Columns { get; set; } = [];

        /// <summary>
        /// Null only when absent from the file; BuildDto always fills it, even when every inner
        /// collection is empty.
        /// </summary>
        [JsonPropertyName("rowProperties")]
        public RowPropertiesDto? RowProperties { get; set; }

        /// <summary>
        /// Per-column preprocessing pipeline. Outer key is the column name; the value is the
        /// ordered list of steps. Omitted entirely when no column has a non-empty pipeline.
        /// </summary>
        [JsonPropertyName("preprocessingPipelines")]
        public Dictionary<string, List<PreprocessingStep>>? PreprocessingPipelines { get; set; }

        /// <summary>
        /// Per-column recoding definition. Omitted when empty.
        /// </summary>
        [JsonPropertyName("columnRecodings")]
        public Dictionary<string, RecodingDefinition>? ColumnRecodings { get; set; }
    }

    /// <summary>
    /// Holds one column's metadata plus either its values or its formula, depending on Type.
    /// </summary>
    private sealed class ColumnDto
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>
        /// A missing type is read as "Numerical", and RebuildStore treats any type other than
        /// "Numerical" or "Computed" as a string column.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = "Numerical"; // "Numerical", "Categorical", "Computed"

        /// <summary>
        /// Saved as null when empty, so the property is omitted.
        /// </summary>
        [JsonPropertyName("unit")]
        public string? Unit { get; set; }

        /// <summary>
        /// Display precision for a numeric column.
        /// </summary>
        [JsonPropertyName("format")]
        public NumericFormat Format { get; set; } = NumericFormat.Auto;

        /// <summary>
        /// Also omitted when empty.
        /// </summary>
        [JsonPropertyName("dateTimeFormat")]
        public string? DateTimeFormat { get; set; }

        /// <summary>
        /// Only written when true; absent means not hidden.
        /// </summary>
        [JsonPropertyName("hidden")]
        public bool? Hidden { get; set; }

        /// <summary>
        /// Computed column formula. Only present for Type = "Computed".
        /// Empty / absent for source columns.
        /// </summary>
        [JsonPropertyName("formula")]
        public string? Formula { get; set; }

        /// <summary>
        /// Filled only for Numerical columns; NaN and Infinity are allowed as named literals by the
        /// serializer options.
        /// </summary>
        [JsonPropertyName("numericValues")]
        public double[]? NumericValues { get; set; }

        /// <summary>
        /// Filled only for Categorical columns; null entries are read back as empty strings.
        /// </summary>
        [JsonPropertyName("stringValues")]
        public string[]? StringValues { get; set; }

        // V1 plausibility fields
        [JsonPropertyName("plausibilityMin")]
        public double? PlausibilityMin { get; set; }

        /// <summary>
        /// Copied through unchanged on save and load.
        /// </summary>
        [JsonPropertyName("plausibilityMax")]
        public double? PlausibilityMax { get; set; }

        // V2 statistics fields (nullable for backward compat with V1 files)
        [JsonPropertyName("detectionMin")]
        public double? DetectionMin { get; set; }

        /// <summary>
        /// The detection, spec and outlier limits are copied straight from metadata and omitted
        /// when null.
        /// </summary>
        [JsonPropertyName("detectionMax")]
        public double? DetectionMax { get; set; }

        /// <summary>
        /// Lower spec limit, copied as is.
        /// </summary>
        [JsonPropertyName("specMin")]
        public double? SpecMin { get; set; }

        /// <summary>
        /// Upper spec limit, copied as is.
        /// </summary>
        [JsonPropertyName("specMax")]
        public double? SpecMax { get; set; }

        /// <summary>
        /// Lower outlier limit, copied as is.
        /// </summary>
        [JsonPropertyName("outlierLimitMin")]
        public double? OutlierLimitMin { get; set; }

        /// <summary>
        /// Upper outlier limit, copied as is.
        /// </summary>
        [JsonPropertyName("outlierLimitMax")]
        public double? OutlierLimitMax { get; set; }

        /// <summary>
        /// Stored as the metadata string, not parsed or validated here.
        /// </summary>
        [JsonPropertyName("specViolationColor")]
        public string? SpecViolationColor { get; set; }

        /// <summary>
        /// Null stands for Circle, the default marker, on both save and load.
        /// </summary>
        [JsonPropertyName("specViolationMarker")]
        public MarkerShape? SpecViolationMarker { get; set; }

        /// <summary>
        /// Inverted default: written only as false, and a missing value reads back as true.
        /// </summary>
        [JsonPropertyName("showSpecLines")]
        public bool? ShowSpecLines { get; set; }

        /// <summary>
        /// Written only as true; missing reads back as false.
        /// </summary>
        [JsonPropertyName("showInPlotHover")]
        public bool? ShowInPlotHover { get; set; }

        // Color scheme assignment
        [JsonPropertyName("colorAssignment")]
        public ColorAssignmentDto? ColorAssignment { get; set; }

        // Category order and color (categorical columns)
        [JsonPropertyName("categoryOrder")]
        public List<string>? CategoryOrder { get; set; }

        /// <summary>
        /// Category value to color string; saved only when the metadata dictionary is non-empty.
        /// </summary>
        [JsonPropertyName("categoryColor")]
        public Dictionary<string, string>? CategoryColor { get; set; }
    }

    /// <summary>
    /// Enum values are kept as strings here; on load, a name that does not parse falls back to
    /// Categorical or KeepLimitsOnly instead of failing.
    /// </summary>
    private sealed class ColorAssignmentDto
    {
        /// <summary>
        /// Copied unchanged into the ColorAssignment on load.
        /// </summary>
        [JsonPropertyName("schemeId")]
        public string SchemeId { get; set; } = "";

        /// <summary>
        /// Written from the enum's ToString and parsed back ignoring case.
        /// </summary>
        [JsonPropertyName("kind")]
        public string Kind { get; set; } = "Categorical";

        /// <summary>
        /// Written only as true; missing reads back as false.
        /// </summary>
        [JsonPropertyName("reverseScale")]
        public bool? ReverseScale { get; set; }

        /// <summary>
        /// Written from the enum's ToString; parsed back the same way as Kind.
        /// </summary>
        [JsonPropertyName("manualOverrides")]
        public string ManualOverrides { get; set; } = "KeepLimitsOnly";

        /// <summary>
        /// Scale limits are copied as nullable values in both directions.
        /// </summary>
        [JsonPropertyName("scaleMin")]
        public double? ScaleMin { get; set; }

        /// <summary>
        /// Upper scale limit, copied as is.
        /// </summary>
        [JsonPropertyName("scaleMax")]
        public double? ScaleMax { get; set; }
    }

    /// <summary>
    /// Sparse record of row and cell state; only non-default entries are stored, and integer keys
    /// become JSON property names written as strings.
    /// </summary>
    private sealed class RowPropertiesDto
    {
        /// <summary>
        /// Sorted on save so the output is stable for the same set of rows.
        /// </summary>
        [JsonPropertyName("excludedRows")]
        public int[]? ExcludedRows { get; set; }

        // column name → excluded row indices
        [JsonPropertyName("excludedCells")]
        public Dictionary<string, int[]>? ExcludedCells { get; set; }

        // row index → hex color
        [JsonPropertyName("rowColors")]
        public Dictionary<int, string>? RowColors { get; set; }

        // row index → marker shape
        [JsonPropertyName("rowMarkers")]
        public Dictionary<int, MarkerShape>? RowMarkers { get; set; }

        // column name → (row index → color)
        [JsonPropertyName("cellColors")]
        public Dictionary<string, Dictionary<int, string>>? CellColors { get; set; }

        // column name → (row index → marker shape)
        [JsonPropertyName("cellMarkers")]
        public Dictionary<string, Dictionary<int, MarkerShape>>? CellMarkers { get; set; }
    }

    // ── Build DTO from store ──

    private static StoreDto BuildDto(ArrowDataTableStore store)
    {
        // Capacity is only a hint; columns that match none of the switch cases are left out.
        var columns = new List<ColumnDto>(store.ColumnCount);

        // Columns are read in ordinal order, which becomes their position in the Columns list.
        for (int c = 0; c < store.ColumnCount; c++)
        {
            var name = store.GetColumnName(c);
            var meta = store.GetColumnMetadata(c);
            // Columns are fetched by name, so the switch below sees the live column object for
            // that ordinal.
            var col = store.GetColumn(name);

            var dto = new ColumnDto
            {
                Name = name,
                Unit = string.IsNullOrEmpty(meta.Unit) ? null : meta.Unit,
                Format = meta.Format,
                DateTimeFormat = string.IsNullOrEmpty(meta.DateTimeFormat) ? null : meta.DateTimeFormat,
                Hidden = meta.Hidden ? true : null,
                PlausibilityMin = meta.PlausibilityMin,
                PlausibilityMax = meta.PlausibilityMax,
                DetectionMin = meta.DetectionMin,
                DetectionMax = meta.DetectionMax,
                SpecMin = meta.SpecMin,
                SpecMax = meta.SpecMax,
                OutlierLimitMin = meta.OutlierLimitMin,
                OutlierLimitMax = meta.OutlierLimitMax,
                SpecViolationColor = meta.SpecViolationColor,
                SpecViolationMarker = meta.SpecViolationMarker != MarkerShape.Circle ? meta.SpecViolationMarker : null,
                ShowSpecLines = meta.ShowSpecLines ? null : false,
                ShowInPlotHover = meta.ShowInPlotHover ? true : null,
                ColorAssignment = meta.ColorAssignment is null ? null : new ColorAssignmentDto
                {
                    SchemeId = meta.ColorAssignment.SchemeId,
                    Kind = meta.ColorAssignment.Kind.ToString(),
                    ReverseScale = meta.ColorAssignment.ReverseScale ? true : null,
                    ManualOverrides = meta.ColorAssignment.ManualOverrides.ToString(),
                    ScaleMin = meta.ColorAssignment.ScaleMin,
                    ScaleMax = meta.ColorAssignment.ScaleMax,
                },
                CategoryOrder = meta.CategoryOrder is { Count: > 0 } ? new(meta.CategoryOrder) : null,
                CategoryColor = meta.CategoryColor is { Count: > 0 } ? new(meta.CategoryColor) : null,
            };

            // Cases are tried top to bottom and the first match wins, so Computed is checked
            // before the value-holding kinds.
            switch (col)
            {
                case ComputedColumn computed:
                    dto.Type = "Computed";
                    dto.Formula = computed.Formula;
                    break;
                case NumericColumn numCol:
                    dto.Type = "Numerical";
                    var vals = numCol.GetValues();
                    // Take caps the output at RowCount, so a values buffer longer than the row
                    // count is never written. With RowCount 3 and five values, three are saved.
                    dto.NumericValues = vals.Take(store.RowCount).ToArray();
                    break;
                case CategoricalColumn catCol:
                    dto.Type = "Categorical";
                    var strs = catCol.GetValues();
                    // Same cap for string values.
                    dto.StringValues = strs.Take(store.RowCount).ToArray();
                    break;
                default:
                    // continue skips the Add below, so a column of another kind is not written at
                    // all.
                    continue;
            }

            // Only reached by the three handled column kinds.
            columns.Add(dto);
        }

        // Row properties (excluded rows, excluded cells, colors, markers)
        var rowProps = new RowPropertiesDto
        {
            ExcludedRows = store.ExcludedRows.OrderBy(x => x).ToArray(),
            ExcludedCells = store.ExcludedCells
                .Where(kvp => kvp.Value.Count > 0)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.OrderBy(x => x).ToArray()),
            RowColors = CollectRowColors(store),
            RowMarkers = CollectRowMarkers(store),
            CellColors = CollectCellColors(store),
            CellMarkers = CollectCellMarkers(store),
        };

        // Preprocessing pipelines: emit only non-empty entries. The pipeline order is
        // preserved verbatim.
        Dictionary<string, List<PreprocessingStep>>? preprocessingDto = null;
        // A column can be listed with an empty pipeline; such entries are skipped, and the
        // dictionary is created lazily so it stays null and is omitted when every pipeline is
        // empty.
        foreach (var columnName in store.GetColumnsWithPreprocessingPipelines())
        {
            var pipeline = store.GetPreprocessingPipeline(columnName);
            if (pipeline.Count == 0) continue;
            preprocessingDto ??= new Dictionary<string, List<PreprocessingStep>>(StringComparer.Ordinal);
            // Copied into a new list, so the DTO does not share the store's list.
            preprocessingDto[columnName] = new List<PreprocessingStep>(pipeline);
        }

        // Recodings: emitted only when the store has any.
        Dictionary<string, RecodingDefinition>? recodingDto = null;
        // The copy uses ordinal, case-sensitive keys.
        if (store.ColumnRecodings.Count > 0)
            recodingDto = new Dictionary<string, RecodingDefinition>(store.ColumnRecodings, StringComparer.Ordinal);

        return new StoreDto
        {
            Version = CurrentVersion,
            RowCount = store.RowCount,
            Columns = columns,
            RowProperties = rowProps,
            PreprocessingPipelines = preprocessingDto,
            ColumnRecodings = recodingDto,
        };
    }

    /// <summary>
    /// Visits every row and keeps only rows with a color, so rows without one are absent from the
    /// map.
    /// </summary>
    private static Dictionary<int, string> CollectRowColors(ArrowDataTableStore s)
    {
        var result = new Dictionary<int, string>();
        // Runs once per row, so cost grows with RowCount.
        for (int r = 0; r < s.RowCount; r++)
        {
            var c = s.GetRowColor(r);
            if (c is not null) result[r] = c;
        }
        return result;
    }

    private static Dictionary<int, MarkerShape> CollectRowMarkers(ArrowDataTableStore s)
    {
        // Only markers other than Circle are kept; Circle is the implied default on load.
        var result = new Dictionary<int, MarkerShape>();
        for (int r = 0; r < s.RowCount; r++)
        {
            var m = s.GetRowMarker(r);
            if (m != MarkerShape.Circle) result[r] = m;
        }
        return result;
    }

    /// <summary>
    /// Checks every cell, RowCount times ColumnCount, and adds a column entry only when at least
    /// one of its cells has a color.
    /// </summary>
    private static Dictionary<string, Dictionary<int, string>> CollectCellColors(ArrowDataTableStore s)
    {
        var result = new Dictionary<string, Dictionary<int, string>>();
        for (int c = 0; c < s.ColumnCount; c++)
        {
            var colName = s.GetColumnName(c);
            var rows = new Dictionary<int, string>();
            for (int r = 0; r < s.RowCount; r++)
            {
                var color = s.GetCellColor(r, colName);
                if (color is not null)
                    rows[r] = color;
            }
            // Keeps columns with no colored cells out of the output.
            if (rows.Count > 0) result[colName] = rows;
        }
        return result;
    }

    private static Dictionary<string, Dictionary<int, MarkerShape>> CollectCellMarkers(ArrowDataTableStore s)
    {
        // Same scan as CollectCellColors, keeping only non-Circle markers.
        var result = new Dictionary<string, Dictionary<int, MarkerShape>>();
        for (int c = 0; c < s.ColumnCount; c++)
        {
            var colName = s.GetColumnName(c);
            var rows = new Dictionary<int, MarkerShape>();
            for (int r = 0; r < s.RowCount; r++)
            {
                var marker = s.GetCellMarker(r, colName);
                if (marker != MarkerShape.Circle)
                    rows[r] = marker;
            }
            // Columns whose cells are all Circle are left out.
            if (rows.Count > 0) result[colName] = rows;
        }
        return result;
    }

    // ── Deserialization ──

    public static ArrowDataTableStore Deserialize(string json)
    {
        // JSON null deserializes to a null DTO, which is reported as InvalidDataException so
        // LoadFromFile can catch it.
        var dto = JsonSerializer.Deserialize<StoreDto>(json, Options)
            ?? throw new System.IO.InvalidDataException("Empty JSON");

        // Checked before any rebuilding, so a file from a newer format creates no store.
        if (dto.Version > CurrentVersion)
            throw new System.IO.InvalidDataException($"File format version {dto.Version} is newer than this build supports ({CurrentVersion}).");

        var store = RebuildStore(dto);
        // Cleared after the rebuild so the many set calls made while loading cannot be undone one
        // by one.
        store.ClearUndoHistory();
        return store;
    }

    /// <summary>
    /// Reads and parses the file and returns the store; on failure it tries path.bak as written by
    /// SaveToFile.
    /// </summary>
    public static ArrowDataTableStore LoadFromFile(string path)
    {
        try
        {
            var json = System.IO.File.ReadAllText(path);
            return Deserialize(json);
        }
        catch (Exception primaryEx) when (primaryEx is System.IO.IOException or System.IO.InvalidDataException or JsonException)
        {
            // Primary file is missing/locked/corrupt — fall back to the last known-good backup
            // written by SaveToFile. If no backup exists, rethrow the original exception.
            var bakPath = path + ".bak";
            // An error while reading or parsing the backup propagates in place of the original
            // exception.
            if (System.IO.File.Exists(bakPath))
            {
                var json = System.IO.File.ReadAllText(bakPath);
                return Deserialize(json);
            }
            // A bare throw rethrows the primary exception with its stack intact.
            throw;
        }
    }

    /// <summary>
    /// Order matters here: source columns and values inside a bulk load, then computed columns,
    /// then column order, then row and cell state, pipelines and recodings.
    /// </summary>
    private static ArrowDataTableStore RebuildStore(StoreDto dto)
    {
        var store = new ArrowDataTableStore();
        store.BeginBulkLoad();

        // Separate source columns from computed columns
        var computedDtos = new List<ColumnDto>();
        // Computed columns are held back so they are created only after the source columns and
        // values exist.
        foreach (var c in dto.Columns)
        {
            if (c.Type == "Computed")
            {
                computedDtos.Add(c);
                continue;
            }
            // Anything that is not Numerical becomes a string column, including unknown type
            // names.
            var dataType = c.Type == "Numerical" ? typeof(double) : typeof(string);
            store.AddColumn(c.Name, dataType, BuildColumnMetadata(c), true);
        }

        // Rows are created empty up to the saved count before any value is set.
        int rowCount = dto.RowCount;

        while (store.RowCount < rowCount)
            store.AddRow();

        // Set column values (source columns only)
        foreach (var c in dto.Columns)
        {
            if (c.Type == "Computed") continue;
            if (c.Type == "Numerical" && c.NumericValues is not null)
            {
                // The loop stops at whichever is shorter, the array or rowCount, so short arrays
                // leave the last rows unset and extra entries are ignored.
                for (int r = 0; r < c.NumericValues.Length && r < rowCount; r++)
                    store.SetValue(r, c.Name, c.NumericValues[r]);
            }
            else if (c.Type == "Categorical" && c.StringValues is not null)
            {
                // Null strings are stored as empty strings.
                for (int r = 0; r < c.StringValues.Length && r < rowCount; r++)
                    store.SetValue(r, c.Name, c.StringValues[r] ?? "");
            }
        }

        // Closes the bulk load begun at the start of the method, before computed columns are
        // added.
        store.EndBulkLoad();

        // Create computed columns — registered as computed, not stored
        foreach (var c in computedDtos)
        {
            // A missing formula is registered as an empty string.
            int ordinal = store.AddComputedColumn(c.Name, c.Formula ?? "");
            store.SetColumnMetadata(ordinal, BuildColumnMetadata(c));
            // Hidden is applied through its own call, in addition to being set in the metadata
            // just above.
            if (c.Hidden == true)
            {
                store.SetColumnHidden(ordinal, true);
            }
        }

        // Restore saved column order
        for (int i = 0; i < dto.Columns.Count; i++)
            store.SetColumnOrdinal(dto.Columns[i].Name, i);

        // Applied after every column exists, since cell entries refer to columns by name.
        ApplyRowProperties(store, dto.RowProperties);

        // Restore per-column preprocessing pipelines.
        if (dto.PreprocessingPipelines is { Count: > 0 } ppDict)
        {
            // Pipelines are applied after the store is built and the undo history is not yet
            // cleared; Deserialize clears it afterwards.
            foreach (var (colName, pipeline) in ppDict)
                store.SetPreprocessingPipeline(colName, pipeline);
        }

        // Restore per-column recodings.
        if (dto.ColumnRecodings is { Count: > 0 } rcDict)
        {
            // Each recoding is attached by column name.
            foreach (var (colName, def) in rcDict)
                store.SetColumnRecoding(colName, def);
        }

        return store;
    }

    /// <summary>
    /// Maps the DTO back to metadata, turning omitted fields into their defaults: Hidden false,
    /// marker Circle, ShowSpecLines true, ShowInPlotHover false.
    /// </summary>
    private static ColumnMetadata BuildColumnMetadata(ColumnDto c) => new()
    {
        Unit = c.Unit,
        Format = c.Format,
        DateTimeFormat = c.DateTimeFormat,
        Hidden = c.Hidden ?? false,
        PlausibilityMin = c.PlausibilityMin,
        PlausibilityMax = c.PlausibilityMax,
        DataType = c.Type == "Categorical" ? ColumnDataTypes.Categorical : ColumnDataTypes.Numerical,
        DetectionMin = c.DetectionMin,
        DetectionMax = c.DetectionMax,
        SpecMin = c.SpecMin,
        SpecMax = c.SpecMax,
        OutlierLimitMin = c.OutlierLimitMin,
        OutlierLimitMax = c.OutlierLimitMax,
        SpecViolationColor = c.SpecViolationColor,
        SpecViolationMarker = c.SpecViolationMarker ?? MarkerShape.Circle,
        ShowSpecLines = c.ShowSpecLines ?? true,
        ShowInPlotHover = c.ShowInPlotHover ?? false,
        ColorAssignment = c.ColorAssignment is null ? null : new CDomain.ColorAssignment(
            c.ColorAssignment.SchemeId,
            Enum.TryParse<CDomain.ColorSchemeKind>(c.ColorAssignment.Kind, ignoreCase: true, out var k) ? k : CDomain.ColorSchemeKind.Categorical,
            Enum.TryParse<CDomain.ManualOverridePolicy>(c.ColorAssignment.ManualOverrides, ignoreCase: true, out var m) ? m : CDomain.ManualOverridePolicy.KeepLimitsOnly,
            c.ColorAssignment.ReverseScale ?? false,
            c.ColorAssignment.ScaleMin,
            c.ColorAssignment.ScaleMax),
        CategoryOrder = c.CategoryOrder is { Count: > 0 } ? c.CategoryOrder : null,
        CategoryColor = c.CategoryColor is { Count: > 0 } ? c.CategoryColor : null,
    };

    /// <summary>
    /// Replays row and cell state through the store's setters; a null props, as in a file without
    /// rowProperties, changes nothing.
    /// </summary>
    private static void ApplyRowProperties(ArrowDataTableStore store, RowPropertiesDto? props)
    {
        // Each collection below is applied only when it is present in the file.
        if (props is null) return;

        // Row indices are passed through as stored; their range is not checked here.
        if (props.ExcludedRows is not null)
            foreach (var r in props.ExcludedRows)
                store.SetRowExcluded(r, true);

        // Cell exclusions refer to columns by name, which is why they are applied after all
        // columns exist.
        if (props.ExcludedCells is not null)
            foreach (var (col, rows) in props.ExcludedCells)
                foreach (var r in rows)
                    store.SetCellExcluded(r, col, true);

        // Row colors are applied before row markers.
        if (props.RowColors is not null)
            foreach (var (r, hex) in props.RowColors)
                store.SetRowColor(r, hex);

        // Only non-Circle markers are present, so rows left out keep the store's default.
        if (props.RowMarkers is not null)
            foreach (var (r, shape) in props.RowMarkers)
                store.SetRowMarker(r, shape);

        // Cell colors per column, then per row.
        if (props.CellColors is not null)
            foreach (var (col, rows) in props.CellColors)
                foreach (var (r, hex) in rows)
                    store.SetCellColor(r, col, hex);

        // Cell markers are applied last.
        if (props.CellMarkers is not null)
            foreach (var (col, rows) in props.CellMarkers)
                foreach (var (r, shape) in rows)
                    store.SetCellMarker(r, col, shape);
    }
}
