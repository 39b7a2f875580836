using Dortetro.Localization;
using System;
using System.Globalization;
using System.Threading;

namespace Dortetro.Preferences;

/// <summary>
/// Static accessors for localized UI strings. Initialized at startup once the
/// localization service is registered.
///
/// Usage:
///     Loc.Initialize(locService);
///
/// Usage (anywhere after init):
///     Loc.Msg.EmptyColumnName
///     Loc.Common.Confirmation
/// </summary>
public static class Loc
{
    private static ILocalizationService? _service;

    /// <summary>
    /// Registriert den Lokalisierungsdienst, den alle Accessoren verwenden.
    /// </summary>
    public static void Initialize(ILocalizationService service)
    {
        // Calling this again replaces the service for all accessors; until the first call, every T
        // lookup returns the raw key.
        _service = service;
    }

    /// <summary>
    /// Headless/CLI-Init: setzt die Sprache des Dienstes aus <c>DORTETRO_HEADLESS_LANG</c>
    /// (ersatzweise <c>LORDALIN_HEADLESS_LANG</c>); fehlt die Variable oder ist die Kultur
    /// unbekannt, bleibt es English. Danach wird der Dienst registriert.
    /// </summary>
    /// <param name="service">Der zu registrierende Lokalisierungsdienst.</param>
    public static void InitializeForHeadless(ILocalizationService service)
    {
        // Headless init rejects a null service up front, unlike Initialize, which accepts whatever
        // it is given.
        if (service == null) throw new ArgumentNullException(nameof(service));

        // The first variable wins whenever it is set at all, even to an empty or blank value; in
        // that case the second variable is not consulted and the result is English.
        string? langName =
            Environment.GetEnvironmentVariable("DORTETRO_HEADLESS_LANG")
            ?? Environment.GetEnvironmentVariable("LORDALIN_HEADLESS_LANG");
        try
        {
            // Whitespace-only values count as unset and yield English; anything else is trimmed
            // first, so a value padded with spaces or a trailing newline still resolves to its
            // culture.
            service.SetLanguage(string.IsNullOrWhiteSpace(langName) ? "en" : langName.Trim());
        }
        catch (CultureNotFoundException)
        {
            // Only CultureNotFoundException is caught; any other exception from SetLanguage
            // propagates and the service is then never registered.
            service.SetLanguage("en");
        }
        // Registration happens after the language is set, so no accessor can observe the service
        // in its pre-headless language.
        Initialize(service);
    }

    /// <summary>
    /// Null until Initialize or InitializeForHeadless has run.
    /// </summary>
    public static ILocalizationService? Service => _service;

    /// <summary>
    /// Reads the two-letter code from the service's current culture, so a regional culture such as
    /// de-AT still reports "de"; with no service it reports "en".
    /// </summary>
    public static string Language => _service?.CurrentCulture.TwoLetterISOLanguageName ?? "en";

    /// <summary>
    /// Without a registered service this call does nothing and raises nothing.
    /// </summary>
    public static void SetLanguage(string code) => _service?.SetLanguage(code);

    /// <summary>
    /// Falls Service nicht initialisiert: returnt key roh (kein Crash).
    /// </summary>
    public static string T(string key) => _service?[key] ?? key;

    /// <summary>
    /// Kultur-explizite Suche: Liest den String in der uebergebenen Kultur statt in der,
    /// die global aktiv ist. Bei leerer oder unbekannter Kultur bzw. ohne Dienst wird
    /// <see cref="T(string)"/> benutzt.
    /// </summary>
    public static string T(string key, string? cultureCode)
    {
        // An empty or null code and a missing service both take the ordinary path; nothing touches
        // the thread culture in those cases, so there is nothing to restore.
        if (string.IsNullOrEmpty(cultureCode) || _service == null) return T(key);
        // Captured before any change so the finally block can put back exactly what was active,
        // including a culture that differs from the service's own current culture.
        var saved = Thread.CurrentThread.CurrentUICulture;
        try
        {
            // The lookup is driven by the thread's UI culture, so the culture is swapped in only
            // for the duration of this one indexer read and restored in the finally block below,
            // even when the lookup or culture resolution throws.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(cultureCode);
            return _service[key];
        }
        catch (CultureNotFoundException)
        {
            // An unknown culture here falls back to the global lookup rather than the raw key, so
            // the caller still gets the active-language text, or the key itself when nothing is
            // registered.
            return T(key);
        }
        finally
        {
            // Restoring here keeps the caller's thread culture intact on every exit path; without
            // it, a single culture-explicit lookup would silently switch the language of every
            // later T(key) call on this thread.
            Thread.CurrentThread.CurrentUICulture = saved;
        }
    }

    /// <summary>
    /// These holder instances are created once and hold no state; each property resolves its text
    /// on every read, so a language switch shows up on the next access without rebuilding anything.
    /// </summary>
    public static MsgStrings Msg { get; } = new();
    public static CatStrings Cat { get; } = new();
    public static CommonStrings Common { get; } = new();
    public static MenuStrings Menu { get; } = new();
    public static RibbonStrings Ribbon { get; } = new();
    public static CsvStrings Csv { get; } = new();
    public static ExcelStrings Excel { get; } = new();
    public static PBStrings PB { get; } = new();
    public static AWStrings AW { get; } = new();
    public static PrefStrings Pref { get; } = new();
    public static FilterStrings Filter { get; } = new();
    public static ChatStrings Chat { get; } = new();

    /// <summary>Common UI strings — Cancel, Save, OK.</summary>
    public sealed class CommonStrings
    {
        /// <summary>Button text: Abbrechen</summary>
        public string Cancel => T("Cancel");
        /// <summary>Button text: Speichern</summary>
        public string Save => T("Save");
        /// <summary>Button text: OK</summary>
        public string OK => T("OK");
        /// <summary>Button/label: Importieren</summary>
        public string Import => T("Import");
        /// <summary>Button/label: Exportieren</summary>
        public string Export => T("Export");
        /// <summary>Button: Durchsuchen</summary>
        public string Browse => T("Browse");
        /// <summary>Label: Alle</summary>
        public string All => T("All");
        /// <summary>Button: Keine Auswahl</summary>
        public string NoneSelect => T("NoneSelect");
        /// <summary>Button: Schließen</summary>
        public string Close => T("Close");
        /// <summary>Button: Löschen</summary>
        public string Delete => T("Delete");
        /// <summary>Dialog-Titel / Meldung-Typ Fehler</summary>
        public string Error => T("Error");
        /// <summary>Dialog-Titel / Meldung-Typ Warnung</summary>
        public string Warning => T("Warning");
        /// <summary>Dialog-Titel / Meldung-Typ Bestätigung</summary>
        public string Confirmation => T("Confirmation");
        /// <summary>Columns selector label.</summary>
        public string Columns => T("Columns");
    }

    /// <summary>Main menu — File, Edit, Create, Data, Analysis, etc.</summary>
    public sealed class MenuStrings
    {
        /// <summary>Menu: Datei</summary>
        public string File => T("Menu.File");
        /// <summary>Menu: Neu</summary>
        public string New => T("Menu.New");
        /// <summary>Menu: Datentabelle</summary>
        public string DataTable => T("Menu.DataTable");
        /// <summary>Menu: Öffnen</summary>
        public string Open => T("Menu.Open");
        /// <summary>Menu: Speichern</summary>
        public string Save => T("Menu.Save");
        /// <summary>Menu: Zuletzt verwendete Dateien</summary>
        public string RecentFiles => T("Menu.RecentFiles");
        /// <summary>Menu: CSV importieren…</summary>
        public string ImportCsv => T("Menu.ImportCsv");
        /// <summary>Menu: Excel importieren…</summary>
        public string ImportExcel => T("Menu.ImportExcel");
        /// <summary>Menu: Prism importieren…</summary>
        public string ImportPrism => T("Menu.ImportPrism");
        /// <summary>Menu: Exportieren</summary>
        public string Export => T("Menu.Export");
        /// <summary>Menu: Einstellungen</summary>
        public string Preferences => T("Menu.Preferences");
        /// <summary>Menu: Bearbeiten</summary>
        public string Edit => T("Menu.Edit");
        /// <summary>Menu: Rückgängig</summary>
        public string Undo => T("Menu.Undo");
        /// <summary>Menu: Wiederherstellen</summary>
        public string Redo => T("Menu.Redo");
        /// <summary>Menu: Ausschneiden</summary>
        public string Cut => T("Menu.Cut");
        /// <summary>Menu: Kopieren</summary>
        public string Copy => T("Menu.Copy");
        /// <summary>Menu: Einfügen</summary>
        public string Paste => T("Menu.Paste");
        /// <summary>Menu: Erstellen</summary>
        public string Create => T("Menu.Create");
        /// <summary>Menu: Datentabelle hinzufügen</summary>
        public string AddDataTable => T("Menu.AddDataTable");
        /// <summary>Menu: Analyse hinzufügen</summary>
        public string AddAnalysis => T("Menu.AddAnalysis");
        /// <summary>Menu: Grafik hinzufügen</summary>
        public string AddPlot => T("Menu.AddPlot");
        /// <summary>Menu: Tabellieren</summary>
        public string Tabulate => T("Menu.Tabulate");
        /// <summary>Menu: Löschen</summary>
        public string Delete => T("Menu.Delete");
        /// <summary>Menu: Daten</summary>
        public string Data => T("Menu.Data");
        /// <summary>Menu: ist numerisch</summary>
        public string IsNumeric => T("Menu.IsNumeric");
        /// <summary>Menu: ist Kategorial</summary>
        public string IsCategorical => T("Menu.IsCategorical");
        /// <summary>Menu: Transformieren</summary>
        public string Transform => T("Menu.Transform");
        /// <summary>Menu: Stapeln</summary>
        public string Stack => T("Menu.Stack");
        /// <summary>Menu: Entstapeln</summary>
        public string Unstack => T("Menu.Unstack");
        /// <summary>Menu: Datenfilter</summary>
        public string DataFilter => T("Menu.DataFilter");
        /// <summary>Menu: Analyse</summary>
        public string Analysis => T("Menu.Analysis");
        /// <summary>Menu: Bearbeiten (Analyse)</summary>
        public string EditAnalysis => T("Menu.EditAnalysis");
        /// <summary>Menu: Grafik</summary>
        public string Plot => T("Menu.Plot");
        /// <summary>Menu: Zusätzliche Linien</summary>
        public string AdditionalLines => T("Menu.AdditionalLines");
        /// <summary>Menu: Grafik-Einstellungen</summary>
        public string PlotSettings => T("Menu.PlotSettings");
        /// <summary>Menu: 2. Y-Achse</summary>
        public string SecondAxis => T("Menu.SecondAxis");
        /// <summary>Menu: Datenreihe bearbeiten</summary>
        public string EditSeries => T("Menu.EditSeries");
        /// <summary>Menu: Farbschemata</summary>
        public string ColorSchemes => T("Menu.ColorSchemes");
        /// <summary>Menu: Hilfe</summary>
        public string Help => T("Menu.Help");
        /// <summary>Menu: Über</summary>
        public string About => T("Menu.About");
        /// <summary>Menu: Updates</summary>
        public string Updates => T("Menu.Updates");
    }

    /// <summary>Ribbon tab/button labels.</summary>
    public sealed class RibbonStrings
    {
        /// <summary>Ribbon tab: Home</summary>
        public string Home => T("Ribbon.Home");
        /// <summary>Ribbon tab: Data</summary>
        public string Data => T("Cat.Data");
        /// <summary>Ribbon tab: Analysis</summary>
        public string Analysis => T("AW.Analysis");
        /// <summary>Ribbon tab: Plot</summary>
        public string Plot => T("Ribbon.Plot");
        /// <summary>Button: Open</summary>
        public string Open => T("OP.Open");
        /// <summary>Button: Save</summary>
        public string Save => T("Save");
        /// <summary>Button: Export</summary>
        public string Export => T("Export");
        /// <summary>Group: File</summary>
        public string File => T("Ribbon.File");
        /// <summary>Group: Table</summary>
        public string Table => T("IP.Table");
        /// <summary>Button: Analysis</summary>
        public string AnalysisBtn => T("AW.Analysis");
        /// <summary>Button: Plot</summary>
        public string PlotBtn => T("Ribbon.Plot");
        /// <summary>Group: Builder</summary>
        public string Builder => T("Ribbon.Builder");
        /// <summary>Group: Delete</summary>
        public string Delete => T("Delete");
        /// <summary>Group: Create</summary>
        public string Create => T("LY.Create");
        /// <summary>Group: Preferences</summary>
        public string Preferences => T("Pref.Title");
        /// <summary>Group: Settings</summary>
        public string Settings => T("Ribbon.Settings");
        /// <summary>Group: Numeric</summary>
        public string Numeric => T("Csv.Numeric");
        /// <summary>Group: Categorical</summary>
        public string Categorical => T("CI.Categorical");
        /// <summary>Group: Type</summary>
        public string Type => T("CI.Type");
        /// <summary>Group: Transform</summary>
        public string Transform => T("Ribbon.Transform");
        /// <summary>Group: Stack</summary>
        public string Stack => T("Ribbon.Stack");
        /// <summary>Group: Unstack</summary>
        public string Unstack => T("Ribbon.Unstack");
        /// <summary>Group: Filter</summary>
        public string Filter => T("Ribbon.Filter");
        /// <summary>Group: Transformation</summary>
        public string TransformGrp => T("Ribbon.Transform");
        /// <summary>Group: Edit</summary>
        public string Edit => T("CS.Edit");
        /// <summary>Group: Tools</summary>
        public string Tools => T("Ribbon.Tools");
        /// <summary>Group: Lines</summary>
        public string Lines => T("AO.Lines");
        /// <summary>Group: Settings (plot)</summary>
        public string SettingsBtn => T("Ribbon.Settings");
        /// <summary>Group: 2nd Axis</summary>
        public string SecondAxis => T("Ribbon.2ndAxis");
        /// <summary>Group: Series</summary>
        public string Series => T("Ribbon.Series");
        /// <summary>Group: Axes</summary>
        public string Axes => T("Ribbon.Axes");
        /// <summary>Group: Colors</summary>
        public string Colors => T("Ribbon.Colors");
        /// <summary>Group: Design</summary>
        public string Design => T("Ribbon.Design");
        /// <summary>Group: Project</summary>
        public string Project => T("Nav.Project");
        /// <summary>Group: Help</summary>
        public string Help => T("Ribbon.Help");
        /// <summary>Group: Tabulate</summary>
        public string Tabulate => T("Win.Tabulate");
    }

    /// <summary>Common error/info messages shown via Toast or MessageBox.</summary>
    public sealed class MsgStrings
    {
        /// <summary>Message: Kein Spaltenname</summary>
        public string EmptyColumnName => T("Msg.EmptyColumnName");
        /// <summary>Message: Datei nicht gefunden</summary>
        public string FileNotFound => T("Msg.FileNotFound");
        /// <summary>Message: Zuletzt verwendete Dateien (Überschrift)</summary>
        public string RecentFiles => T("Msg.RecentFiles");
        /// <summary>Message: Projekt beschädigt</summary>
        public string CorruptProject => T("Msg.CorruptProject");
        /// <summary>Message: Ungültige Projektdatei</summary>
        public string InvalidProjectFile => T("Msg.InvalidProjectFile");
        /// <summary>Message: Fehler beim Öffnen</summary>
        public string OpenError => T("Msg.OpenError");
        /// <summary>Message: Importfehler</summary>
        public string ImportError => T("Msg.ImportError");
        /// <summary>Message: Import abgeschlossen</summary>
        public string ImportComplete => T("Msg.ImportComplete");
        /// <summary>Message: Excel-Import fehlgeschlagen</summary>
        public string ExcelImportFail => T("Msg.ExcelImportFail");
        /// <summary>Message: Excel importiert</summary>
        public string ExcelImported => T("Msg.ExcelImported");
        /// <summary>Message: PRISM-Import fehlgeschlagen</summary>
        public string PrismImportFail => T("Msg.PrismImportFail");
        /// <summary>Message: PRISM importiert (CSV)</summary>
        public string PrismImported => T("Msg.CsvImported");
        /// <summary>Message: CSV-Import fehlgeschlagen</summary>
        public string CsvImportFail => T("Msg.CsvImportFail");
        /// <summary>Message: Keine Spaltennamen (Header)</summary>
        public string CsvNoHeaders => T("Msg.CsvNoHeaders");
        /// <summary>Message: CSV importiert</summary>
        public string CsvImported => T("Msg.CsvImported");
        /// <summary>Message: Löschen bestätigen</summary>
        public string DeleteConfirm => T("Msg.DeleteConfirm");
        /// <summary>Message: Löschen fehlgeschlagen</summary>
        public string DeleteFailed => T("Msg.DeleteFailed");
        /// <summary>Message: Keine Datentabelle</summary>
        public string NotDataTable => T("Msg.NotDataTable");
        /// <summary>Message: Bitte Datentabelle wählen</summary>
        public string SelectDataTable => T("Msg.SelectDataTable");
        /// <summary>Message: Update verfügbar</summary>
        public string UpdateAvailable => T("Msg.UpdateAvailable");
        /// <summary>Message: Kein Update</summary>
        public string NoUpdate => T("Msg.NoUpdate");
        /// <summary>Message: Update-Dialogtitel</summary>
        public string NoUpdateTitle => T("Msg.NoUpdateTitle");
        /// <summary>Message: Update fehlgeschlagen</summary>
        public string UpdateFailed => T("Msg.UpdateFailed");
        /// <summary>Message: Update-Fehlschlag-Dialogtitel</summary>
        public string UpdateFailedTitle => T("Msg.UpdateFailedTitle");
        /// <summary>Message: Update erfolgreich, Neustart notwendig</summary>
        public string UpdateRestart => T("Msg.UpdateRestart");
        /// <summary>Message: Update nicht installiert</summary>
        public string UpdateNotInstalled => T("Msg.UpdateNotInstalled");
        /// <summary>Message: Update im Hintergrund verfügbar (Statusbar-Hinweis)</summary>
        public string UpdateAvailableBackground => T("Msg.UpdateAvailableBackground");
        /// <summary>Message: Neues Projekt</summary>
        public string NewProject => T("Msg.NewProject");
        /// <summary>Message: Neue Datentabelle</summary>
        public string NewDataTable => T("Msg.NewDataTable");
        /// <summary>Message: Daten sind nicht kategorial</summary>
        public string DataNotCategorical => T("Msg.DataNotCategorical");
        /// <summary>Message: Analysefehler</summary>
        public string AnalysisError => T("Msg.AnalysisError");
        /// <summary>Singular „Sheet“ — Status- und Importzusammenfassung.</summary>
        public string Sheet => T("Msg.Sheet");
        /// <summary>Plural „Sheets“ — Multi-Worksheet-Lade- und Import-Summaries.</summary>
        public string Sheets => T("Msg.Sheets");
        /// <summary>Toast: unerwarteter Fehler</summary>
        public string UnexpectedError => T("Msg.UnexpectedError");
    }

    /// <summary>Explorer tab category headers.</summary>
    public sealed class CatStrings
    {
        /// <summary>Category: Daten</summary>
        public string Data => T("Cat.Data");
        /// <summary>Category: Ergebnisse</summary>
        public string Result => T("Cat.Result");
        /// <summary>Category: Plots</summary>
        public string Plots => T("Cat.Plots");
        /// <summary>Category: Layouts</summary>
        public string Layouts => T("Cat.Layouts");
    }

    /// <summary>CSV import dialog strings.</summary>
    public sealed class CsvStrings
    {
        /// <summary>Dialog title: CSV importieren</summary>
        public string Title => T("Csv.Title");
        /// <summary>Subtitle text</summary>
        public string Subtitle => T("Csv.Subtitle");
        /// <summary>Badge: Einfügen</summary>
        public string Paste => T("Csv.Paste");
        /// <summary>Tooltip: Einfügen</summary>
        public string PasteTooltip => T("Csv.PasteTooltip");
        /// <summary>Groupbox: Optionen</summary>
        public string ImportOptions => T("IP.ImportOptions");
        /// <summary>Checkbox: Erste Zeile enthält Spaltennamen</summary>
        public string FirstRowHeaders => T("Csv.FirstRowHeaders");
        /// <summary>Checkbox: Leerzeichen entfernen</summary>
        public string TrimSpaces => T("Csv.TrimSpaces");
        /// <summary>Checkbox: Datumswerte erkennen</summary>
        public string ParseDates => T("Csv.ParseDates");
        /// <summary>Spin: Zeilen überspringen</summary>
        public string SkipRows => T("Csv.SkipRows");
        /// <summary>Combobox: Trennzeichen</summary>
        public string Delimiter => T("Csv.Delimiter");
        /// <summary>Combobox: Automatisch erkennen</summary>
        public string AutoDetect => T("Csv.AutoDetect");
        /// <summary>Combobox: Komma</summary>
        public string Comma => T("Csv.Comma");
        /// <summary>Combobox: Semikolon</summary>
        public string Semicolon => T("Csv.Semicolon");
        /// <summary>Combobox: Tabulator</summary>
        public string Tab => T("Csv.Tab");
        /// <summary>Combobox: Leerzeichen</summary>
        public string Space => T("Csv.Space");
        /// <summary>Combobox: Pipe</summary>
        public string Pipe => T("Csv.Pipe");
        /// <summary>Combobox: Benutzerdefiniert</summary>
        public string Custom => T("Csv.Custom");
        /// <summary>Combobox: Dezimalzeichen</summary>
        public string Locale => T("Csv.Locale");
        /// <summary>Combobox: Zeichensatz</summary>
        public string Encoding => T("Csv.Encoding");
        /// <summary>Textbox: NA-String</summary>
        public string NaStrings => T("Csv.NaStrings");
        /// <summary>Watermark/hint: Komma-getrennte NA-Werteliste</summary>
        public string CommaSeparated => T("Csv.CommaSeparated");
        /// <summary>Groupbox: Datenvorschau</summary>
        public string DataPreview => T("IP.DataPreview");
        /// <summary>Badge: Roher Text</summary>
        public string Raw => T("Csv.Raw");
        /// <summary>Tooltip: Roher Text</summary>
        public string RawTooltip => T("Csv.RawTooltip");
        /// <summary>Prompt: Datei hierher ziehen</summary>
        public string DropFile => T("Csv.DropFile");
        /// <summary>Status: Zwischenablage leer</summary>
        public string PasteEmpty => T("Csv.PasteEmpty");
        /// <summary>Status: Zwischenablage konnte nicht gelesen werden</summary>
        public string PasteError => T("Csv.PasteError");
        /// <summary>Status: Datei auswählen</summary>
        public string SelectFile => T("Csv.SelectFile");
        /// <summary>Status: Datei konnte nicht gelesen werden</summary>
        public string CouldNotRead => T("Csv.CouldNotRead");
        /// <summary>Row-count connector text.</summary>
        public string OfRows => T("Csv.OfRows");
        /// <summary>Plural: Zeilen</summary>
        public string Rows => T("Csv.Rows");
        /// <summary>Format string: X Zeilen, Y Spalten</summary>
        public string RowsCols => T("Csv.RowsCols");
        /// <summary>File dialog filter for CSV files.</summary>
        public string FileFilter => T("Csv.FileFilter");
        /// <summary>Spaltentyp: Automatische Erkennung</summary>
        public string Auto => T("Csv.Auto");
        /// <summary>Spaltentyp: Numerisch</summary>
        public string Numeric => T("Csv.Numeric");
        /// <summary>Spaltentyp: Text</summary>
        public string Text => T("TA.Text");
        /// <summary>Spaltentyp: Datum</summary>
        public string Date => T("Csv.Date");
        /// <summary>Error: Datei nicht gefunden</summary>
        public string FileNotFound => T("Csv.FileNotFound");
        /// <summary>Status label for selected file info.</summary>
        public string FileInfo => T("Csv.FileInfo");
        /// <summary>Status label for row count (X Zeilen).</summary>
        public string FileInfoRows => T("Csv.FileInfoRows");
        /// <summary>Loading...</summary>
        public string Loading => T("Csv.Loading");
    }

    /// <summary>Excel import dialog strings.</summary>
    public sealed class ExcelStrings
    {
        /// <summary>Dialog title: Excel importieren</summary>
        public string Title => T("Excel.Title");
        /// <summary>Subtitle text</summary>
        public string Subtitle => T("Excel.Subtitle");
        /// <summary>Groupbox: Optionen</summary>
        public string ImportOptions => T("IP.ImportOptions");
        /// <summary>Checkbox: Erste Zeile enthält Spaltennamen</summary>
        public string FirstRowHeaders => T("Csv.FirstRowHeaders");
        /// <summary>Label: Arbeitsblätter (editable)</summary>
        public string Worksheets => T("Excel.Worksheets");
        /// <summary>Hint: separate sheets with commas</summary>
        public string WorksheetsHint => T("Excel.WorksheetsHint");
        /// <summary>Spinner: Zeilen überspringen</summary>
        public string SkipRows => T("Csv.SkipRows");
        /// <summary>Field: NA-Werteliste</summary>
        public string NaStrings => T("Csv.NaStrings");
        /// <summary>Watermark/hint: comma-separated NA values</summary>
        public string CommaSeparated => T("Csv.CommaSeparated");
        /// <summary>Groupbox: Datenvorschau</summary>
        public string DataPreview => T("IP.DataPreview");
        /// <summary>Prompt: Datei hierher ziehen</summary>
        public string DropFile => T("Csv.DropFile");
        /// <summary>Status: Fehler beim Laden</summary>
        public string LoadError => T("Excel.LoadError");
        /// <summary>Status: Datei auswählen</summary>
        public string SelectFile => T("Csv.SelectFile");
        /// <summary>Status: Arbeitsblatt(e) auswählen</summary>
        public string SelectSheet => T("Excel.SelectSheet");
        /// <summary>Preview pane header.</summary>
        public string PreviewHeader => T("IP.DataPreview");
        /// <summary>Format string: Sheets: {0}/{1}</summary>
        public string PreviewSheets => T("Excel.PreviewSheets");
        /// <summary>Format string: Sheet {0}/{1}</summary>
        public string PreviewSheet => T("Excel.PreviewSheet");
        /// <summary>Format string: X rows, Y columns</summary>
        public string RowsCols => T("Csv.RowsCols");
        /// <summary>File dialog filter: Excel files</summary>
        public string FileFilter => T("Excel.FileFilter");
        /// <summary>Format string: X worksheets</summary>
        public string FileInfoStr => T("Excel.FileInfo");
        /// <summary>Format string: rows within a sheet.</summary>
        public string SheetRows => T("Excel.SheetRows");
        /// <summary>Format string: Import N sheets</summary>
        public string ImportNSheets => T("Excel.ImportNSheets");
        /// <summary>Button caption: Import sheet (single)</summary>
        public string ImportSheet => T("Excel.ImportSheet");
        /// <summary>Status: Invalid file</summary>
        public string InvalidFile => T("Excel.InvalidFile");
        /// <summary>Loading...</summary>
        public string Loading => T("Csv.Loading");
    }

    /// <summary>Plot Builder panel strings.</summary>
    public sealed class PBStrings
    {
        /// <summary>Label: Variables</summary>
        public string Variables => T("CP.Variables");
        /// <summary>Tooltip: search columns</summary>
        public string SearchTooltip => T("PB.SearchTooltip");
        /// <summary>Hint: drag columns to zones</summary>
        public string DragHint => T("PB.DragHint");
        /// <summary>Label: curve fit / regression type</summary>
        public string RegressionType => T("PB.RegressionType");
        /// <summary>Dropdown: none</summary>
        public string NoneRegression => T("NoneSelect");
        /// <summary>Label: polynomial degree</summary>
        public string PolyDegree => T("PB.PolyDegree");
        /// <summary>Label: function family</summary>
        public string FunctionFamily => T("PB.FunctionFamily");
        /// <summary>Label: confidence band</summary>
        public string ConfidenceBand => T("PB.ConfidenceBand");
        /// <summary>Label: chart type</summary>
        public string ChartType => T("PB.ChartType");
        /// <summary>Chart type: histogram</summary>
        public string Histogramm => T("PS.Histogram");
        /// <summary>Chart type: line</summary>
        public string Line => T("PB.Line");
        /// <summary>Chart type: coming soon</summary>
        public string ComingSoon => T("PB.ComingSoon");
        /// <summary>Drop zone: drop here</summary>
        public string DropHere => T("PB.DropHere");
        /// <summary>Drop zone: drop variables</summary>
        public string DropVariable => T("PB.DropVariable");
        /// <summary>Preview pane: click columns and drop into zones</summary>
        public string PreviewHint => T("PB.PreviewHint");
        /// <summary>Preview pane: choose Y axis</summary>
        public string PreviewSubhint => T("PB.PreviewSubhint");
        /// <summary>Input: plot name</summary>
        public string PlotName => T("PB.PlotName");
        /// <summary>Button: clear zones</summary>
        public string ClearZones => T("PB.ClearZones");
        /// <summary>Button: create plot</summary>
        public string CreatePlot => T("PB.CreatePlot");
        /// <summary>Button: assign Y</summary>
        public string AssignY => T("PB.AssignY");
    }

    /// <summary>Analysis Wizard strings.</summary>
    public sealed class AWStrings
    {
        /// <summary>Window title: Analysis wizard</summary>
        public string Title => T("AW.Title");
        /// <summary>Window title: Edit analysis</summary>
        public string EditTitle => T("AW.EditTitle");
        /// <summary>Label: name</summary>
        public string Name => T("AW.Name");
        /// <summary>Message: name not unique</summary>
        public string NameNotUnique => T("AW.NameNotUnique");
        /// <summary>Page title: columns and roles.</summary>
        public string SelectColumns => T("AW.SelectColumns");
        /// <summary>Page title: analysis selection.</summary>
        public string SelectAnalysis => T("AW.SelectAnalysis");
        /// <summary>Label: analysis.</summary>
        public string Analysis => T("AW.Analysis");
        /// <summary>Page title: options.</summary>
        public string Options => T("AW.Options");
        /// <summary>Label: analysis settings.</summary>
        public string AnalysisSettings => T("AW.AnalysisSettings");
        /// <summary>Label: general group.</summary>
        public string General => T("AW.General");
        /// <summary>Label: significance level (alpha).</summary>
        public string Alpha => T("AW.Alpha");
        /// <summary>Label: decimal places.</summary>
        public string DecimalPlaces => T("AW.DecimalPlaces");
        /// <summary>Label: visualization group.</summary>
        public string Visualization => T("AW.Visualization");
        /// <summary>Checkbox: auto-generate plot.</summary>
        public string AutoPlot => T("AW.AutoPlot");
        /// <summary>Page title: finish.</summary>
        public string Finish => T("AW.Finish");
        /// <summary>Label: finish type.</summary>
        public string FinishType => T("AW.FinishType");
        /// <summary>New analysis name placeholder/label.</summary>
        public string NewAnalysis => T("AW.NewAnalysis");
        /// <summary>Message: select two or more columns.</summary>
        public string SelectColsFirst => T("AW.SelectColsFirst");
        /// <summary>Message: select analysis type first.</summary>
        public string SelectTypeFirst => T("AW.SelectTypeFirst");
        /// <summary>Label: selection required.</summary>
        public string SelectionRequired => T("AW.SelectionRequired");
        /// <summary>Label: name in use.</summary>
        public string NameInUse => T("AW.NameInUse");
        /// <summary>Validation summary header.</summary>
        public string Validation => T("AW.Validation");
        /// <summary>Label: column summary.</summary>
        public string ColSummary => T("AW.ColSummary");
        /// <summary>Role: X.</summary>
        public string RoleX => T("AW.RoleX");
        /// <summary>Role: Y.</summary>
        public string RoleY => T("AW.RoleY");
        /// <summary>Role: Group.</summary>
        public string RoleGroup => T("AW.RoleGroup");
        /// <summary>Label: options disabled hint.</summary>
        public string OptionsDisabled => T("AW.OptionsDisabled");
        /// <summary>Analysis type category: Group Comparisons.</summary>
        public string GroupComparisons => T("AW.GroupComparisons");
        /// <summary>Analysis type category: Regression.</summary>
        public string Regression => T("AW.Regression");
        /// <summary>Analysis type category: Multivariate.</summary>
        public string Multivariate => T("AW.Multivariate");
        /// <summary>Analysis type category: Descriptive Stats.</summary>
        public string DescriptiveStats => T("AW.DescriptiveStats");
        /// <summary>Analysis type category: Survival Analysis.</summary>
        public string SurvivalAnalysis => T("AW.SurvivalAnalysis");
        /// <summary>Analysis type category: Contingency.</summary>
        public string ContingencyAnalysis => T("AW.ContingencyAnalysis");
        /// <summary>Analysis type descriptions per template id.</summary>
        public AWDescStrings Desc { get; } = new();
    }

    /// <summary>Analysis type descriptions per template id.</summary>
    public sealed class AWDescStrings
    {
        /// <summary>Analysis description for t-test.</summary>
        public string TTest => T("AW.Desc.TTest");
        /// <summary>Analysis description for one-way ANOVA.</summary>
        public string OneWayAnova => T("AW.Desc.OneWayAnova");
        /// <summary>Analysis description for multi-factorial ANOVA.</summary>
        public string MultiFactorialAnova => T("AW.Desc.MultiFactorialAnova");
        /// <summary>Analysis description for linear regression.</summary>
        public string LinearRegression => T("AW.Desc.LinearRegression");
        /// <summary>Analysis description for non-linear regression.</summary>
        public string NonLinearRegression => T("AW.Desc.NonLinearRegression");
        /// <summary>Analysis description for polynomial regression.</summary>
        public string PolynomialRegression => T("AW.Desc.PolynomialRegression");
        /// <summary>Analysis description for K-means clustering.</summary>
        public string KMeansClustering => T("AW.Desc.KMeansClustering");
        /// <summary>Analysis description for descriptive statistics.</summary>
        public string DescriptiveStatistics => T("AW.Desc.DescriptiveStatistics");
        /// <summary>Analysis description for Kaplan-Meier.</summary>
        public string KaplanMeier => T("AW.Desc.KaplanMeier");
        /// <summary>Analysis description for chi-squared / Fisher.</summary>
        public string ChiSquaredFisher => T("AW.Desc.ChiSquaredFisher");
    }

    /// <summary>Preferences window strings.</summary>
    public sealed class PrefStrings
    {
        /// <summary>Window title: Einstellungen</summary>
        public string Title => T("Pref.Title");
        /// <summary>Group header: Application settings</summary>
        public string Header => T("Pref.Header");
        /// <summary>Label: Dezimalstellen</summary>
        public string DecimalPlaces => T("AW.DecimalPlaces");
        /// <summary>Label: Schriftart</summary>
        public string FontFamily => T("Pref.FontFamily");
        /// <summary>Label: Schriftgröße</summary>
        public string FontSize => T("Pref.FontSize");
        /// <summary>Label: Sprache</summary>
        public string Language => T("Pref.Language");
        /// <summary>Label: Farbschema</summary>
        public string ColorScheme => T("Pref.ColorScheme");
        /// <summary>Button: Verwalten</summary>
        public string Manage => T("Pref.Manage");
        /// <summary>Group header: Vorschau</summary>
        public string Preview => T("CC.Preview");
        /// <summary>Sample: Numeric</summary>
        public string SampleNumeric => T("Pref.SampleNumeric");
        /// <summary>Sample: Text</summary>
        public string SampleText => T("Pref.SampleText");
        /// <summary>Group header: DataTable</summary>
        public string DataTable => T("Pref.DataTable");
        /// <summary>Checkbox: Spalten automatisch anpassen</summary>
        public string AutoWidth => T("Pref.AutoWidth");
        /// <summary>Hint: Spaltenbreite wird automatisch angepasst</summary>
        public string AutoWidthHint => T("Pref.AutoWidthHint");
    }

    /// <summary>Datenfilter window strings.</summary>
    public sealed class FilterStrings
    {
        /// <summary>Window title: Datenfilter</summary>
        public string Title => T("Filter.Title");
        /// <summary>Window subtitle</summary>
        public string Subtitle => T("Filter.Subtitle");
        /// <summary>Button: add filter</summary>
        public string AddFilter => T("Filter.AddFilter");
        /// <summary>Label: combine filters</summary>
        public string CombineFilters => T("Filter.CombineFilters");
        /// <summary>Item: Bereich</summary>
        public string Range => T("Filter.Range");
        /// <summary>Button: &Hoch</summary>
        public string MoveUp => T("LE.MoveUp");
        /// <summary>Button: &Runter</summary>
        public string MoveDown => T("LE.MoveDown");
        /// <summary>Button: Invertieren</summary>
        public string Invert => T("Filter.Invert");
        /// <summary>Button: &Zurücksetzen</summary>
        public string Reset => T("PP.Reset");
        /// <summary>Button: Entfernen</summary>
        public string Remove => T("Filter.Remove");
        /// <summary>Button: Top10</summary>
        public string Top10 => T("Filter.Top10");
        /// <summary>Button: Bottom10</summary>
        public string Bottom10 => T("Filter.Bottom10");
        /// <summary>Button: IQR</summary>
        public string IQR => T("Filter.IQR");
        /// <summary>Button: Nicht leer</summary>
        public string NonEmpty => T("Filter.NonEmpty");
        /// <summary>Label: Einschließen</summary>
        public string IncludeValues => T("Filter.IncludeValues");
        /// <summary>Format string: X von Y</summary>
        public string RowsVisible => T("Filter.RowsVisible");
        /// <summary>Button: alle Filter entfernen</summary>
        public string ClearAll => T("XL.ClearAll");
        /// <summary>Button: als neue Datentabelle exportieren</summary>
        public string CreateTable => T("Filter.CreateTable");
        /// <summary>Label: ausgeschlossene Zeilen</summary>
        public string RowsExcluded => T("Filter.RowsExcluded");
        /// <summary>Label: X von Y</summary>
        public string NOfMVisible => T("Filter.NOfMVisible");
        /// <summary>Filter button: filtered icon</summary>
        public string Filtered => T("Filter.Filtered");
    }

    /// <summary>Chat panel strings.</summary>
    public sealed class ChatStrings
    {
        /// <summary>Label: Chat</summary>
        public string Title => T("Chat.Title");
        /// <summary>Toggle: Nur Schema</summary>
        public string SchemaOnly => T("Chat.SchemaOnly");
        /// <summary>Tooltip: Nur Schema</summary>
        public string SchemaOnlyTooltip => T("Chat.SchemaOnlyTooltip");
        /// <summary>Tooltip: gear button to open the Chat-tab settings.</summary>
        public string SettingsTooltip => T("Chat.SettingsTooltip");
        /// <summary>Label: API-Schlüssel &amp; Modell (compact chat-tab summary row).</summary>
        public string ApiKeysAndModel => T("Chat.ApiKeysAndModel");
        /// <summary>Tooltip: audit log button.</summary>
        public string AuditLog => T("Chat.AuditLog");
        /// <summary>Button: New Chat.</summary>
        public string NewChat => T("Chat.NewChat");
        /// <summary>Tooltip: New Chat.</summary>
        public string NewChatTooltip => T("Chat.NewChatTooltip");
        /// <summary>Session subtitle: Generating.</summary>
        public string Generating => T("Chat.Generating");
        /// <summary>TextBox watermark: prompt input.</summary>
        public string AskPrompt => T("Chat.AskPrompt");
        /// <summary>Button: Senden.</summary>
        public string Send => T("Chat.Send");
        /// <summary>Button: Stopp.</summary>
        public string Stop => T("Chat.Stop");
        /// <summary>Tooltip: Stopp.</summary>
        public string StopTooltip => T("Chat.StopTooltip");
        /// <summary>Footer label: Tokens.</summary>
        public string TokenLabel => T("Chat.TokenLabel");
        /// <summary>Footer label: Nachrichten.</summary>
        public string MsgLabel => T("Chat.MsgLabel");
        /// <summary>Footer label: Tools.</summary>
        public string ToolsLabel => T("Chat.ToolsLabel");
        /// <summary>Tooltip: What the LLM sees when sending.</summary>
        public string WhatSent => T("Chat.WhatSent");
        /// <summary>Status text shown after a create_plot run.</summary>
        public string PlotCreated => T("Chat.PlotCreated");
        /// <summary>Hinweis below a successful create_plot card.</summary>
        public string PlotInBlockHint => T("Chat.PlotInBlockHint");
        /// <summary>Status: tool call running.</summary>
        public string ToolRunning => T("Chat.ToolRunning");
        /// <summary>Status: tool call complete.</summary>
        public string ToolDone => T("Chat.ToolDone");
        /// <summary>Status: tool error.</summary>
        public string ToolError => T("Chat.ToolError");
        /// <summary>Tooltip: 'Error details' button on tool/error chat cards.</summary>
        public string ErrorDetails => T("Chat.ErrorDetails");
        /// <summary>Tooltip: extract the chat panel into its own popout window.</summary>
        public string PopOutTooltip => T("Chat.PopOutTooltip");
        /// <summary>Popout chat window title.</summary>
        public string PopOutWindowTitle => T("Chat.PopOutWindowTitle");
        /// <summary>
        /// Chosen from Language on every read, so it follows runtime language changes; any language
        /// not listed, and the English default when no service is present, give the English phrase.
        /// </summary>
        public string DefaultSystemPromptLanguageHint
        {
            get
            {
                // Language is the two-letter code from the service, so regional variants map to
                // the same entry as their base language.
                string lang = Language;
                // These are literal phrases returned as they stand, not resource keys: they are
                // never looked up through T and do not fall back to a key name.
                string key = lang switch
                {
                    "de" => "auf Deutsch",
                    "en" => "in English",
                    "fr" => "en français",
                    "es" => "en español",
                    "it" => "in italiano",
                    "ja" => "日本語で",
                    "pt" => "em português",
                    "zh" => "用中文",
                    _ => "in English",
                };
                // The value returned is the phrase itself, even though the local is named key.
                return key;
            }
        }

        /// <summary>Per-tool descriptions and parameter labels — surfaced in the card body.</summary>
        public ChatToolsStrings Tools { get; } = new();
        /// <summary>Tool-error messages — short locale-facing reason text only.</summary>
        public ChatErrorStrings Errors { get; } = new();
        /// <summary>Confirm-prompt strings for destructive tools.</summary>
        public ChatConfirmStrings Confirm { get; } = new();
        /// <summary>Recipe engine strings.</summary>
        public ChatRecipeStrings Recipe { get; } = new();
        /// <summary>
        /// Holders without their own summary; like the others, each is built once and shared by
        /// every reader.
        /// </summary>
        public EmptyStateStrings EmptyState { get; } = new();
        public ToolbarStrings Toolbar { get; } = new();
        /// <summary>Stats-Coach strings.</summary>
        public StatsCoachStrings StatsCoach { get; } = new();

        /// <summary>Tool-call replay strings.</summary>
        public ChatReplayStrings Replay { get; } = new();

        public BannersStrings Banners { get; } = new();
        public ProviderStrings Provider { get; } = new();
        public PlanStrings Plan { get; } = new();
        public PipelineComposerStrings PipelineComposer { get; } = new();
        public ConversationBlockStrings ConversationBlock { get; } = new();
        public ReasoningStrings Reasoning { get; } = new();

        public sealed class ConversationBlockStrings
        {
            /// <summary>Card title.</summary>
            public string Title => T("Chat.ConversationBlock.Title");
            /// <summary>Section label above the user prompt.</summary>
            public string PromptLabel => T("Chat.ConversationBlock.PromptLabel");
            /// <summary>Section label above the reply.</summary>
            public string ResponseLabel => T("Chat.ConversationBlock.ResponseLabel");
            /// <summary>Section label above the tool-call list.</summary>
            public string ToolCallsLabel => T("Chat.ConversationBlock.ToolCallsLabel");
            /// <summary>Hint shown when there are no tool calls.</summary>
            public string NoToolCalls => T("Chat.ConversationBlock.NoToolCalls");
            /// <summary>Label shown above the reasoning panel.</summary>
            public string ReasoningLabel => T("Chat.ConversationBlock.ReasoningLabel");
        }

        public sealed class PipelineComposerStrings
        {
            /// <summary>Dialog title.</summary>
            public string DialogTitle => T("Chat.PipelineComposer.DialogTitle");
            /// <summary>Toolbar button that opens the dialog.</summary>
            public string OpenButton => T("Chat.PipelineComposer.OpenButton");
            /// <summary>Tooltip on the open button.</summary>
            public string OpenTooltip => T("Chat.PipelineComposer.OpenTooltip");
            /// <summary>Header above the available-tool list.</summary>
            public string AvailableToolsHeader => T("Chat.PipelineComposer.AvailableToolsHeader");
            /// <summary>Watermark inside the tool filter textbox.</summary>
            public string FilterWatermark => T("Chat.PipelineComposer.FilterWatermark");
            /// <summary>Header above the pipeline-step list.</summary>
            public string PipelineHeader => T("Chat.PipelineComposer.PipelineHeader");
            /// <summary>Empty-state placeholder shown when the pipeline has no steps yet.</summary>
            public string EmptyPipelineHint => T("Chat.PipelineComposer.EmptyPipelineHint");
            /// <summary>Tooltip on the add-step button.</summary>
            public string AddStepTooltip => T("Chat.PipelineComposer.AddStepTooltip");
            /// <summary>Tooltip on the remove button on each step row.</summary>
            public string RemoveStepTooltip => T("Chat.PipelineComposer.RemoveStepTooltip");
            /// <summary>Tooltip on the move-up button on each step row.</summary>
            public string MoveUpTooltip => T("Chat.PipelineComposer.MoveUpTooltip");
            /// <summary>Tooltip on the move-down button on each step row.</summary>
            public string MoveDownTooltip => T("Chat.PipelineComposer.MoveDownTooltip");
            /// <summary>Header above the selected-step args panel.</summary>
            public string ArgsHeader => T("Chat.PipelineComposer.ArgsHeader");
            /// <summary>Placeholder shown when no step is selected.</summary>
            public string ArgsNoSelection => T("Chat.PipelineComposer.ArgsNoSelection");
            /// <summary>Toggle label that swaps the key/value grid for the JSON editor.</summary>
            public string RawJsonToggle => T("Chat.PipelineComposer.RawJsonToggle");
            /// <summary>Run-now button label.</summary>
            public string RunButton => T("Chat.PipelineComposer.RunButton");
            /// <summary>Save-as-recipe button label.</summary>
            public string SaveAsRecipeButton => T("Chat.PipelineComposer.SaveAsRecipeButton");
            /// <summary>Cancel-and-close button label.</summary>
            public string CancelButton => T("Chat.PipelineComposer.CancelButton");
            /// <summary>Status-line format after a successful run.</summary>
            public string RunOkFormat => T("Chat.PipelineComposer.RunOkFormat");
            /// <summary>Status-line format on failure.</summary>
            public string RunFailedFormat => T("Chat.PipelineComposer.RunFailedFormat");
            /// <summary>Status-line format after a successful save.</summary>
            public string SaveOkFormat => T("Chat.PipelineComposer.SaveOkFormat");
            /// <summary>Save: store unavailable.</summary>
            public string SaveNoStore => T("Chat.PipelineComposer.SaveNoStore");
            /// <summary>Save: nothing in the pipeline to capture.</summary>
            public string SaveNoSteps => T("Chat.PipelineComposer.SaveNoSteps");
            /// <summary>Save: name required.</summary>
            public string SaveNeedsName => T("Chat.PipelineComposer.SaveNeedsName");
            /// <summary>Save: name already used by an existing recipe.</summary>
            public string SaveNameExistsFormat => T("Chat.PipelineComposer.SaveNameExistsFormat");
            /// <summary>Inline name-prompt dialog title.</summary>
            public string SaveDialogTitle => T("Chat.PipelineComposer.SaveDialogTitle");
            /// <summary>Inline name-prompt label.</summary>
            public string SaveDialogPrompt => T("Chat.PipelineComposer.SaveDialogPrompt");
            /// <summary>Inline name-prompt watermark.</summary>
            public string SaveDialogWatermark => T("Chat.PipelineComposer.SaveDialogWatermark");
            /// <summary>Keyboard-hint footer.</summary>
            public string SlashHint => T("Chat.PipelineComposer.SlashHint");
            /// <summary>Inline error shown when a step's Args JSON cannot be parsed.</summary>
            public string InvalidArgsJson => T("Chat.PipelineComposer.InvalidArgsJson");
        }

        public sealed class PlanStrings
        {
            /// <summary>Sidebar header label.</summary>
            public string Header => T("Chat.Plan.Header");
            /// <summary>Tooltip on the toolbar toggle that shows/hides the Plan sidebar.</summary>
            public string ToggleTooltip => T("Chat.Plan.ToggleTooltip");
            /// <summary>Empty-state headline shown when no plan is active yet.</summary>
            public string EmptyState => T("Chat.Plan.EmptyState");
            /// <summary>Longer empty-state body below the headline.</summary>
            public string EmptyBody => T("Chat.Plan.EmptyBody");
            /// <summary>Step count format: "done/total".</summary>
            public string StepCountFormat => T("Chat.Plan.StepCountFormat");
            /// <summary>
            /// Per-step status labels; the StatusPlan members below describe the plan as a whole
            /// and use separate keys.
            /// </summary>
            public string StatusPending => T("Chat.Plan.StatusPending");
            public string StatusRunning => T("Chat.Plan.StatusRunning");
            public string StatusDone => T("Chat.Plan.StatusDone");
            public string StatusFailed => T("Chat.Plan.StatusFailed");
            public string StatusSkipped => T("Chat.Plan.StatusSkipped");
            public string StatusRolledBack => T("Chat.Plan.StatusRolledBack");
            public string StatusPlanPending => T("Chat.Plan.StatusPlanPending");
            public string StatusPlanInProgress => T("Chat.Plan.StatusPlanInProgress");
            public string StatusPlanDone => T("Chat.Plan.StatusPlanDone");
            public string StatusPlanFailed => T("Chat.Plan.StatusPlanFailed");
            public string StatusPlanAborted => T("Chat.Plan.StatusPlanAborted");
        }

        /// <summary>
        /// This level only groups the capability labels; it carries no text of its own.
        /// </summary>
        public sealed class ProviderStrings
        {
            public CapabilityStrings Capability { get; } = new();
        }

        public sealed class CapabilityStrings
        {
            /// <summary>Streaming: Streaming-Antworten.</summary>
            public string Streaming => T("Chat.Provider.Capability.Streaming");
            /// <summary>Tooltip: Streaming</summary>
            public string StreamingTooltip => T("Chat.Provider.Capability.Streaming.Tooltip");
            public string ToolUse => T("Chat.Provider.Capability.ToolUse");
            /// <summary>Tooltip: ToolUse</summary>
            public string ToolUseTooltip => T("Chat.Provider.Capability.ToolUse.Tooltip");
            /// <summary>Vision: Image input.</summary>
            public string Vision => T("Chat.Provider.Capability.Vision");
            /// <summary>Tooltip: Vision</summary>
            public string VisionTooltip => T("Chat.Provider.Capability.Vision.Tooltip");
            /// <summary>ImagePaste: Bild-Einfuegen.</summary>
            public string ImagePaste => T("Chat.Provider.Capability.ImagePaste");
            /// <summary>Tooltip: ImagePaste</summary>
            public string ImagePasteTooltip => T("Chat.Provider.Capability.ImagePaste.Tooltip");
            /// <summary>Thinking: Reasoning-Mode.</summary>
            public string Thinking => T("Chat.Provider.Capability.Thinking");
            /// <summary>Tooltip: Thinking</summary>
            public string ThinkingTooltip => T("Chat.Provider.Capability.Thinking.Tooltip");
            /// <summary>JSON-Mode: JSON-Mode.</summary>
            public string JsonMode => T("Chat.Provider.Capability.JsonMode");
            /// <summary>Tooltip: JsonMode</summary>
            public string JsonModeTooltip => T("Chat.Provider.Capability.JsonMode.Tooltip");
        }

        public sealed class BannersStrings
        {
            public NoToolUseSupportStrings NoToolUseSupport { get; } = new();
        }

        public sealed class NoToolUseSupportStrings
        {
            /// <summary>Bold title line shown on the banner.</summary>
            public string Title => T("Chat.Banners.NoToolUseSupport.Title");
            /// <summary>Model-name prefix right after the title.</summary>
            public string ModelPrefix => T("Chat.Banners.NoToolUseSupport.ModelPrefix");
            /// <summary>Body copy.</summary>
            public string Body => T("Chat.Banners.NoToolUseSupport.Body");
            /// <summary>Switch-prefix sentence that appears inline with the body.</summary>
            public string SwitchPrefix => T("Chat.Banners.NoToolUseSupport.SwitchPrefix");
            /// <summary>Inline link text to open the model palette.</summary>
            public string OpenPalette => T("Chat.Banners.NoToolUseSupport.OpenPalette");
            /// <summary>Dismiss-button tooltip.</summary>
            public string DismissTooltip => T("Chat.Banners.NoToolUseSupport.DismissTooltip");
        }

        public sealed class EmptyStateStrings
        {
            /// <summary>
            /// Shown when no API access is configured; all three texts are plain lookups with no
            /// placeholders filled here.
            /// </summary>
            public string NoApiHeadline => T("Chat.EmptyState.NoApiHeadline");
            public string NoApiBody => T("Chat.EmptyState.NoApiBody");
            public string NoApiButton => T("Chat.EmptyState.NoApiButton");
        }

        public sealed class ToolbarStrings
        {
            public string OpenPalette => T("Chat.Toolbar.OpenPalette");
            /// <summary>Tooltip on the toolbar Palette button.</summary>
            public string OpenPaletteTooltip => T("Chat.Toolbar.OpenPaletteTooltip");
            /// <summary>Toolbar button label: ForgetLast.</summary>
            public string ForgetLast => T("Chat.Toolbar.ForgetLast");
            /// <summary>Tooltip on the toolbar ForgetLast button.</summary>
            public string ForgetLastTooltip => T("Chat.Toolbar.ForgetLastTooltip");
        }

        public sealed class ReasoningStrings
        {
            /// <summary>Header of the collapsible reasoning panel.</summary>
            public string Header => T("Chat.Reasoning.Header");
            /// <summary>Tooltip on the reasoning toggle.</summary>
            public string Tooltip => T("Chat.Reasoning.Tooltip");
        }
    }

    /// <summary>Stats-Coach strings.</summary>
    public sealed class StatsCoachStrings
    {
        /// <summary>
        /// Plain lookups: none of these members formats its text, so any placeholders in the
        /// templates are left for the caller to fill.
        /// </summary>
        public string Title => T("Chat.StatsCoach.Title");
        public string HeaderSubtitle => T("Chat.StatsCoach.HeaderSubtitle");
        public string TopicQuestionTitle => T("Chat.StatsCoach.TopicQuestion.Title");
        public string TopicQuestionHint => T("Chat.StatsCoach.TopicQuestion.Hint");
        public string TopicTestChoice => T("Chat.StatsCoach.Topic.TestChoice");
        public string TopicPowerAnalysis => T("Chat.StatsCoach.Topic.PowerAnalysis");
        public string TopicSampleSize => T("Chat.StatsCoach.Topic.SampleSize");
        public string TopicPlotChoice => T("Chat.StatsCoach.Topic.PlotChoice");
        public string TopicMissingData => T("Chat.StatsCoach.Topic.MissingData");
        public string TopicEffectSize => T("Chat.StatsCoach.Topic.EffectSize");
        public string TopicMultipleTesting => T("Chat.StatsCoach.Topic.MultipleTesting");
        public string TopicNormalityPreCheck => T("Chat.StatsCoach.Topic.NormalityPreCheck");
        public string TopicVarianceCheck => T("Chat.StatsCoach.Topic.VarianceCheck");
        public string RunNowButton => T("Chat.StatsCoach.RunNowButton");
        public string RecommendationHeader => T("Chat.StatsCoach.RecommendationHeader");
    }

    /// <summary>Tool-call replay strings.</summary>
    public sealed class ChatReplayStrings
    {
        /// <summary>
        /// Plain lookups: any format text among these is returned as a raw template for the caller
        /// to fill.
        /// </summary>
        public string MenuLabel => T("Chat.Replay.MenuLabel");
        public string DialogTitle => T("Chat.Replay.DialogTitle");
        public string DialogHeader => T("Chat.Replay.DialogHeader");
        public string DialogIntro => T("Chat.Replay.DialogIntro");
        public string ArgsLabel => T("Chat.Replay.ArgsLabel");
        public string RawJsonToggle => T("Chat.Replay.RawJsonToggle");
        public string CancelButton => T("Chat.Replay.CancelButton");
        public string ConfirmButton => T("Chat.Replay.ConfirmButton");
        public string NoArgsHint => T("Chat.Replay.NoArgsHint");
        public string InvalidValueForKey => T("Chat.Replay.InvalidValueForKey");
        public string InvalidJson => T("Chat.Replay.InvalidJson");
        public string ObjectModeOnlyHint => T("Chat.Replay.ObjectModeOnlyHint");
        public string ReplayUnavailable => T("Chat.Replay.ReplayUnavailable");
        public string ReplayRunning => T("Chat.Replay.ReplayRunning");
        public string ReplayOk => T("Chat.Replay.ReplayOk");
        public string ReplayFailed => T("Chat.Replay.ReplayFailed");
        public string ReplaySetupFailed => T("Chat.Replay.ReplaySetupFailed");
        public string ValueWatermark => T("Chat.Replay.ValueWatermark");
    }

    /// <summary>Recipe engine strings.</summary>
    public sealed class ChatRecipeStrings
    {
        /// <summary>Description for the ListRecipesTool — visible in the chat advert.</summary>
        public string ListDescription => T("Chat.Recipe.List.Description");

        /// <summary>Description for the RunRecipeTool — visible in the chat advert.</summary>
        public string RunDescription => T("Chat.Recipe.Run.Description");

        public string IdentifierMissing => T("Chat.Recipe.IdentifierMissing");
        /// <summary>
        /// The template is looked up in the active language and formatted with CurrentCulture; when
        /// no service is registered the raw key has no placeholder, so the key text comes back
        /// without the id.
        /// </summary>
        public string IdNotGuid(string id) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.IdNotGuid"), id);
        public string NotFoundById(string id) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.NotFoundById"), id);
        public string NotFoundByName(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.NotFoundByName"), name);
        public string StepToolMissing(string toolName) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.StepToolMissing"), toolName);
        /// <summary>
        /// The placeholders are filled in order: {0} takes the tool name and {1} the detail, so a
        /// translated template has to keep that numbering.
        /// </summary>
        public string StepArgsInvalid(string toolName, string detail) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.StepArgsInvalid"), toolName, detail);
        public string StepThrew(string toolName, string detail) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.StepThrew"), toolName, detail);
        public string StepCancelled(string toolName) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.StepCancelled"), toolName);

        /// <summary>SaveRecipeTool description for the chat advert.</summary>
        public string SaveDescription => T("Chat.Recipe.Capture.SaveDescription");

        public string SaveNameMissing => T("Chat.Recipe.Capture.NameMissing");
        public string SaveNoTurnFound => T("Chat.Recipe.Capture.NoTurnFound");
        /// <summary>
        /// The raw text that failed to parse is what fills the placeholder, so the message can show
        /// exactly what was supplied.
        /// </summary>
        public string SaveTurnIdNotGuid(string raw) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.Capture.TurnIdNotGuid"), raw);

        /// <summary>
        /// {0} holds the unknown names and {1} the declared ones; both are passed in already joined
        /// into single strings.
        /// </summary>
        public string ParamsUnknown(string names, string declared) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.Params.Unknown"), names, declared);
        public string ParamsMissing(string names) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.Params.Missing"), names);
        public string ParamsEntryInvalid => T("Chat.Recipe.Params.EntryInvalid");
        public string ParamsNameInvalid(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Recipe.Params.NameInvalid"), name);
        public string ParamsStoreUnavailable => T("Chat.Recipe.Params.StoreUnavailable");

        public RecipePreviewStrings Preview { get; } = new();

        public sealed class RecipePreviewStrings
        {
            /// <summary>
            /// Returned unformatted; the status text is passed through to callers as it stands.
            /// </summary>
            public string ConfirmHeader => T("Chat.Recipe.Preview.ConfirmHeader");
            public string RunButton => T("Chat.Recipe.Preview.RunButton");
            public string AbortButton => T("Chat.Recipe.Preview.AbortButton");
            public string RunTooltip => T("Chat.Recipe.Preview.RunTooltip");
            public string AbortTooltip => T("Chat.Recipe.Preview.AbortTooltip");
            public string Status => T("Chat.Recipe.Preview.Status");
            public string AbortedByUser => T("Chat.Recipe.Preview.AbortedByUser");
        }
    }

    /// <summary>Per-tool localised descriptions and parameter labels.</summary>
    public sealed class ChatToolsStrings
    {
        /// <summary>
        /// The key is built as "Chat.Tools." + tool + ".Description"; for example create_plot gives
        /// "Chat.Tools.create_plot.Description". A missing entry returns this composed key as it
        /// stands.
        /// </summary>
        public string Description(string toolName) => T("Chat.Tools." + toolName + ".Description");

        /// <summary>Resolves the tool description in the given culture instead of the
        /// active UI culture.</summary>
        public string DescriptionFor(string toolName, string? cultureCode) =>
            T("Chat.Tools." + toolName + ".Description", cultureCode);

        /// <summary>Localised parameter label for the chat card body.</summary>
        public string Param(string toolName, string paramName) =>
            T("Chat.Tools." + toolName + ".Params." + paramName);

        /// <summary>Localised error message for a tool result.</summary>
        public string Error(string toolName, string errorKey) =>
            T("Chat.Tools." + toolName + ".Errors." + errorKey);

        /// <summary>Localised error message formatted with the given arguments; without
        /// arguments the template is returned unchanged.</summary>
        public string Error(string toolName, string errorKey, params object[] args)
        {
            // Looked up once, whether or not arguments follow.
            string template = T("Chat.Tools." + toolName + ".Errors." + errorKey);
            // With a null or empty argument array the template is returned untouched, so a
            // template that contains literal braces does not fail in string.Format; once arguments
            // are present, every brace in the template must be a valid placeholder or escaped.
            return (args == null || args.Length == 0)
                ? template
                : string.Format(CultureInfo.CurrentCulture, template, args);
        }
    }

    /// <summary>Confirm-prompt strings for destructive tools.</summary>
    public sealed class ChatConfirmStrings
    {
        /// <summary>Headline on destructive tool cards.</summary>
        public string HeadlineDestructive => T("Chat.Confirm.HeadlineDestructive");

        /// <summary>Headline preceding the inline preview block on destructive tool cards.</summary>
        public string PreviewHeader => T("Chat.Confirm.PreviewHeader");

        /// <summary>Text shown when the proposed change is a no-op.</summary>
        public string PreviewNoOp => T("Chat.Confirm.PreviewNoOp");

        /// <summary>Fallback when no preview is available.</summary>
        public string PreviewUnavailable => T("Chat.Confirm.PreviewUnavailable");

        /// <summary>Section label: summary.</summary>
        public string SectionSummary => T("Chat.Confirm.SectionSummary");

        /// <summary>Section label: examples.</summary>
        public string SectionExamples => T("Chat.Confirm.SectionExamples");

        /// <summary>Section label: impact.</summary>
        public string SectionImpact => T("Chat.Confirm.SectionImpact");

        /// <summary>Settings toggle: "Ask before destructive tools".</summary>
        public string ConfirmBeforeDestructive => T("Pref.Chat.ConfirmBeforeDestructive.Label");

        /// <summary>Hint shown under the confirm-destructive toggle.</summary>
        public string ConfirmBeforeDestructiveHint => T("Pref.Chat.ConfirmBeforeDestructive.Hint");
    }

    /// <summary>Chat tool-error messages.</summary>
    public sealed class ChatErrorStrings
    {
        /// <summary>
        /// Every message in this class formats its template with CurrentCulture, so numbers passed
        /// as arguments use the active culture's number format.
        /// </summary>
        public string MissingArgument(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.MissingArgument"), name);
        public string DatasetNotOpen(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.DatasetNotOpen"), name);
        public string DatasetNotInNavigator(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.DatasetNotInNavigator"), name);
        public string SourceNotOpen(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.SourceNotOpen"), name);
        public string ColumnMissing(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.ColumnMissing"), name);
        public string ColumnMissingIn(string column, string dataset) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.ColumnMissingIn"), column, dataset);
        public string ColumnNotNumeric(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.ColumnNotNumeric"), name);
        public string ColumnExists(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.ColumnExists"), name);
        public string RegisterVirtualDatasetFailed(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.RegisterVirtualDatasetFailed"), name);
        public string TargetNameRequired => T("Chat.Errors.TargetNameRequired");
        /// <summary>Minimum number of values required.</summary>
        public string MinValuesRequired(int n) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.MinValuesRequired"), n);
        /// <summary>Minimum number of paired observations required.</summary>
        public string MinPairsRequired(int n) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.MinPairsRequired"), n);
        /// <summary>"x and y must have the same length"</summary>
        public string PairedSameLength => T("Chat.Errors.PairedSameLength");
        /// <summary>Tool execution returned null.</summary>
        public string ManagerReturnedNull => T("Chat.Errors.ManagerReturnedNull");
        /// <summary>Tool-parameter build returned null.</summary>
        public string ParameterBuildReturnedNull => T("Chat.Errors.ParameterBuildReturnedNull");
        /// <summary>Generic empty-string guard for a named string argument.</summary>
        public string EmptyArgument(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.EmptyArgument"), name);
        /// <summary>View service not available.</summary>
        public string ViewServiceUnavailable => T("Chat.Errors.ViewServiceUnavailable");
        /// <summary>No dataset was named and none is active.</summary>
        public string NoDatasetSpecified => T("Chat.Errors.NoDatasetSpecified");

        /// <summary>Tool argument is missing or not a string.</summary>
        public string ParameterMissingOrNotString(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.ParameterMissingOrNotString"), name);
        public string InvalidPath(string path) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.InvalidPath"), path);
        public string RegisterOutputDatasetFailed(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.RegisterOutputDatasetFailed"), name);
        public string PlotNotFound(string title) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.PlotNotFound"), title);
        public string AnalysisNodeNotFound(string title) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.AnalysisNodeNotFound"), title);
        /// <summary>
        /// {0} takes the block id and {1} the document title.
        /// </summary>
        public string BlockNotFoundInDocument(string blockId, string documentTitle)
            => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.BlockNotFoundInDocument"), blockId, documentTitle);
        public string ColumnNotDate(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.ColumnNotDate"), name);
        public string SpecUpdateRejected => T("Chat.Errors.SpecUpdateRejected");

        /// <summary>Tool argument was provided but is not an array.</summary>
        public string ParameterMustBeArray(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.ParameterMustBeArray"), name);

        /// <summary>File path could not be resolved.</summary>
        public string FileNotFound(string path) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.FileNotFound"), path);

        /// <summary>Template lookup failed.</summary>
        public string TemplateNotFound(string name, string typeId) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.TemplateNotFound"), name, typeId);

        /// <summary>Plot spec could not be read.</summary>
        public string PlotSpecUnreadable(string name) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.PlotSpecUnreadable"), name);

        /// <summary>Recipe lookup failed; the known recipes are passed as second argument.</summary>
        public string RecipeNotFound(string nameOrId, string known) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.RecipeNotFound"), nameOrId, known);

        /// <summary>Step args lack an active-dataset reference.</summary>
        public string MissingActiveDataset(string argName) => string.Format(CultureInfo.CurrentCulture, T("Chat.Errors.MissingActiveDataset"), argName);
    }
}
