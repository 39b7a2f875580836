using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;
using Dortetro.Output.Help;
using Xunit;

namespace ObtaRen.Tests.Output;

public class HelpTests
{
    [Fact]
    public void Help_lookup_finds_a_known_id_and_falls_back_to_German()
    {
        HelpEntry? en = HelpRegistry.TryGet("doe.lackoffit", "en");
        // A language with no help text falls back to the German label.
        HelpEntry? fr = HelpRegistry.TryGet("doe.lackoffit", "fr");

        Assert.NotNull(en);
        Assert.Equal("Lack of fit", en!.Label);
        Assert.Equal("Fehlende Anpassung", fr?.Label);
        Assert.Null(HelpRegistry.TryGet("doe.nosuchid", "en"));
    }

    [Fact]
    public void Interpretation_of_lack_of_fit_is_looked_up_by_help_id()
    {
        // A lack-of-fit p of 0.01 rates as a warning.
        Interpretation? result = InterpretationEvaluator.Evaluate("doe.lackoffit", "value", new InterpretationContext(0.01), "en");

        Assert.Equal(InterpretationSeverity.Warning, result?.Severity);
    }

    [Fact]
    public void Stamper_labels_the_numeric_cells_of_a_help_tagged_column()
    {
        var builder = new OutputDocumentBuilder("d");
        // The third list holds column keys; "value" is the key the interpretation conditions read.
        builder.TableHeader(["Test", "p"], TableRole.Generic, ["test", "value"]);
        builder.TableColumnHelpId(1, "doe.lackoffit");
        builder.TableRow(null, "lack of fit", 0.01);
        builder.TableRow(null, "repeat", 0.6);
        // The text cell is not stamped, so only two cells get an interpretation.
        builder.TableRow(null, "untested", "n/a");
        var doc = builder.Build();

        InterpretationStamper.StampDocument(doc, "en");

        var table = (TableBlock)doc.Blocks[0];
        Assert.Equal(2, table.CellInterpretations.Count);
        // CellKey takes data row then column, both zero-based, with the header row not counted.
        Assert.Equal(InterpretationSeverity.Warning, table.CellInterpretations[TableBlock.CellKey(0, 1)].Severity);
        Assert.Equal(InterpretationSeverity.Ok, table.CellInterpretations[TableBlock.CellKey(1, 1)].Severity);
    }

    [Fact]
    public void Condition_parser_combines_and_or_and_ranges()
    {
        var ctx = new InterpretationContext(0.3, NRows: 10);

        // 0.3 < 0.5 and 10 >= 10 make the first true. In the second, 0.3 is outside [0.4, 1] and
        // 10 > 10 is false.
        Assert.True(InterpretationConditionParser.TryParse("value < 0.5 && nRows >= 10")!.Evaluate(ctx));
        Assert.False(InterpretationConditionParser.TryParse("value in [0.4, 1] || nRows > 10")!.Evaluate(ctx));
        // An incomplete condition yields null rather than an exception.
        Assert.Null(InterpretationConditionParser.TryParse("value <"));
    }
}
