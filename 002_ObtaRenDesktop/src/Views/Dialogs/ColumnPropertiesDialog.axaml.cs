/*
 * A modal window for editing one column's name, data type, unit and numeric format in an
 * IDataStore. The store-taking constructor first runs the parameterless one, which loads the
 * layout, finds the controls, sets localized text and fills both combo boxes with enum values. It
 * then fills the controls from the column's current name and metadata. On OK the edits are written
 * back as rename, type, unit, then format, and the window closes with true. Cancel closes with
 * false.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dortetro.DataTable;
using Dortetro.DataTable.Enums;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class ColumnPropertiesDialog : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used alone; OnOk then closes with false and
    /// writes nothing.
    /// </summary>
    private readonly IDataStore? _store;
    private readonly int _col;
    private readonly TextBox _nameBox;
    private readonly TextBox _unitBox;
    private readonly ComboBox _typeBox;
    private readonly ComboBox _formatBox;

    public ColumnPropertiesDialog()
    {
        InitializeComponent();
        _nameBox   = this.FindControl<TextBox>("NameBox")!;
        _unitBox   = this.FindControl<TextBox>("UnitBox")!;
        _typeBox   = this.FindControl<ComboBox>("TypeBox")!;
        _formatBox = this.FindControl<ComboBox>("FormatBox")!;

        this.FindControl<TextBlock>("NameLabel")!.Text   = Loc.T("Field.Name");
        this.FindControl<TextBlock>("TypeLabel")!.Text   = Loc.T("Field.Type");
        this.FindControl<TextBlock>("UnitLabel")!.Text   = Loc.T("ColumnProps.Unit");
        this.FindControl<TextBlock>("FormatLabel")!.Text = Loc.T("ColumnProps.Format");
        // The items are the enum values themselves, so SelectedItem holds an enum value that OnOk
        // recovers with pattern tests.
        _typeBox.ItemsSource   = (ColumnDataTypes[])Enum.GetValues(typeof(ColumnDataTypes));
        _formatBox.ItemsSource = (NumericFormat[])Enum.GetValues(typeof(NumericFormat));
        var okBtn     = this.FindControl<Button>("OkButton")!;
        var cancelBtn = this.FindControl<Button>("CancelButton")!;
        okBtn.Content     = Loc.T("Dialog.Ok");
        cancelBtn.Content = Loc.T("Dialog.Cancel");

        okBtn.Click += OnOk;
        cancelBtn.Click += (_, _) => Close(false);
        Title = Loc.T("ColumnProps.Title");
    }

    public ColumnPropertiesDialog(IDataStore store, int col) : this()
    {
        _store = store;
        _col   = col;
        string name = store.GetColumnName(col);
        ColumnMetadata meta = store.GetColumnMetadata(col);

        this.FindControl<TextBlock>("HeaderText")!.Text = name;
        _nameBox.Text       = name;
        // A null unit is shown as an empty box.
        _unitBox.Text       = meta.Unit ?? string.Empty;
        _typeBox.SelectedItem = meta.DataType;
        _formatBox.SelectedItem = meta.Format;
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        if (_store is null) { Close(false); return; }

        // Rename (only if name changed)
        string oldName = _store.GetColumnName(_col);
        // Whitespace-only input trims to empty and skips the rename. The compare is ordinal, so
        // changing "Speed" to "speed" counts as a rename.
        string newName = _nameBox.Text?.Trim() ?? oldName;
        if (!string.IsNullOrEmpty(newName) && !string.Equals(newName, oldName, StringComparison.Ordinal))
            _store.RenameColumn(oldName, newName);

        // Data type — IDataStore exposes this as a string ("Numerical"/"Categorical"),
        // so map the enum back to that string representation.
        if (_typeBox.SelectedItem is ColumnDataTypes dt)
        {
            // Any value other than Numerical is sent as "Categorical".
            string typeStr = dt == ColumnDataTypes.Numerical ? "Numerical" : "Categorical";
            _store.SetColumnType(_col, typeStr);
        }

        // Unit
        _store.SetColumnUnit(_col, _unitBox.Text ?? string.Empty);

        // Numeric format
        if (_formatBox.SelectedItem is NumericFormat fmt)
        {
            // The returned metadata is cloned and changed, then passed to SetColumnMetadata,
            // rather than edited in place.
            var meta = _store.GetColumnMetadata(_col).Clone();
            meta.Format = fmt;
            _store.SetColumnMetadata(_col, meta);
        }

        // True tells the caller the edits were written.
        Close(true);
    }
}
