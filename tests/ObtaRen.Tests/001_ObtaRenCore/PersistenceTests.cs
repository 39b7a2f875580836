using ObtaRen.Core.Audit;
using ObtaRen.Core.Persistence;
using ObtaRen.Core.Staleness;
using ObtaRen.Core.Undo;
using Xunit;

namespace ObtaRen.Tests.Core;

public class PersistenceTests
{
    /// <summary>
    /// The first factor's name stays literally "Temp" in the JSON, and the tamper step at the
    /// signature check looks for that text.
    /// </summary>
    private static DoeProject Project(string name = "Temp") => new(
        1,
        [new FactorSpec(name, "Continuous", 20, 80), new FactorSpec("Cat", "Categorical", 0, 1, "A, B")],
        [new ResponseSpec("Yield", "Maximize", Lower: 40, Upper: 90)],
        new DesignConfig("FullFactorial", "Design", "MainEffects", "", "Quadratic", 2, "Rotatable", 3, 2, "", 10, 1, 8, "D", 1.0),
        DesignCoded: [[-1, 0], [1, 1]],
        Meta: new ProjectMeta(new DateTime(2026, 1, 1), new DateTime(2026, 1, 2), "u", "u", "1.0", 1, Guid.Empty));

    [Fact]
    public void Project_saved_and_loaded_back_is_equal_and_verified()
    {
        string json = DoeProjectSerializer.SaveSigned(Project());
        var loaded = DoeProjectSerializer.LoadVerified(json);
        Assert.Equal(ProjectIntegrityStatus.Valid, loaded.Status);
        // Saving the loaded project again must give back the signed text byte for byte.
        Assert.Equal(json, DoeProjectSerializer.Save(loaded.Project));

        // The factor is renamed without signing again, so the check must now report Invalid.
        var edited = DoeProjectSerializer.LoadVerified(json.Replace("\"Temp\"", "\"Pressure\""));
        Assert.Equal(ProjectIntegrityStatus.Invalid, edited.Status);
    }

    [Fact]
    public void Container_round_trip_is_verified_and_a_tampered_entry_is_reported()
    {
        string json = DoeProjectSerializer.Save(Project());
        byte[] file = DoeProjectContainer.Write(json, ["line 1"], "u", "1.0", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var read = DoeProjectContainer.Read(file);
        Assert.Equal(ContainerIntegrityStatus.Verified, read.Status);
        Assert.Equal(json, read.ProjectJson);

        // Rewrite project.json inside the zip, leaving the manifest's hash as it was.
        using var ms = new MemoryStream();
        // The bytes are copied into a growable MemoryStream because ZipArchive's Update mode needs
        // a stream it can read, write and seek.
        ms.Write(file);
        // leaveOpen keeps the stream usable after the archive is disposed. Disposing writes the
        // zip's directory, so ToArray is only called once the block has ended.
        using (var zip = new System.IO.Compression.ZipArchive(ms, System.IO.Compression.ZipArchiveMode.Update, leaveOpen: true))
        {
            var entry = zip.Entries.Single(e => e.FullName.EndsWith("project.json"));
            using var w = new StreamWriter(entry.Open());
            // Truncate first so that none of the old entry's bytes are left behind the new text.
            w.BaseStream.SetLength(0);
            w.Write(json.Replace("Temp", "Tmpx"));
        }
        var tampered = DoeProjectContainer.Read(ms.ToArray());
        Assert.Equal(ContainerIntegrityStatus.Corrupt, tampered.Status);
        Assert.NotEmpty(tampered.ChangedEntries);
    }

    [Fact]
    public void Audit_verify_accepts_a_chain_and_reports_a_break()
    {
        var ok = new[]
        {
            new AuditEntry("t1", "u", "edit", "", "-", "h1"),
            new AuditEntry("t2", "u", "edit", "", "h1", "h2"),
        };
        Assert.True(AuditVerifier.Verify(ok, "h2").IsValid);
        // The second entry's BeforeHash no longer matches the first entry's AfterHash "h1". The
        // test expects the break at Index 2.
        var broken = new[] { ok[0], ok[1] with { BeforeHash = "hx" } };
        var result = AuditVerifier.Verify(broken, "h2");
        Assert.False(result.IsValid);
        Assert.Equal(AuditIssueKind.BrokenChain, result.Issues.Single().Kind);
        Assert.Equal(2, result.Issues.Single().Index);
    }

    [Fact]
    public void Undo_returns_the_earlier_state_and_redo_the_later()
    {
        var history = new ProjectHistory();
        history.Record("{a}", "edit");
        // Undo is given the current state "{b}" and hands back the recorded "{a}". The current
        // state becomes available to Redo.
        Assert.Equal("{a}", history.Undo("{b}")!.Json);
        Assert.True(history.CanRedo);
        Assert.Equal("{b}", history.Redo("{a}")!.Json);
        Assert.False(history.CanRedo);
    }

    [Fact]
    public void Staleness_follows_the_input_fingerprint()
    {
        string inputs = "x=1";
        var tracker = new StalenessTracker();
        // The fingerprint lambda captures the local variable, so reassigning it below changes what
        // the tracker compares without registering again.
        tracker.Register(ResultKind.ModelFit, () => true, () => inputs);
        tracker.MarkComputed(ResultKind.ModelFit);
        Assert.False(tracker.IsStale(ResultKind.ModelFit));
        inputs = "x=2";
        Assert.True(tracker.IsStale(ResultKind.ModelFit));
        Assert.Equal([ResultKind.ModelFit], tracker.StaleKinds());
    }
}
