using Dortetro.Output.Builders;
using ObtaRen.Core.DataTable;
using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Import;
using ObtaRen.Core.Localization;
using ObtaRen.Core.Report;
using ObtaRen.Core.Responses;
using Xunit;
using static ObtaRen.Tests.Core.CoreTestData;

namespace ObtaRen.Tests.Core;

public class ImportExportTests
{
    [Fact]
    public void Csv_with_semicolons_and_decimal_commas_is_read_as_numbers()
    {
        // The semicolon delimiter is found from the content, and comma decimals such as "20,5"
        // parse to 20.5.
        var table = CsvTableReader.Read("Run;Temp;Yield\n1;20,5;40\n2;30;41,25\n");
        Assert.Equal(';', table.Delimiter);
        Assert.Equal(["Run", "Temp", "Yield"], table.Headers);
        Assert.Equal(2, table.RowCount);
        Assert.Equal(20.5, table.Cell(0, 1).Number);
        Assert.Equal(41.25, table.Cell(1, 2).Number);
    }

    [Fact]
    public void Design_from_table_ignores_run_numbers_and_codes_the_factor()
    {
        // X takes three levels (a discrete factor); Y varies freely (a response).
        double[] x = [10, 20, 40, 10, 20, 40, 10, 20];
        // The Run column counts 1..8 and is profiled as Ignore. Y = i² gives eight distinct
        // values, so Y is profiled as a response.
        var lines = Enumerable.Range(1, 8).Select(i => $"{i};{x[i - 1]};{i * i}");
        var table = CsvTableReader.Read("Run;X;Y\n" + string.Join("\n", lines));
        var profiles = DesignFromTable.Profile(table);
        Assert.Equal([TableColumnRole.Ignore, TableColumnRole.Factor, TableColumnRole.Response], profiles.Select(p => p.Role));
        var derived = DesignFromTable.Build(table, profiles);
        // 10..40 maps onto −1..+1: 20 codes to −1/3.
        Assert.IsType<DiscreteNumericFactor>(derived.Factors[0]);
        Assert.Equal(-1, derived.Design.Coded[0, 0], 9);
        Assert.Equal(-1.0 / 3, derived.Design.Coded[1, 0], 9);
        Assert.Equal(1, derived.Design.Coded[2, 0], 9);
        // Row 7 is run 8, so Y = 8² = 64.
        Assert.Equal(64, derived.Data.Values[7, 0]);
    }

    /// <summary>
    /// The two runs appear in stdNo order, while runNo reverses them. The second run is marked
    /// Ignored and has no response value. A "Minimum" goal is read as Goal.Minimize.
    /// </summary>
    private const string Dxpx = """
        <DEXXMLDoc name="t.dxpx" creator="DX13">
        <designInfo studyType="Factorial" designType="Factorial"/>
        <factorInfo>
        <factor id="A" name="Temp" unit="C" type="Numeric"><numeric low="100" high="200"/></factor>
        <factor id="B" name="Cat" type="Categorical"><level name="X"/><level name="Y"/></factor>
        </factorInfo>
        <responseInfo><response id="1" name="Yield"/></responseInfo>
        <optimization><criteria modType="Response" id="1" goal="Minimum" limitLow="1" limitHigh="9"/></optimization>
        <run stdNo="1" runNo="2" pointName="Factorial" rowStatus="Normal"><facActual id="A">100</facActual><facActual id="B">X</facActual><resVal id="1">3</resVal></run>
        <run stdNo="2" runNo="1" pointName="Factorial" rowStatus="Ignored"><facActual id="A">150</facActual><facActual id="B">Y</facActual></run>
        </DEXXMLDoc>
        """;

    [Fact]
    public void DesignExpert_xml_import_reads_factors_goals_runs_and_codes_them()
    {
        // A random temp name keeps concurrent test runs apart. The file is deleted in finally even
        // when an assertion fails.
        string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".dxpx");
        File.WriteAllText(path, Dxpx);
        try
        {
            var result = DesignExpertImporter.Import(path);
            var d = result.Design;
            Assert.Equal(ImportedDesignKind.Factorial, d.Kind);
            Assert.IsType<CategoricalFactor>(d.Factors[1].CoreFactor);
            Assert.Equal(Goal.Minimize, d.Responses[0].CoreResponse.Goal);
            // Runs[1] is the run with stdNo 2 and runNo 1, so runs are indexed in file/standard
            // order, not by runNo.
            Assert.Equal(2, d.Runs[1].StdOrder);
            // A run without a resVal element reads as null, not 0.
            Assert.Null(d.Runs[1].ResponseValues[0]);
            Assert.True(DesignExpertImporter.IsIgnoredRowStatus(d.Runs[1].RowStatus));
            Assert.Single(result.Warnings);   // the ignored run
            Assert.Equal(0, d.Matrix!.Coded[1, 0], 12);   // 150 in [100, 200]
            Assert.Equal(1, d.Matrix.Coded[1, 1]);        // level Y
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Measurement_import_fills_the_response_of_the_run_with_that_id()
    {
        var design = new FullFactorialGenerator().Generate(Continuous(2)).Design;
        var store = DesignDataStore.Build(design, responseNames: ["Yield"]);
        var table = CsvTableReader.Read("Run;Yield\n3;7,5\n1;2\n");
        // The Run column holds ids 3 and 1, both within the design's four runs.
        Assert.Equal(0, MeasurementImporter.GuessRunIdColumn(table, 4));
        var plan = new MeasurementImportPlan
        {
            MatchMode = ImportMatchMode.RunId,
            RunIdSourceColumn = 0,
            Mappings = MeasurementImporter.AutoMap(table, [(2, "Yield")], 0),
        };
        var result = MeasurementImporter.Apply(store, table, plan);
        Assert.Equal(2, result.ImportedCount);
        // Run ids are 1-based and store rows are 0-based: id 3 lands on row 2. Column 2 is Yield,
        // after the two factor columns.
        Assert.Equal(7.5, (double)store.GetValue(2, 2));
        Assert.Equal(2.0, (double)store.GetValue(0, 2));
    }

    [Fact]
    public void Clipboard_paste_reads_decimal_commas_and_clears_unreadable_cells()
    {
        var store = DesignDataStore.Build(new FullFactorialGenerator().Generate(Continuous(1)).Design, responseNames: ["Y"]);
        // "abc" cannot be parsed, so that cell is cleared to NaN and listed in Skipped. It is
        // still counted in CellsWritten.
        var report = DataTableClipboard.Paste(store, [["1,5"], ["abc"]], new CellRange(0, 1, 0, 1));
        Assert.Equal(2, report.CellsWritten);
        Assert.Equal(1.5, (double)store.GetValue(0, 1));
        Assert.True(double.IsNaN((double)store.GetValue(1, 1)));
        Assert.Equal([new CellRef(1, 1)], report.Skipped);
        // The copy writes the value with a decimal point.
        Assert.Equal("1.5", DataTableClipboard.Copy(store, new CellRange(0, 1, 0, 1)));
    }

    [Fact]
    public void Clipboard_paste_reads_a_leading_zero_group_as_decimals_under_comma_grouping()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // en-US makes the comma a group separator. "0,125" cannot be a thousands group after a
        // leading zero, so it reads as 0.125, while "1,250" reads as 1250. The previous culture is
        // restored so the change does not leak into other tests.
        System.Globalization.CultureInfo.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
        try
        {
            var store = DesignDataStore.Build(new FullFactorialGenerator().Generate(Continuous(1)).Design, responseNames: ["Y"]);
            DataTableClipboard.Paste(store, [["0,125"], ["1,250"]], new CellRange(0, 1, 0, 1));
            Assert.Equal(0.125, (double)store.GetValue(0, 1));
            Assert.Equal(1250.0, (double)store.GetValue(1, 1));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void Report_exports_write_docx_and_pdf_files()
    {
        var document = new OutputDocumentBuilder("Report").Text("Body text").Build();
        byte[] docx = new DocxReportExporter().Export(document);
        byte[] pdf = new PdfReportExporter().Export(document, footerText: "footer", paperSize: ReportPaperSize.Letter);
        // A .docx file is a ZIP package and starts with "PK". A PDF starts with "%PDF".
        Assert.Equal("PK", System.Text.Encoding.ASCII.GetString(docx, 0, 2));
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
    }

    [Fact]
    public void Core_messages_follow_the_chosen_language()
    {
        // Language is static shared state, so the previous value is restored in finally.
        var before = CoreMessages.Language;
        try
        {
            CoreMessages.Language = CoreLanguage.De;
            string de = CoreMessages.Localized("Import.NoFactors");
            CoreMessages.Language = CoreLanguage.En;
            Assert.Equal("The file contains no factors.", CoreMessages.Localized("Import.NoFactors"));
            Assert.NotEqual(de, CoreMessages.Localized("Import.NoFactors"));
            // An unknown key throws instead of falling back to the key text.
            Assert.Throws<ArgumentException>(() => CoreMessages.Localized("No.Such.Key"));
        }
        finally { CoreMessages.Language = before; }
    }
}
