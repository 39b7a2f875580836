using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Dortetro.Output.Blocks;
using Dortetro.Output.Export;
using ObtaRen.Core.Report;
using ObtaRen.Desktop.Errors;
using ObtaRen.Desktop.Localization;
using ObtaRen.Desktop.Services;
using ObtaRen.Desktop.ViewModels;
using ObtaRen.Desktop.Views.Dialogs;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The report's paper and Markdown, a saved plot image and the support package from the Help menu.</summary>
[Collection("Loc")]
public class ReportOutputTests
{
    [AvaloniaFact]
    public void PaperChosenInTheReportMenu_IsThePdfPageSize()
    {
        // A user in the US, whose region's paper is Letter, chooses each paper in turn.
        var culture = CultureInfo.CurrentCulture;
        // Cached culture data is cleared so that the region's settings are read fresh.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.CurrentCulture.ClearCachedData();
        try
        {
            var (window, vm) = MainWindowStartTests.Open();
            var report = vm.BuildFullReport().Document;
            // Sizes are in points: A4 (210 × 297 mm) is 595.3 × 841.9, and Letter (8.5 × 11 in) is
            // 612 × 792.
            foreach (var (item, width, height) in new[] { ("ReportPaperA4Item", 595.3, 841.9), ("ReportPaperLetterItem", 612.0, 792.0) })
            {
                window.FindControl<MenuItem>(item)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                // The paper comes from the menu choice through SelectedReportPaper, so A4 must
                // appear even under a Letter region.
                byte[] pdf = new PdfReportExporter().Export(report, ExportOptions.WithCurrentCulture(), null,
                    DesignBuilderViewModel.BuildReportFooter(), "SHA-256", vm.SelectedReportPaper);

                using var read = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
                Assert.All(read.Pages.Cast<PdfSharp.Pdf.PdfPage>(), page =>
                {
                    // The half-point tolerance covers rounding of the A4 size.
                    Assert.Equal(width, page.Width.Point, 0.5);
                    Assert.Equal(height, page.Height.Point, 0.5);
                });
            }
            window.Close();
        }
        finally
        {
            // The culture is restored even when an assertion fails, since other tests in the
            // collection read it.
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentCulture.ClearCachedData();
        }
    }

    [Fact]
    public void MarkdownReport_HoldsEverySectionOfTheReport_AndTheFittedModel()
    {
        var vm = AnalysisTests.EvaluatedTwoSquared();

        string md = vm.BuildReportMarkdown();

        var sections = vm.BuildFullReport().Document.Blocks.OfType<GroupBlock>().Select(g => g.Title).ToList();
        Assert.Contains(ObtaRen.Core.Persistence.DoeReportLabels.Default.EvaluationSection + " — Y", sections);
        // Each report section must appear as a level-two heading on its own line.
        Assert.All(sections, title => Assert.Contains("\n## " + title + "\n", md));
        // Spacing around the middle dot is normalized before matching.
        Assert.Contains("Y = 17 + 5·A + 3·B", md.Replace(" · ", "·"));
        Assert.Contains("| A (coded) |", md);
        Assert.Contains("*" + Loc.T("Report.Plot.Qq") + "*", md);
    }

    [AvaloniaFact]
    public void SavedPlotImage_ShowsTheWholePlot_NotABlownUpCorner()
    {
        // A plot-sized panel, red on the left half and blue on the right, laid out in a window.
        var plot = new Grid { Width = 400, Height = 225, ColumnDefinitions = new ColumnDefinitions("*,*") };
        plot.Children.Add(new Border { Background = Brushes.Red });
        var right = new Border { Background = Brushes.Blue };
        Grid.SetColumn(right, 1);
        plot.Children.Add(right);
        var window = new Window { Content = plot, SizeToContent = SizeToContent.WidthAndHeight };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // Render always produces the fixed export size, whatever the panel's size.
        using var image = new Bitmap(new MemoryStream(PlotImageExport.Render(plot)));

        Assert.Equal(new PixelSize(PlotImageExport.Width, PlotImageExport.Height), image.PixelSize);
        var pixels = new byte[image.PixelSize.Width * image.PixelSize.Height * 4];
        // CopyPixels writes to unmanaged memory, so the pixels pass through a native buffer with a
        // stride of width × 4 bytes.
        IntPtr buffer = Marshal.AllocHGlobal(pixels.Length);
        image.CopyPixels(new PixelRect(image.PixelSize), buffer, pixels.Length, image.PixelSize.Width * 4);
        Marshal.Copy(buffer, pixels, 0, pixels.Length);
        Marshal.FreeHGlobal(buffer);
        // BGRA: the left quarter is red, the right quarter blue.
        int Offset(double fx, double fy) => ((int)(fy * image.PixelSize.Height) * image.PixelSize.Width + (int)(fx * image.PixelSize.Width)) * 4;
        // If the image were a blown-up corner, both samples would show the same colour.
        Assert.Equal(new byte[] { 0, 0, 255 }, pixels[Offset(0.25, 0.5)..(Offset(0.25, 0.5) + 3)]);
        Assert.Equal(new byte[] { 255, 0, 0 }, pixels[Offset(0.9, 0.5)..(Offset(0.9, 0.5) + 3)]);
        window.Close();
    }

    [AvaloniaFact]
    public void SupportPackage_FromTheHelpMenu_IsWritten()
    {
        string folder = Directory.CreateTempSubdirectory("support-").FullName;
        SupportReport.OverrideDirectoryForTests(folder);
        try
        {
            var (window, _) = MainWindowStartTests.Open();
            // The item is found by its localized header text.
            window.GetLogicalDescendants().OfType<MenuItem>().Single(m => Equals(m.Header, Loc.T("Menu.SupportReport")))
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Running the UI jobs lets the dialog opened by the click appear.
            Dispatcher.UIThread.RunJobs();
            var dialog = window.OwnedWindows.OfType<SupportReportDialog>().Single();
            dialog.FindControl<Button>("CreateButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

            Assert.True(File.Exists(dialog.PackagePath));
            Assert.Equal(folder, Path.GetDirectoryName(dialog.PackagePath));
            Assert.True(dialog.FindControl<Button>("MailButton")!.IsVisible);
            window.Close();
        }
        finally
        {
            SupportReport.OverrideDirectoryForTests(null);
            // The default folder is restored before the temp folder is removed, since the override
            // is static.
            Directory.Delete(folder, recursive: true);
        }
    }
}
