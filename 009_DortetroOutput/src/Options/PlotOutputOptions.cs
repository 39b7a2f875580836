/*
 * Holds Plotly layout settings and converts them to and from a flat string dictionary of user
 * settings. The settings cover the title, legend, axis ranges and scales, margins, tick formats,
 * fonts, colours, zero lines and optional layout JSON. FromUserSettings reads each known key and
 * falls back to the property's default when a key is absent or its number does not parse.
 * ToUserSettings writes the keys back, mostly only for values that differ from those defaults.
 * Both methods use the same key names, so a key renamed in one must be renamed in the other or
 * that setting is lost on reload.
 */
using System.Globalization;

namespace Dortetro.Output.Options;

/// <summary>
///     Ausgabeoptionen für das Grundmodul (Plotly).
/// </summary>
public sealed class PlotOutputOptions : BasePresentationOptions
{
    // -------- Allgemein --------

    /// <summary>Diagrammtitel.</summary>
    public string? Title { get; set; }

    /// <summary>Legende anzeigen. Default <c>true</c>.</summary>
    public bool ShowLegend { get; set; } = true;

    /// <summary>Farbschema der Serien (benannte Palette).</summary>
    public string? Palette { get; set; }

    // -------- Achsen --------

    public string? XMin { get; set; }
    /// <summary>
    /// Axis bounds are kept as the raw strings from the settings; nothing in this class parses or
    /// checks them, and ToUserSettings drops any that are null or whitespace.
    /// </summary>
    public string? XMax { get; set; }
    public string? YMin { get; set; }
    public string? YMax { get; set; }

    /// <summary>X-Achse logarithmisch.</summary>
    public bool LogX { get; set; }

    /// <summary>Y-Achse logarithmisch.</summary>
    public bool LogY { get; set; }

    /// <summary>Horizontale Balken.</summary>
    public bool Horizontal { get; set; }

    // -------- Darstellung --------

    public string? LegendPosition { get; set; }
    /// <summary>
    /// 0 stands for unset here. FromUserSettings yields 0 when markerSize is missing or not an
    /// integer, and ToUserSettings writes the key only for values above 0, so a negative size is
    /// not saved.
    /// </summary>
    public int MarkerSize { get; set; }

    /// <summary>X-Gitterlinien.</summary>
    public bool GridX { get; set; } = true;
    /// <summary>Y-Gitterlinien.</summary>
    public bool GridY { get; set; } = true;

    /// <summary>
    /// Margins are stored as strings, copied as given from marginT, marginR, marginB and marginL.
    /// </summary>
    public string? MarginTop { get; set; }
    public string? MarginRight { get; set; }
    public string? MarginBottom { get; set; }
    public string? MarginLeft { get; set; }

    /// <summary>
    /// Tick formats are free strings stored under tickX and tickY.
    /// </summary>
    public string? TickFormatX { get; set; }
    public string? TickFormatY { get; set; }

    /// <summary>Optionales Layout aus Vorlage (JSON-Objekt).</summary>
    public string? TemplateLayoutJson { get; set; }

    /// <summary>Optionale Layout-Mischung (JSON-Objekt).</summary>
    public string? AdvancedLayoutMergeJson { get; set; }

    // -------- Layout-Erweiterungen --------

    /// <summary>Titel der x-Achse.</summary>
    public string? AxisTitleX { get; set; }
    /// <summary>Titel der y-Achse.</summary>
    public string? AxisTitleY { get; set; }
    /// <summary>x-Tick-Winkel (Grad).</summary>
    public double? TickAngleX { get; set; }
    /// <summary>y-Tick-Winkel (Grad).</summary>
    public double? TickAngleY { get; set; }

    /// <summary>Kategorie-Reihenfolge der x-Achse.</summary>
    public string? CategoryOrder { get; set; }

    // -------- Typografie --------

    public string? FontFamily { get; set; }
    /// <summary>
    /// Null means no font size was given; a fontSize value that int.TryParse rejects also leaves it
    /// null.
    /// </summary>
    public int? FontSize { get; set; }

    // -------- Farben --------

    public string? PaperBackground { get; set; }
    public string? PlotBackground { get; set; }

    // -------- Achsenlinie (Null-Linie) --------

    /// <summary>Null-Linie auf der x-Achse. Default an.</summary>
    public bool ZerolineX { get; set; } = true;
    /// <summary>Null-Linie auf der y-Achse. Default an.</summary>
    public bool ZerolineY { get; set; } = true;
    /// <summary>Stärke der x-Achsenlinie.</summary>
    public int LineWidthX { get; set; } = 1;
    /// <summary>Stärke der y-Achsenlinie.</summary>
    public int LineWidthY { get; set; } = 1;

    /// <summary>
    /// Builds options from a settings dictionary and ignores unknown keys; a null dictionary gives
    /// a fresh instance with all defaults.
    /// </summary>
    public static PlotOutputOptions FromUserSettings(IReadOnlyDictionary<string, string>? kv)
    {
        if (kv is null) return new PlotOutputOptions();

        // Flags that default to true (showLegend, gridX, gridY, zeroX, zeroY) are turned off only
        // by the exact string "false". Flags that default to false (logX, logY, horizontal) are
        // turned on only by the exact string "true". The test is case-sensitive, so "False" leaves
        // the legend shown. String keys are copied unchanged, even when empty. Tick angles parse
        // with the invariant culture, so "45.5" gives 45.5, while "45,5" fails and the angle stays
        // null.
        var options = new PlotOutputOptions
        {
            Title = kv.TryGetValue("title", out var t) ? t : null,
            ShowLegend = !kv.TryGetValue("showLegend", out var sl) || sl != "false",
            Palette = kv.TryGetValue("palette", out var p) ? p : null,
            XMin = kv.TryGetValue("xMin", out var xm) ? xm : null,
            XMax = kv.TryGetValue("xMax", out var xM) ? xM : null,
            YMin = kv.TryGetValue("yMin", out var ym) ? ym : null,
            YMax = kv.TryGetValue("yMax", out var yM) ? yM : null,
            LogX = kv.TryGetValue("logX", out var lx) && lx == "true",
            LogY = kv.TryGetValue("logY", out var ly) && ly == "true",
            Horizontal = kv.TryGetValue("horizontal", out var hz) && hz == "true",
            LegendPosition = kv.TryGetValue("legendPos", out var lp) ? lp : null,
            MarkerSize = kv.TryGetValue("markerSize", out var ms) && int.TryParse(ms, out var msI) ? msI : 0,
            MarginTop = kv.TryGetValue("marginT", out var mt) ? mt : null,
            MarginRight = kv.TryGetValue("marginR", out var mr) ? mr : null,
            MarginBottom = kv.TryGetValue("marginB", out var mb) ? mb : null,
            MarginLeft = kv.TryGetValue("marginL", out var ml) ? ml : null,
            GridX = !kv.TryGetValue("gridX", out var gx) || gx != "false",
            GridY = !kv.TryGetValue("gridY", out var gy) || gy != "false",
            TickFormatX = kv.TryGetValue("tickX", out var tx) ? tx : null,
            TickFormatY = kv.TryGetValue("tickY", out var ty) ? ty : null,
            TemplateLayoutJson = kv.TryGetValue("templateLayout", out var tpl) ? tpl : null,
            AdvancedLayoutMergeJson = kv.TryGetValue("layoutMerge", out var lm) ? lm : null,
            AxisTitleX = kv.TryGetValue("axisTitleX", out var atx) ? atx : null,
            AxisTitleY = kv.TryGetValue("axisTitleY", out var aty) ? aty : null,
            ZerolineX = !kv.TryGetValue("zeroX", out var zx) || zx != "false",
            ZerolineY = !kv.TryGetValue("zeroY", out var zy) || zy != "false",
            LineWidthX = kv.TryGetValue("lineWidthX", out var lwx) && int.TryParse(lwx, out var lwxI) ? lwxI : 1,
            LineWidthY = kv.TryGetValue("lineWidthY", out var lwy) && int.TryParse(lwy, out var lwyI) ? lwyI : 1,
            CategoryOrder = kv.TryGetValue("categoryOrder", out var cord) ? cord : null,
            FontFamily = kv.TryGetValue("fontFamily", out var ff) ? ff : null,
            FontSize = kv.TryGetValue("fontSize", out var fsS) && int.TryParse(fsS, out var fsI) ? fsI : null,
            PaperBackground = kv.TryGetValue("paperBg", out var pbg) ? pbg : null,
            PlotBackground = kv.TryGetValue("plotBg", out var plg) ? plg : null,
            TickAngleX = kv.TryGetValue("tickAngleX", out var ta) && double.TryParse(ta, NumberStyles.Float, CultureInfo.InvariantCulture, out var taD) ? taD : null,
            TickAngleY = kv.TryGetValue("tickAngleY", out var ty2) && double.TryParse(ty2, NumberStyles.Float, CultureInfo.InvariantCulture, out var ty2D) ? ty2D : null,
        };

        return options;
    }

    /// <summary>
    /// Writes the options back under the same keys FromUserSettings reads, leaving out most values
    /// equal to their defaults so that a reload restores them anyway. Empty strings are dropped, so
    /// a value read back as "" becomes null after a round trip.
    /// </summary>
    public Dictionary<string, string> ToUserSettings()
    {
        var d = new Dictionary<string, string>();

        if (!string.IsNullOrWhiteSpace(Title)) d["title"] = Title!;
        // showLegend is the one key written in both states, so the returned dictionary always
        // contains it.
        d["showLegend"] = ShowLegend ? "true" : "false";
        // Palette and legendPos are checked with IsNullOrEmpty rather than IsNullOrWhiteSpace, so
        // a whitespace-only value is still written.
        if (!string.IsNullOrEmpty(Palette)) d["palette"] = Palette!;
        if (!string.IsNullOrWhiteSpace(XMin)) d["xMin"] = XMin!;
        if (!string.IsNullOrWhiteSpace(XMax)) d["xMax"] = XMax!;
        if (!string.IsNullOrWhiteSpace(YMin)) d["yMin"] = YMin!;
        if (!string.IsNullOrWhiteSpace(YMax)) d["yMax"] = YMax!;
        if (LogX) d["logX"] = "true";
        if (LogY) d["logY"] = "true";
        if (Horizontal) d["horizontal"] = "true";
        if (!string.IsNullOrEmpty(LegendPosition)) d["legendPos"] = LegendPosition!;
        if (MarkerSize > 0) d["markerSize"] = MarkerSize.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(MarginTop)) d["marginT"] = MarginTop!;
        if (!string.IsNullOrWhiteSpace(MarginRight)) d["marginR"] = MarginRight!;
        if (!string.IsNullOrWhiteSpace(MarginBottom)) d["marginB"] = MarginBottom!;
        if (!string.IsNullOrWhiteSpace(MarginLeft)) d["marginL"] = MarginLeft!;
        // Grid and zero-line flags default to true, so only their "false" state is stored; an
        // absent key reads back as true.
        if (!GridX) d["gridX"] = "false";
        if (!GridY) d["gridY"] = "false";
        if (!string.IsNullOrWhiteSpace(TickFormatX)) d["tickX"] = TickFormatX!;
        if (!string.IsNullOrWhiteSpace(TickFormatY)) d["tickY"] = TickFormatY!;
        if (!string.IsNullOrWhiteSpace(TemplateLayoutJson)) d["templateLayout"] = TemplateLayoutJson!;
        if (!string.IsNullOrWhiteSpace(AdvancedLayoutMergeJson)) d["layoutMerge"] = AdvancedLayoutMergeJson!;

        if (!string.IsNullOrWhiteSpace(AxisTitleX)) d["axisTitleX"] = AxisTitleX!;
        if (!string.IsNullOrWhiteSpace(AxisTitleY)) d["axisTitleY"] = AxisTitleY!;
        // The "R" round-trip format with the invariant culture writes text that FromUserSettings
        // parses back to the same double, for example 45.5 as "45.5".
        if (TickAngleX.HasValue) d["tickAngleX"] = TickAngleX.Value.ToString("R", CultureInfo.InvariantCulture);
        if (TickAngleY.HasValue) d["tickAngleY"] = TickAngleY.Value.ToString("R", CultureInfo.InvariantCulture);

        if (!ZerolineX) d["zeroX"] = "false";
        if (!ZerolineY) d["zeroY"] = "false";
        // Line widths are written only when they differ from 1. For example, 0 is stored as "0"
        // and reads back as 0, while 1 is left out and restored from the default.
        if (LineWidthX != 1) d["lineWidthX"] = LineWidthX.ToString(CultureInfo.InvariantCulture);
        if (LineWidthY != 1) d["lineWidthY"] = LineWidthY.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(CategoryOrder)) d["categoryOrder"] = CategoryOrder!;
        if (!string.IsNullOrWhiteSpace(FontFamily)) d["fontFamily"] = FontFamily!;
        if (FontSize.HasValue) d["fontSize"] = FontSize.Value.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(PaperBackground)) d["paperBg"] = PaperBackground!;
        if (!string.IsNullOrWhiteSpace(PlotBackground)) d["plotBg"] = PlotBackground!;
        return d;
    }
}
