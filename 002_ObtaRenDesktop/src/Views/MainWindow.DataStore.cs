using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using Dortetro.DataTable;
using Dortetro.DataTable.Enums;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views.Dialogs;

namespace ObtaRen.Desktop.Views;

/// <summary>
/// The design table's columns of the data store: a click on the header opens the column menu
/// (properties, limits, recode); the cells show the column's number format, and a value outside the
/// column's limits in colour.
/// </summary>
public partial class MainWindow
{
    /// <summary>Design-table column <paramref name="i"/> when it is a column of the data store, else null.</summary>
    private DataGridTextColumn? StoreColumnFor(int i)
    {
        string name = _vm!.ColumnHeaders[i];
        if (_vm.DataStore is not { } store || !store.ContainsColumn(name)) return null;

        var vm = _vm;
        ColumnMetadata? Meta() => vm.DataStore is { } s && s.ContainsColumn(name) ? s.GetColumnMetadata(name) : null;
        string unit = store.GetColumnMetadata(name).Unit ?? string.Empty;
        var header = new TextBlock { Text = unit.Length > 0 ? $"{name} [{unit}]" : name };
        header.ContextMenu = new ContextMenu
        {
            ItemsSource = new[]
            {
                ColumnMenuItem("Column.Properties", name, (s, c) => new ColumnPropertiesDialog(s, c)),
                ColumnMenuItem("Column.Limits", name, (s, c) => new ColumnLimitsDialog(s, c)),
                ColumnMenuItem("Column.Recode", name, (s, c) => new RecodeColumnDialog(s, c)),
            },
        };
        header.Tapped += (_, _) => header.ContextMenu.Open(header);
        var binding = new Binding($"[{i}]") { Converter = new CellConverter(Meta) };
        return new StoreColumn(Meta) { Header = header, Binding = binding, IsReadOnly = i < vm.FirstResponseColumn };
    }

    private MenuItem ColumnMenuItem(string key, string column, Func<IDataStore, int, Window> dialog)
    {
        var item = new MenuItem { Header = Loc.T(key) };
        item.Click += async (_, _) => await OpenColumnDialogAsync(column, dialog);
        return item;
    }

    /// <summary>Opens a column dialog on the data store; what it changed goes into the project and the table.</summary>
    private async Task OpenColumnDialogAsync(string column, Func<IDataStore, int, Window> dialog)
    {
        if (_vm is null) return;
        _vm.SyncDataStore();
        if (_vm.DataStore is not { } store || store.GetColumnIndex(column) is var col && col < 0) return;
        if (!await dialog(store, col).ShowDialog<bool>(this)) return;
        _vm.TakeDataStore();
        RebuildColumns();
    }

    /// <summary>A number in the column's format (typed text read back in it); other values as they are.</summary>
    private sealed class CellConverter(Func<ColumnMetadata?> meta) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is double d && meta()?.Format is { } format && format is not (NumericFormat.None or NumericFormat.Auto)
                ? NumericFormatter.Format(d, format, culture)
                : value;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is string text && meta()?.Format is { } format && NumericFormatter.TryParse(text, format, out double d, culture)
                ? d
                : value;
    }

    /// <summary>A table column of the data store: a value outside a plausibility or detection limit shows red, outside the specification or outlier limits orange.</summary>
    private sealed class StoreColumn(Func<ColumnMetadata?> meta) : DataGridTextColumn
    {
        protected override Control GenerateElement(DataGridCell cell, object dataItem)
        {
            var element = base.GenerateElement(cell, dataItem);
            if (Binding is Binding { Path: var path })
                element.Bind(TextBlock.ForegroundProperty, new Binding(path) { Converter = new FuncValueConverter<object?, object?>(LimitBrush) });
            return element;
        }

        private object? LimitBrush(object? value)
        {
            var m = meta();
            double v = value switch
            {
                string s => double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed) ? parsed : double.NaN,
                IConvertible c => c.ToDouble(CultureInfo.InvariantCulture),
                _ => double.NaN,
            };
            if (m is null || double.IsNaN(v)) return AvaloniaProperty.UnsetValue;
            return LimitClassifier.Classify(v, m) switch
            {
                LimitViolation.Plausibility or LimitViolation.Detection => Brushes.Firebrick,
                LimitViolation.Spec => Brush.Parse(m.SpecViolationColor ?? "#E07000"),
                _ when v < (m.OutlierLimitMin ?? double.NegativeInfinity) || v > (m.OutlierLimitMax ?? double.PositiveInfinity) => Brush.Parse("#E07000"),
                _ => AvaloniaProperty.UnsetValue,
            };
        }
    }
}
