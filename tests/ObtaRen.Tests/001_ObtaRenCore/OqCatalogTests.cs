using ObtaRen.Core.Validation;
using Xunit;

namespace ObtaRen.Tests.Core;

public class OqCatalogTests
{
    [Fact]
    public void Oq_run_of_the_full_catalogue_passes_every_check()
    {
        var report = OqRunner.Run(OqCatalog.Checks, "test");
        // One result per check is required, so a check that yields no result fails here just as a
        // failing one does.
        Assert.Equal(OqCatalog.Checks.Count, report.Results.Count);
        var failed = report.Results.Where(r => !r.Passed).Select(r => $"{r.Id}: {r.Detail}").ToList();
        // The message lists every failed check by its id and detail, so one run shows all the
        // failures.
        Assert.True(failed.Count == 0, string.Join("\n", failed));
    }
}
