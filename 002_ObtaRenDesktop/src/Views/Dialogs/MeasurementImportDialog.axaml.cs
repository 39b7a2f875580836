/*
 * Presents a modal window where the user maps the columns of a tabular file, either delimited text
 * or a spreadsheet, onto measurement targets and chooses how rows are matched to runs. ShowAsync
 * creates the window and calls Initialize, which sets localized labels, wires handlers and calls
 * ApplyTable. ApplyTable rebuilds the preview, the run-id box and the mapping grid from the
 * current _table. Changing the delimiter, sheet or header flag calls Reload, which rereads the
 * file through the request's callback and rebuilds the mappings from scratch. Every edit ends in
 * Validate, which enables the import button only for a consistent mapping, and Accept stores the
 * choice that ShowAsync returns.
 */
using System.Globalization;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using ObtaRen.Core.Import;
using ObtaRen.Core.Localization;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class MeasurementImportDialog : Window
{
    /// <summary>
    /// Only the first five data rows go into the preview grid; when there are more, ApplyTable adds
    /// a note with the full count.
    /// </summary>
    private const int PreviewRows = 5;
    /// <summary>
    /// Sentinel index meaning "no source column". It is used for the "none" combo entry, for the
    /// run-id column when matching by row order, and as the fallback when nothing is selected.
    /// </summary>
    private const int NoColumn = -1;

    /// <summary>
    /// Both are set in Initialize before any handler can run. _request stays fixed, while _table is
    /// replaced on each successful Reload.
    /// </summary>
    private MeasurementImportRequest _request = null!;
    private TabularTable _table = null!;
    /// <summary>
    /// Holds one entry per target, built by BuildMapping; CurrentMappings reads each box's
    /// selection.
    /// </summary>
    private readonly List<(int Target, string Label, ComboBox Box)> _mappingBoxes = [];
    /// <summary>
    /// Set only by Accept, so cancelling or closing the window makes ShowAsync return null.
    /// </summary>
    private MeasurementImportChoice? _result;

    public MeasurementImportDialog()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Opens the dialog modally over owner and waits for it to close.
    /// </summary>
    public static async Task<MeasurementImportChoice?> ShowAsync(Window owner, MeasurementImportRequest request)
    {
        var dialog = new MeasurementImportDialog();
        dialog.Initialize(request);
        await dialog.ShowDialog(owner);
        return dialog._result;
    }

    internal void Initialize(MeasurementImportRequest request)
    {
        _request = request;
        _table = request.Table;

        Title = Loc.T("DataImport.DialogTitle");
        Get<TextBlock>("IntroText").Text = Loc.T("DataImport.Intro");
        Get<TextBlock>("PreviewLabel").Text = Loc.T("DataImport.Preview");
        Get<TextBlock>("MatchHeader").Text = Loc.T("DataImport.Match");
        Get<TextBlock>("MappingHeader").Text = Loc.T("DataImport.Mapping");
        Get<TextBlock>("MappingHint").Text = Loc.T("DataImport.Mapping.Hint");
        Get<CheckBox>("HeaderCheck").Content = Loc.T("DataImport.HasHeader");
        Get<TextBlock>("DelimiterLabel").Text = Loc.T("DataImport.Delimiter");
        Get<TextBlock>("SheetLabel").Text = Loc.T("DataImport.Sheet");
        Get<RadioButton>("MatchRowOrderRadio").Content = Loc.T("DataImport.Match.RowOrder");
        Get<RadioButton>("MatchRunIdRadio").Content = Loc.T("DataImport.Match.RunId");
        Get<CheckBox>("OnlyMatchingCheck").Content = Loc.T("DataImport.OnlyMatching");
        Get<Button>("ImportButton").Content = Loc.T("DataImport.Confirm");
        Get<Button>("CancelButton").Content = Loc.T("Dialog.Cancel");

        // The delimiter row is shown only for text files, and the sheet row only when a
        // spreadsheet has more than one sheet.
        Get<StackPanel>("DelimiterPanel").IsVisible = !request.IsSpreadsheet;
        Get<StackPanel>("SheetPanel").IsVisible = request.IsSpreadsheet && request.SheetNames.Count > 1;

        BuildDelimiterBox();
        BuildSheetBox();

        var header = Get<CheckBox>("HeaderCheck");
        // The box starts from what the parser detected, and it is set before its handler attaches
        // so this assignment does not trigger a reread.
        header.IsChecked = _table.HadHeaderRow;
        header.IsCheckedChanged += (_, _) => Reload();

        // These handlers also fire while BuildRunIdBox toggles the radios, when the mapping boxes
        // may not be built yet. ApplyTable calls Validate last, so that final result is what stays
        // on screen.
        Get<RadioButton>("MatchRowOrderRadio").IsCheckedChanged += (_, _) => Validate();
        Get<RadioButton>("MatchRunIdRadio").IsCheckedChanged += (_, _) => Validate();
        Get<ComboBox>("RunIdBox").SelectionChanged += (_, _) => Validate();
        Get<CheckBox>("OnlyMatchingCheck").IsChecked = true;

        Get<Button>("CancelButton").Click += (_, _) => Close();
        Get<Button>("ImportButton").Click += (_, _) => Accept();

        ApplyTable(resetMapping: true);
    }

    /// <summary>
    /// Rereads the file using the shown delimiter and header flag and the selected sheet. On
    /// failure, the previous _table and mapping stay in place, but the error is shown and import is
    /// disabled.
    /// </summary>
    private void Reload()
    {
        var options = new CsvOptions
        {
            Delimiter = SelectedDelimiter(),
            HasHeader = Get<CheckBox>("HeaderCheck").IsChecked ?? false
        };

        try
        {
            _table = _request.Reread.Invoke(options, SelectedSheet());
        }
        catch (Exception exception)
        {
            // A CoreUserException supplies its localized message; any other exception shows its
            // raw Message.
            Block(exception is CoreUserException user ? user.LocalizedMessage : exception.Message);
            return;
        }

        // A reread can change the columns and headers, so the mappings are rebuilt rather than
        // kept.
        ApplyTable(resetMapping: true);
    }

    private void ApplyTable(bool resetMapping)
    {
        Get<TextBlock>("FileText").Text = string.Format(CultureInfo.CurrentCulture,
            Loc.T("DataImport.FileInfo"), _request.FileName, _table.RowCount, _table.ColumnCount, _request.RunCount);

        var warnings = new List<string>(_table.Warnings);
        // For example, with 12 rows the note reports that 5 of 12 rows are shown, after any parser
        // warnings, joined by two spaces.
        if (_table.RowCount > PreviewRows)
        {
            warnings.Add(string.Format(CultureInfo.CurrentCulture, Loc.T("DataImport.Preview.More"), PreviewRows, _table.RowCount));
        }

        var note = Get<TextBlock>("PreviewNote");
        note.Text = string.Join("  ", warnings);
        note.IsVisible = warnings.Count > 0;

        BuildPreview();
        if (resetMapping)
        {
            // BuildRunIdBox toggles the radios, which fires Validate. With the boxes cleared,
            // those calls see no mappings instead of boxes whose indices belong to the previous
            // table.
            _mappingBoxes.Clear();
        }

        // The run-id box is built before BuildMapping so that AutoMap receives the selected run-id
        // column.
        BuildRunIdBox();
        if (resetMapping)
        {
            BuildMapping();
        }

        Validate();
    }

    private void BuildDelimiterBox()
    {
        var box = Get<ComboBox>("DelimiterBox");
        var options = new List<DelimiterOption>
        {
            new(Loc.T("DataImport.Delimiter.Semicolon"), ';'),
            new(Loc.T("DataImport.Delimiter.Comma"), ','),
            new(Loc.T("DataImport.Delimiter.Tab"), '\t'),
            new(Loc.T("DataImport.Delimiter.Pipe"), '|')
        };

        box.ItemsSource = options;
        // Selects the delimiter the table was read with, falling back to semicolon, the first
        // option. The handler attaches after this line, so the initial selection does not reread.
        box.SelectedItem = options.FirstOrDefault(o => o.Value == _table.Delimiter) ?? options[0];
        box.SelectionChanged += (_, _) => Reload();
    }

    private char? SelectedDelimiter()
    {
        // Returns null for spreadsheets, and also for text files when nothing is selected.
        return _request.IsSpreadsheet ? null : (Get<ComboBox>("DelimiterBox").SelectedItem as DelimiterOption)?.Value;
    }

    private void BuildSheetBox()
    {
        // With no sheet names the box stays empty, and SelectedSheet then returns null.
        if (!_request.IsSpreadsheet || _request.SheetNames.Count == 0)
        {
            return;
        }

        var box = Get<ComboBox>("SheetBox");
        box.ItemsSource = _request.SheetNames;
        // Keeps the sheet the table came from if it is listed; otherwise selects the first sheet.
        box.SelectedItem = _table.SheetName is not null && _request.SheetNames.Contains(_table.SheetName)
            ? _table.SheetName
            : _request.SheetNames[0];
        box.SelectionChanged += (_, _) => Reload();
    }

    private string? SelectedSheet()
    {
        return _request.IsSpreadsheet ? Get<ComboBox>("SheetBox").SelectedItem as string : null;
    }

    private void BuildPreview()
    {
        var grid = Get<DataGrid>("PreviewGrid");
        grid.Columns.Clear();

        for (var c = 0; c < _table.ColumnCount; c++)
        {
            // Each column binds to PreviewRow's indexer through the path "[c]", so column c shows
            // cell c of every row.
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = _table.Headers[c],
                Binding = new global::Avalonia.Data.Binding($"[{c}]"),
                IsReadOnly = true
            });
        }

        var rows = new ObservableCollection<PreviewRow>();
        // Math.Min covers tables with fewer than five rows, including empty ones.
        for (var r = 0; r < Math.Min(PreviewRows, _table.RowCount); r++)
        {
            rows.Add(new PreviewRow(_table.Rows[r]));
        }

        grid.ItemsSource = rows;
    }

    private List<ColumnOption> SourceColumnOptions(bool withNone)
    {
        var options = new List<ColumnOption>();
        if (withNone)
        {
            // Because this entry comes first, index 0 in a mapping box is always the "none"
            // choice.
            options.Add(new ColumnOption(Loc.T("DataImport.NoColumn"), NoColumn));
        }

        for (var c = 0; c < _table.ColumnCount; c++)
        {
            options.Add(new ColumnOption(_table.Headers[c], c));
        }

        return options;
    }

    /// <summary>
    /// A negative guess means no run-id column was found. The first column is then still
    /// preselected, but row-order matching is chosen, and the run-id radio is disabled only when
    /// the table has no columns.
    /// </summary>
    private void BuildRunIdBox()
    {
        var box = Get<ComboBox>("RunIdBox");
        var options = SourceColumnOptions(withNone: false);
        var guess = MeasurementImporter.GuessRunIdColumn(_table, _request.RunCount);

        box.ItemsSource = options;
        // Falls back to the first column when the guess is not listed, or to null when there are
        // no columns.
        box.SelectedItem = options.FirstOrDefault(o => o.Index == guess) ?? options.FirstOrDefault();

        var hasGuess = guess >= 0;
        Get<RadioButton>("MatchRunIdRadio").IsEnabled = options.Count > 0;
        Get<RadioButton>("MatchRunIdRadio").IsChecked = hasGuess;
        Get<RadioButton>("MatchRowOrderRadio").IsChecked = !hasGuess;
    }

    private int SelectedRunIdColumn()
    {
        return (Get<ComboBox>("RunIdBox").SelectedItem as ColumnOption)?.Index ?? NoColumn;
    }

    private ImportMatchMode SelectedMatchMode()
    {
        return Get<RadioButton>("MatchRunIdRadio").IsChecked == true ? ImportMatchMode.RunId : ImportMatchMode.RowOrder;
    }

    private void BuildMapping()
    {
        var grid = Get<Grid>("MappingGrid");
        grid.Children.Clear();
        grid.RowDefinitions.Clear();
        _mappingBoxes.Clear();

        // AutoMap is given the run-id column only in run-id mode; otherwise it receives NoColumn.
        var runIdSource = SelectedMatchMode() == ImportMatchMode.RunId ? SelectedRunIdColumn() : NoColumn;
        var automatic = MeasurementImporter.AutoMap(_table, _request.Targets, runIdSource)
            .ToDictionary(static m => m.TargetColumn, static m => m.SourceColumn);

        var row = 0;

        // Adds one grid row per target, in the order of _request.Targets, with the label in column
        // 0 and the combo box in column 1.
        foreach (var (target, label) in _request.Targets)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var name = new TextBlock
            {
                Text = label,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetRow(name, row);
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);

            var options = SourceColumnOptions(withNone: true);
            var box = new ComboBox
            {
                ItemsSource = options,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // Targets without an automatic suggestion, or whose suggested index is not listed,
            // start on the "none" entry.
            var preselect = automatic.TryGetValue(target, out var source) ? source : NoColumn;
            box.SelectedItem = options.FirstOrDefault(o => o.Index == preselect) ?? options[0];
            // The handler is attached after preselection, so building does not validate once per
            // box; ApplyTable validates once at the end.
            box.SelectionChanged += (_, _) => Validate();
            Grid.SetRow(box, row);
            Grid.SetColumn(box, 1);
            grid.Children.Add(box);

            _mappingBoxes.Add((target, label, box));
            row++;
        }
    }

    /// <summary>
    /// Skips boxes left on "none" (index -1) or with no selection, keeping the order of the
    /// targets.
    /// </summary>
    private List<MeasurementMapping> CurrentMappings()
    {
        var mappings = new List<MeasurementMapping>();
        foreach (var (target, label, box) in _mappingBoxes)
        {
            if (box.SelectedItem is ColumnOption option && option.Index >= 0)
            {
                mappings.Add(new MeasurementMapping(target, label, option.Index));
            }
        }

        return mappings;
    }

    /// <summary>
    /// Checks run in order and only the first failure is shown: at least one mapping, no source
    /// column used twice, and in run-id mode a run-id column that is selected and not also mapped.
    /// For example, two targets both on column 2 block import with column 2's header.
    /// </summary>
    private void Validate()
    {
        var mappings = CurrentMappings();
        if (mappings.Count == 0)
        {
            Block(Loc.T("DataImport.Err.NoMapping"));
            return;
        }

        // duplicate.Key is the shared source column index, used to look up its header.
        var duplicate = mappings.GroupBy(static m => m.SourceColumn).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            Block(string.Format(CultureInfo.CurrentCulture, Loc.T("DataImport.Err.DuplicateSource"),
                _table.Headers[duplicate.Key]));
            return;
        }

        if (SelectedMatchMode() == ImportMatchMode.RunId)
        {
            var runId = SelectedRunIdColumn();
            if (runId < 0)
            {
                Block(Loc.T("DataImport.Err.NoRunIdColumn"));
                return;
            }

            if (mappings.Any(m => m.SourceColumn == runId))
            {
                Block(Loc.T("DataImport.Err.RunIdMapped"));
                return;
            }
        }

        ShowValidation(null);
        Get<Button>("ImportButton").IsEnabled = true;
    }

    /// <summary>
    /// Every failing check goes through here, so the message and the disabled button always change
    /// together.
    /// </summary>
    private void Block(string message)
    {
        ShowValidation(message);
        Get<Button>("ImportButton").IsEnabled = false;
    }

    private void ShowValidation(string? message)
    {
        var text = Get<TextBlock>("ValidationText");
        text.Text = message ?? string.Empty;
        text.IsVisible = message is not null;
    }

    /// <summary>
    /// Reads the controls again rather than a cached plan. The run-id column is recorded only in
    /// run-id mode, and the conflict policy is fixed to Overwrite.
    /// </summary>
    private void Accept()
    {
        var mode = SelectedMatchMode();
        _result = new MeasurementImportChoice(_table, new MeasurementImportPlan
        {
            MatchMode = mode,
            RunIdSourceColumn = mode == ImportMatchMode.RunId ? SelectedRunIdColumn() : NoColumn,
            Mappings = CurrentMappings(),
            OnlyMatchingRuns = Get<CheckBox>("OnlyMatchingCheck").IsChecked ?? false,
            Conflict = ImportConflictPolicy.Overwrite
        });
        Close();
    }

    /// <summary>
    /// Looks up a control named in the XAML; the null-forgiving operator assumes the name exists.
    /// </summary>
    private T Get<T>(string name) where T : Control => this.FindControl<T>(name)!;

    /// <summary>
    /// Indexes outside the row return an empty string, so short rows show blank cells.
    /// </summary>
    internal sealed class PreviewRow(IReadOnlyList<TabularCell> cells)
    {
        public string this[int col] => col >= 0 && col < cells.Count ? cells[col].Text : string.Empty;
    }

    /// <summary>
    /// ToString supplies the text the combo box displays.
    /// </summary>
    private sealed record DelimiterOption(string Label, char? Value)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Index is a source column index, or NoColumn for the "none" entry.
    /// </summary>
    private sealed record ColumnOption(string Label, int Index)
    {
        public override string ToString() => Label;
    }
}
