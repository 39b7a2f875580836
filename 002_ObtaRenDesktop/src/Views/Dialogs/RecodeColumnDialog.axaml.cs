/*
 * Shows a dialog where the user types "from=to" lines for one column of a data store. ParseMap
 * turns that text into a case-sensitive dictionary. Apply then rewrites the matching cells. When
 * the store is an ArrowDataTableStore, Apply also stores the mapping on it as a recoding
 * definition. The OK button parses and applies only if a store was supplied, and closes with true.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using ObtaRen.Desktop.Localization;
using Dortetro.DataTable;
using Dortetro.DataTable.Arrow;
using Dortetro.DataTable.Recoding;

namespace ObtaRen.Desktop.Views.Dialogs;

/// <summary>
/// Recode column dialog: define value mappings like
/// "control=A
/// treatment=B
/// map=M". Values not listed stay unchanged.
/// </summary>
public partial class RecodeColumnDialog : Window
{
    /// <summary>
    /// Stays null when the parameterless designer constructor is used, which OnOk checks for.
    /// </summary>
    private readonly IDataStore _store;
    private readonly int _col;

    /// <summary>Designer construction.</summary>
    public RecodeColumnDialog()
    {
        InitializeComponent();
        this.FindControl<TextBlock>("HintText")!.Text = Loc.T("Recode.Hint");
        var ok = this.FindControl<Button>("OkButton")!;
        var cancel = this.FindControl<Button>("CancelButton")!;
        ok.Content = Loc.T("Dialog.Ok");
        cancel.Content = Loc.T("Dialog.Cancel");
        ok.Click += OnOk;
        cancel.Click += (_, _) => Close(false);
        Title = Loc.T("Recode.Title");
    }

    /// <summary>Creates the dialog bound to one column of a store.</summary>
    public RecodeColumnDialog(IDataStore store, int col) : this()
    {
        _store = store;
        _col = col;
        this.FindControl<TextBlock>("HeaderText")!.Text = store.GetColumnName(col);
    }

    /// <summary>Parses "from=to" lines into a dictionary (ignores others).</summary>
    public static Dictionary<string, string> ParseMap(string text)
    {
        // Ordinal comparison makes matching case-sensitive, so "Control" does not match "control".
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(text))
            return map;
        // Trim below also strips a trailing '\r', so Windows line endings parse the same.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            int eq = line.IndexOf('=');
            // Skips lines with no '=' or starting with '='; "control = A" yields "control"→"A",
            // "b=" maps to an empty string, and a repeated key keeps its last value.
            if (eq <= 0)
                continue;
            var from = line[..eq].Trim();
            var to = line[(eq + 1)..].Trim();
            if (from.Length > 0)
                map[from] = to;
        }
        return map;
    }

    /// <summary>
    /// Records a recoding rule on the store and rewrites the live values.
    /// </summary>
    public static void Apply(IDataStore store, int col,
        IReadOnlyDictionary<string, string> map)
    {
        // An empty map records no rule and changes no values.
        if (map.Count == 0)
            return;
        var name = store.GetColumnName(col);
        var rule = new ValueMapRule();
        foreach (var kv in map)
            rule.Mapping[kv.Key] = kv.Value;
        // Only this store type records the rule; other stores just get their values rewritten.
        if (store is ArrowDataTableStore arrow)
        {
            var def = new RecodingDefinition { SourceColumnName = name };
            def.Pipeline.Rules.Add(rule);
            arrow.SetColumnRecoding(name, def);
        }
        for (int r = 0; r < store.RowCount; r++)
        {
            // Cells are compared by their string form; null and unlisted values stay as they are,
            // and matches are written back as strings.
            var cur = store.GetValue(r, col)?.ToString();
            if (cur is not null && map.TryGetValue(cur, out var to))
                store.SetValue(r, col, to);
        }
    }

    private void OnOk(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_store is null)
        {
            Close(false);
            return;
        }
        var map = ParseMap(this.FindControl<TextBox>("MapBox")!.Text ?? "");
        Apply(_store, _col, map);
        Close(true);
    }
}
