/*
 * Shows and edits the spec, plausibility and outlier min/max limits of one column in an
 * IDataStore. The store constructor first runs the parameterless one, which localizes labels and
 * wires the buttons, then fills six text boxes from the column metadata. OK parses the boxes and
 * passes them to the static Apply, which writes them back through SetColumnMetadata and closes
 * with true. Cancel closes with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Dortetro.DataTable;
using ObtaRen.Desktop.Localization;
using System.Globalization;

namespace ObtaRen.Desktop.Views.Dialogs;

public partial class ColumnLimitsDialog : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used alone; OnOk then closes with false and
    /// writes nothing.
    /// </summary>
    private readonly IDataStore? _store;
    private readonly int _col;

    public ColumnLimitsDialog()
    {
        InitializeComponent();
        this.FindControl<TextBlock>("HintText")!.Text  = Loc.T("Limits.Hint");
        this.FindControl<TextBlock>("MinHeader")!.Text = Loc.T("Field.Min");
        this.FindControl<TextBlock>("MaxHeader")!.Text = Loc.T("Field.Max");
        this.FindControl<TextBlock>("SpecLabel")!.Text = Loc.T("Limits.Spec");
        this.FindControl<TextBlock>("PlausLabel")!.Text = Loc.T("Limits.Plaus");
        this.FindControl<TextBlock>("OutlierLabel")!.Text = Loc.T("Limits.Outlier");
        var ok     = this.FindControl<Button>("OkButton")!;
        var cancel = this.FindControl<Button>("CancelButton")!;
        ok.Content     = Loc.T("Dialog.Ok");
        cancel.Content = Loc.T("Dialog.Cancel");
        ok.Click     += OnOk;
        cancel.Click += (_, _) => Close(false);
        Title = Loc.T("Limits.Title");
    }

    /// <param name="store">
    /// Der DataStore, aus dem gelesen und in den geschrieben wird.
    /// </param>
    /// <param name="col">0-basierter Datenindex der Spalte.</param>
    public ColumnLimitsDialog(IDataStore store, int col) : this()
    {
        _store = store;
        _col = col;
        var m = store.GetColumnMetadata(col);
        this.FindControl<TextBlock>("HeaderText")!.Text = store.GetColumnName(col);
        Set("SpecMinBox", m.SpecMin);
        Set("SpecMaxBox", m.SpecMax);
        Set("PlausMinBox", m.PlausibilityMin);
        Set("PlausMaxBox", m.PlausibilityMax);
        Set("OutlierMinBox", m.OutlierLimitMin);
        Set("OutlierMaxBox", m.OutlierLimitMax);
    }

    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Schreibt die Grenzen als State-Change in den <see cref="IDataStore"/>.
    /// Statisch, ohne Dialog-Abhängigkeit — testbar.
    /// </summary>
    public static void Apply(IDataStore store, int col, ColumnLimits limits)
    {
        // The clone is edited and then handed to SetColumnMetadata, so metadata fields other than
        // the six limits keep their current values.
        var m = store.GetColumnMetadata(col).Clone();
        m.SpecMin = limits.SpecMin;
        m.SpecMax = limits.SpecMax;
        m.PlausibilityMin = limits.PlausibilityMin;
        m.PlausibilityMax = limits.PlausibilityMax;
        m.OutlierLimitMin = limits.OutlierMin;
        m.OutlierLimitMax = limits.OutlierMax;
        store.SetColumnMetadata(col, m);
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        // Without a store there is nothing to write, so OK acts like Cancel.
        if (_store is null) { Close(false); return; }
        Apply(_store, _col, new ColumnLimits(
            Get("SpecMinBox"), Get("SpecMaxBox"),
            Get("PlausMinBox"), Get("PlausMaxBox"),
            Get("OutlierMinBox"), Get("OutlierMaxBox")));
        Close(true);
    }

    /// <summary>
    /// Null becomes an empty box, which Get reads back as null; invariant formatting shows 1.5 as
    /// "1.5" in every locale.
    /// </summary>
    private void Set(string name, double? value) =>
        this.FindControl<TextBox>(name)!.Text =
            value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;

    private double? Get(string name)
    {
        var text = this.FindControl<TextBox>(name)!.Text;
        // A blank box clears that limit.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Invariante zuerst (Punkt als Dezimaltrenner), dann Benutzerkultur.
        if (double.TryParse(text, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var v)) return v;
        // With NumberStyles.Float, "1,5" fails the invariant parse, and under a comma-decimal
        // culture it then parses as 1.5.
        if (double.TryParse(text, NumberStyles.Float,
                CultureInfo.CurrentCulture, out v)) return v;
        // Unparseable text clears the limit just like a blank box, with no error shown.
        return null;
    }
}
