/*
 * Wires the report paper size menu items so that clicking A4 or Letter stores the choice in saved
 * user settings and in the window's settings, then sets each item's check mark from the resolved
 * size.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ObtaRen.Core.Report;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Settings;
using ObtaRen.Desktop.ViewModels;

namespace ObtaRen.Desktop.Views;

public partial class MainWindow : Window
{
    private void WirePreReveal(MainWindowViewModel viewModel)
    {
        var a4 = this.FindControl<MenuItem>("ReportPaperA4Item")!;
        var letter = this.FindControl<MenuItem>("ReportPaperLetterItem")!;

        void RefreshReportSizeChecks()
        {
            var size = _settings.ResolveReportPaperSize();
            a4.IsChecked = size == ReportPaperSize.A4;
            letter.IsChecked = size == ReportPaperSize.Letter;
        }

        void ApplyReportPaperSize(string value)
        {
            // Saved settings are changed, and _settings is updated as well, because
            // RefreshReportSizeChecks reads the size from _settings.
            var s = UserSettings.Load();
            s.ReportPaperSize = value;
            s.Save();
            _settings.ReportPaperSize = value;
            RefreshReportSizeChecks();
        }

        // nameof stores the enum member names, "A4" or "Letter", as the setting's string value.
        a4.Click += (_, _) => ApplyReportPaperSize(nameof(ReportPaperSize.A4));
        letter.Click += (_, _) => ApplyReportPaperSize(nameof(ReportPaperSize.Letter));
    }
}
