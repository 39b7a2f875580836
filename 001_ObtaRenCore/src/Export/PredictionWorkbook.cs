/*
 * Builds an in-memory spreadsheet package with a single sheet, in which the user enters factor
 * settings and formulae recompute each response prediction. Build checks the inputs and has
 * ModelMatrixEncoder describe the model columns. It then checks that every response supplies one
 * coefficient per column, and BuildSheetData lays out the title, the factor block, the term block,
 * then the fitted and prediction rows. BuildSheetData places the factor rows first and records
 * their row numbers in factorRow. TermFormula and ContrastFormula then use those numbers to point
 * at the coded and input cells.
 */
using System.Globalization;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ObtaRen.Core.Analysis;
using ObtaRen.Core.Factors;
using ObtaRen.Core.Models;

namespace ObtaRen.Core.Export;

/// <summary>
/// Writes a spreadsheet through which a user can predict a new run by itself:
/// one cell per actual factor setting, one coefficient per design term and one
/// prediction per (possibly transformed) response. The factor codings, the term
/// values and the contrast codings are all formulae, so the workbook recomputes
/// the prediction from the settings alone.
/// </summary>
public static class PredictionWorkbook
{
    /// <summary>
    /// Factor rows start directly below this header, so the first factor sits on row 4.
    /// </summary>
    private const int FactorHeaderRow = 3;

    /// <summary>
    /// Categorical contrasts compare this cell's text directly, so the coded column is never used
    /// for them.
    /// </summary>
    private const string InputColumn = "C";

    /// <summary>
    /// Monomials in the term formulae multiply cells of this column, never the raw inputs.
    /// </summary>
    private const string CodedColumn = "D";

    /// <summary>
    /// Returns the complete package bytes, and throws for null arguments, an empty response list or
    /// a coefficient count that differs from the model's column count.
    /// </summary>
    public static byte[] Build(
        IReadOnlyList<Factor> factors,
        ModelSpec model,
        IReadOnlyList<PredictionResponse> responses,
        WorkbookLabels? labels = null)
    {
        ArgumentNullException.ThrowIfNull(factors);
        ArgumentNullException.ThrowIfNull(model);
        ArgumentNullException.ThrowIfNull(responses);

        if (responses.Count == 0)
        {
            throw new ArgumentException("At least one response is required.", nameof(responses));
        }

        labels ??= WorkbookLabels.Default;

        var names = factors.Select(f => f.Name).ToList();
        var encoder = new ModelMatrixEncoder(model, factors);
        var columns = encoder.DescribeColumns(names);

        foreach (var response in responses)
        {
            // Coefficients are paired with columns by position i in BuildSheetData, so the counts
            // must agree exactly.
            if (response.Coefficients.Count != columns.Count)
            {
                throw new ArgumentException(
                    $"Response '{response.Name}' has {response.Coefficients.Count} coefficients " +
                    $"but the model has {columns.Count} columns.",
                    nameof(responses));
            }
        }

        using var stream = new MemoryStream();

        // The package is disposed at the end of this block, before ToArray runs, so its parts are
        // written into the stream first.
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbookPart = document.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            var worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            worksheetPart.Worksheet = new Worksheet(
                BuildSheetData(factors, columns, responses, labels));

            workbookPart.Workbook.AppendChild(new Sheets()).AppendChild(new Sheet
            {
                Id = workbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1u,
                Name = labels.SheetName,
            });

            workbookPart.Workbook.Save();
        }

        return stream.ToArray();
    }

    private static SheetData BuildSheetData(
        IReadOnlyList<Factor> factors,
        IReadOnlyList<ColumnDescriptor> columns,
        IReadOnlyList<PredictionResponse> responses,
        WorkbookLabels labels)
    {
        var data = new SheetData();

        data.Append(TextRow(1, ("A", labels.Title)));

        data.Append(TextRow(FactorHeaderRow,
            ("A", labels.Factor),
            ("B", labels.Range),
            (InputColumn, labels.Input),
            (CodedColumn, labels.Coded)));

        // Factor settings: the user only ever touches the input column.
        var factorRow = new int[factors.Count];
        // With two factors they land on rows 4 and 5, row 6 stays blank, the term header goes on
        // row 7 and the first term on row 8.
        var nextRow = FactorHeaderRow + 1;
        for (var i = 0; i < factors.Count; i++)
        {
            factorRow[i] = nextRow;
            data.Append(FactorRow(factors[i], nextRow, labels));
            nextRow++;
        }

        nextRow++; // spacer

        // Terms: term | value | one coefficient/contribution pair per response.
        var responseHeader = new List<(string Column, string Text)>
        {
            ("A", labels.Term),
            ("B", labels.Value),
        };
        for (var r = 0; r < responses.Count; r++)
        {
            // Response r gets the column pair 3+2r and 4+2r: r=0 gives C/D and r=1 gives E/F.
            // These letters reuse the input and coded columns, but on different rows.
            responseHeader.Add((ColumnName(3 + (r * 2)), $"{labels.Coefficient} {responses[r].Name}"));
            responseHeader.Add((ColumnName(4 + (r * 2)), $"{labels.Contribution} {responses[r].Name}"));
        }

        data.Append(TextRow(nextRow, responseHeader.ToArray()));
        var firstTermRow = nextRow + 1;

        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var row = firstTermRow + i;

            var cells = new List<OpenXmlElement>
            {
                Text("A", row, column.Label),
                Formula("B", row, TermFormula(column, factors, factorRow)),
            };

            for (var r = 0; r < responses.Count; r++)
            {
                var coefficientColumn = ColumnName(3 + (r * 2));
                var contributionColumn = ColumnName(4 + (r * 2));

                cells.Add(Number(coefficientColumn, row, responses[r].Coefficients[i]));
                // Each contribution is the coefficient times the term value in column B of the
                // same row.
                cells.Add(Formula(contributionColumn, row, $"{coefficientColumn}{row}*B{row}"));
            }

            data.Append(new Row(cells) { RowIndex = (uint)row });
        }

        var lastTermRow = firstTermRow + columns.Count - 1;
        // One blank row separates the last term from the fitted row.
        var fittedRow = lastTermRow + 2;
        var predictionRow = fittedRow + 1;

        var fitted = new Row { RowIndex = (uint)fittedRow };
        fitted.Append(Text("A", fittedRow, labels.FittedScale));

        var prediction = new Row { RowIndex = (uint)predictionRow };
        prediction.Append(Text("A", predictionRow, labels.Prediction));

        for (var r = 0; r < responses.Count; r++)
        {
            var contributionColumn = ColumnName(4 + (r * 2));

            // The fitted value is the sum of all contributions on the model scale. With terms on
            // rows 8 to 12 this gives SUM(D8:D12).
            fitted.Append(Formula(contributionColumn, fittedRow, $"SUM({contributionColumn}{firstTermRow}:{contributionColumn}{lastTermRow})"));
            // The response's transform builds the prediction formula around a reference to the
            // fitted cell above it.
            prediction.Append(Formula(
                contributionColumn,
                predictionRow,
                responses[r].Transform.InverseExcelFormula($"{contributionColumn}{fittedRow}")));
        }

        data.Append(fitted);
        data.Append(prediction);

        data.Append(TextRow(predictionRow + 2, ("A", labels.Note)));

        return data;
    }

    /// <summary>
    /// Fills the range text, a default input and the coded cell according to the factor's kind.
    /// </summary>
    private static Row FactorRow(Factor factor, int row, WorkbookLabels labels)
    {
        var ci = CultureInfo.InvariantCulture;
        var result = new Row { RowIndex = (uint)row };
        result.Append(Text("A", row, factor.Name));

        switch (factor)
        {
            case ContinuousFactor continuous:
                result.Append(Text("B", row, $"{continuous.Min.ToString("0.####", ci)} … {continuous.Max.ToString("0.####", ci)}"));
                // A continuous factor starts at the midpoint of its range, which codes to 0.
                result.Append(Number(InputColumn, row, (continuous.Min + continuous.Max) / 2));
                result.Append(Formula(CodedColumn, row, CodingFormula(continuous.Min, continuous.Max, row)));
                break;

            case DiscreteNumericFactor discrete:
            {
                var levels = discrete.Levels;
                result.Append(Text("B", row, string.Join(", ", levels.Select(v => v.ToString("0.####", ci)))));
                // The default is the level at index Count/2, so 3 levels give index 1 and 4 levels
                // give index 2. Coding uses the minimum and maximum of the levels, not the first
                // and last.
                result.Append(Number(InputColumn, row, levels[levels.Count / 2]));
                result.Append(Formula(CodedColumn, row, CodingFormula(levels.Min(), levels.Max(), row)));
                break;
            }

            case CategoricalFactor categorical:
                result.Append(Text("B", row, string.Join(", ", categorical.Levels)));
                // The default is the first level, and the coded cell holds only label text,
                // because the contrast IF() calls read the input cell itself.
                result.Append(Text(InputColumn, row, categorical.Levels[0]));
                result.Append(Text(CodedColumn, row, labels.PerContrast));
                break;

            // Any other factor kind gets input 0 and a coded cell that copies the input unchanged.
            default:
                result.Append(Text("B", row, labels.MixtureRange));
                result.Append(Number(InputColumn, row, 0d));
                result.Append(Formula(CodedColumn, row, $"{InputColumn}{row}"));
                break;
        }

        return result;
    }

    /// <summary>
    /// Maps min..max onto -1..1. For min 10 and max 30 the center is 20 and the half-range 10,
    /// giving (C4-20)/10, so an input of 30 yields 1. The "R" format writes both constants so they
    /// read back as the same doubles.
    /// </summary>
    private static string CodingFormula(double min, double max, int row)
    {
        var ci = CultureInfo.InvariantCulture;
        var center = ((max + min) / 2d).ToString("R", ci);
        var half = ((max - min) / 2d).ToString("R", ci);

        return $"({InputColumn}{row}-{center})/{half}";
    }

    /// <summary>
    /// The term value: the sum of the term's monomials over the coded factor
    /// cells, multiplied by one IF() on the input cell per categorical contrast.
    /// </summary>
    private static string TermFormula(
        ColumnDescriptor column,
        IReadOnlyList<Factor> factors,
        IReadOnlyList<int> factorRow)
    {
        // The intercept term is the constant 1 whatever the settings are.
        if (column.IsIntercept)
        {
            return "1";
        }

        var ci = CultureInfo.InvariantCulture;
        var parts = new List<string>();

        foreach (var monomial in column.Monomials)
        {
            var factors_ = new List<string>();
            // A coefficient of exactly 1 is left out of the product.
            if (monomial.Coefficient != 1d)
            {
                factors_.Add(monomial.Coefficient.ToString("R", ci));
            }

            foreach (var (factor, power) in monomial.Powers)
            {
                // A power is written out as repeated multiplication, so power 2 of the factor on
                // row 4 becomes D4*D4. A monomial with no powers and coefficient 1 becomes "1".
                for (var i = 0; i < power; i++)
                {
                    factors_.Add($"{CodedColumn}{factorRow[factor]}");
                }
            }

            parts.Add(factors_.Count == 0 ? "1" : string.Join("*", factors_));
        }

        // Several monomials are wrapped in parentheses so that any contrast factors multiply the
        // whole sum, for example (D4+0.5*D5).
        var product = parts.Count == 1 ? parts[0] : "(" + string.Join("+", parts) + ")";

        // Each contrast pick multiplies the term by one more IF() expression.
        foreach (var contrast in column.Contrasts)
        {
            product += "*" + ContrastFormula(contrast, factors, factorRow);
        }

        return product;
    }

    private static string ContrastFormula(
        ContrastPick pick,
        IReadOnlyList<Factor> factors,
        IReadOnlyList<int> factorRow)
    {
        // The cast throws InvalidCastException if the picked factor is not categorical.
        var categorical = (CategoricalFactor)factors[pick.Factor];
        var reference = $"{InputColumn}{factorRow[pick.Factor]}";
        var level = Quote(categorical.Levels[pick.Level]);

        // Indicator coding gives 1 for the picked level and 0 for every other level.
        if (pick.Coding == CategoricalCoding.Indicator)
        {
            return $"IF({reference}={level},1,0)";
        }

        // Otherwise the level at LevelCount-1 is the baseline and scores -1. With levels A, B, C
        // on row 5 and A picked, this gives IF(C5="A",1,IF(C5="C",-1,0)).
        var baseline = Quote(categorical.Levels[pick.LevelCount - 1]);
        return $"IF({reference}={level},1,IF({reference}={baseline},-1,0))";
    }

    /// <summary>
    /// Embedded quotes are doubled, as spreadsheet string literals require.
    /// </summary>
    private static string Quote(string value)
        => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static Row TextRow(int row, params (string Column, string Text)[] cells)
    {
        var result = new Row { RowIndex = (uint)row };
        foreach (var (column, text) in cells)
        {
            result.Append(Text(column, row, text));
        }

        return result;
    }

    private static Cell Text(string column, int row, string value) => new()
    {
        CellReference = column + row.ToString(CultureInfo.InvariantCulture),
        DataType = CellValues.InlineString,
        InlineString = new InlineString(new Text(value)),
    };

    /// <summary>
    /// NaN and infinities are written as 0, so the cell value always stays a parseable number.
    /// </summary>
    private static Cell Number(string column, int row, double value) => new()
    {
        CellReference = column + row.ToString(CultureInfo.InvariantCulture),
        DataType = CellValues.Number,
        CellValue = new CellValue(double.IsFinite(value)
            ? value.ToString("R", CultureInfo.InvariantCulture)
            : "0"),
    };

    /// <summary>
    /// No cached value is written, so the cell shows a result only after a spreadsheet application
    /// calculates it.
    /// </summary>
    private static Cell Formula(string column, int row, string formula) => new()
    {
        CellReference = column + row.ToString(CultureInfo.InvariantCulture),
        CellFormula = new CellFormula(formula),
    };

    /// <summary>
    /// Converts a 1-based index to letters in bijective base 26: 1 gives A, 26 gives Z and 27 gives
    /// AA. For 28, (27)%26=1 yields B, then index 1 yields A, giving AB. An index of zero or less
    /// returns an empty string.
    /// </summary>
    public static string ColumnName(int index)
    {
        var name = string.Empty;
        while (index > 0)
        {
            var remainder = (index - 1) % 26;
            name = (char)('A' + remainder) + name;
            index = (index - 1) / 26;
        }

        return name;
    }
}
