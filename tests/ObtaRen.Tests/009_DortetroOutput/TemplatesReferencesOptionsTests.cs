using System.Text.Json;
using Dortetro.Output.Options;
using Dortetro.Output.References;
using Dortetro.Output.Templates;
using Xunit;

namespace ObtaRen.Tests.Output;

public class TemplatesReferencesOptionsTests
{
    [Fact]
    public void Template_is_saved_listed_and_applied_from_its_folder()
    {
        // A unique folder per run, removed in finally even when an assert fails.
        string root = Path.Combine(Path.GetTempPath(), "obtaren-tpl-" + Guid.NewGuid().ToString("N"));
        try
        {
            var registry = new OutputTemplateRegistry(root);
            var options = new PieChartOutputOptions { HoleSize = 0.3 };
            JsonElement json = JsonSerializer.SerializeToElement(options);

            Assert.NotNull(registry.Create("PieChart", "Thin ring", json, "mine"));
            // A name that differs only in case counts as a duplicate. An unknown chart type is
            // refused with null.
            Assert.Null(registry.Create("PieChart", "thin ring", json));
            Assert.Null(registry.Create("NoSuchType", "x", json));

            // A fresh registry over the same folder must find the template on disk.
            var reopened = new OutputTemplateRegistry(root);
            JsonElement? applied = reopened.Apply("PieChart", "Thin ring");
            Assert.Equal(0.3, applied!.Value.GetProperty("HoleSize").GetDouble());
            Assert.Single(reopened.ListAll());
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void Reference_graph_refuses_an_edge_that_closes_a_cycle()
    {
        var doc = Guid.NewGuid();
        CellReference a = new(doc, "t", "c", "1"), b = new(doc, "t", "c", "2"), c = new(doc, "t", "c", "3");
        var graph = new ReferenceGraph();

        Assert.True(graph.TryAddEdge(a, b));
        Assert.True(graph.TryAddEdge(b, c));
        // c→a would close a→b→c→a, so it is refused and not stored, and no cycle exists
        // afterwards. a→c only adds a shortcut.
        Assert.False(graph.TryAddEdge(c, a));
        Assert.False(graph.HasCycle());
        Assert.True(graph.TryAddEdge(a, c));
    }

    private sealed class Holder : IPresentationOptionsSource
    {
        public IPresentationOptions Options = new TTestOutputOptions();
        public IPresentationOptions ExportOptions() => Options;
        public void ImportOptions(IPresentationOptions options) => Options = options;
    }

    [Fact]
    public void Saved_defaults_replace_the_options_with_the_same_registry_id()
    {
        var saved = new TTestOutputOptions();
        var holder = new Holder();

        // Saved defaults are matched by registry id. With no "TTest" entry the options stay, and a
        // match swaps in the saved instance itself.
        OutputDefaultsApplicator.Apply(holder, new Dictionary<string, IPresentationOptions> { ["OneWayAnova"] = new OneWayAnovaOutputOptions() });
        Assert.IsType<TTestOutputOptions>(holder.Options);

        OutputDefaultsApplicator.Apply(holder, new Dictionary<string, IPresentationOptions> { ["TTest"] = saved });
        Assert.Same(saved, holder.Options);
    }
}
