using Dortetro.Output.CommandLog;
using Dortetro.Output.Journal;
using Xunit;

namespace ObtaRen.Tests.Output;

public class CommandLogJournalTests
{
    [Fact]
    public void Command_log_keeps_one_command_per_plot_and_survives_a_script_round_trip()
    {
        var log = new InMemoryCommandLog();
        int changes = 0;
        log.Changed += (_, _) => changes++;
        log.Append(new AnalysisCommand { Summary = "t-test", TargetTable = "T1" });
        // A plot command replaces the earlier one with the same PlotId instead of adding a row.
        log.AppendReplacingPlot(new PlotCommand { PlotId = "p1", UserSettings = new() { ["title"] = "a" } });
        log.AppendReplacingPlot(new PlotCommand { PlotId = "p1", UserSettings = new() { ["title"] = "a" } });
        log.AppendReplacingPlot(new PlotCommand { PlotId = "p1", UserSettings = new() { ["title"] = "b" } });

        // Three changes: the analysis, the first plot, and the title change to "b". Re-sending
        // identical settings raises none.
        Assert.Equal(3, changes);
        Assert.Equal(2, log.Commands.Count);
        Assert.Equal("b", ((PlotCommand)log.Commands[1]).UserSettings["title"]);

        var back = CommandLogScript.Import(CommandLogScript.Export(log.Commands));
        Assert.NotNull(back);
        Assert.IsType<AnalysisCommand>(back![0]);
        Assert.Equal(log.Commands[1].CommandId, back[1].CommandId);
        // One unknown kind makes the whole import return null instead of a partial list.
        Assert.Null(CommandLogScript.Import("[{\"kind\":\"nonsense\"}]"));
    }

    [Fact]
    public void Journal_service_adds_reorders_and_removes_entries_with_positions()
    {
        var journals = JournalService.CreateDefaultJournals();
        var service = new JournalService(journals);
        var id = journals[1].Id;
        var a = service.AddEntry(id, new JournalEntry())!;
        var b = service.AddEntry(id, new JournalEntry())!;
        var c = service.AddEntry(id, new JournalEntry())!;

        // An offset past the front clamps to position 0, and positions are renumbered 0..n-1.
        Assert.True(service.ReorderEntry(id, c.Id, -5));
        Assert.Equal(new[] { c, a, b }, journals[1].Entries);
        Assert.Equal(new[] { 0, 1, 2 }, journals[1].Entries.Select(e => e.Position));

        // Repeated and unknown ids do not count, so one entry is removed. b then moves up to
        // position 1 behind c.
        Assert.Equal(1, service.RemoveEntries(id, [a.Id, a.Id, Guid.NewGuid()]));
        Assert.Equal(1, b.Position);
        // An unknown journal id returns null instead of throwing.
        Assert.Null(service.AddEntry(Guid.NewGuid(), new JournalEntry()));
    }
}
