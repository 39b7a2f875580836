using System.IO.Compression;
using ObtaRen.Desktop.Errors;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>The error log and the support package (J56, J58), both in temp folders.</summary>
public class PeripheryErrorsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("errors-").FullName;
    private string Logs => Path.Combine(_root, "Logs");
    private string Support => Path.Combine(_root, "Support");

    public PeripheryErrorsTests()
    {
        // Both writers are redirected before any test writes, so nothing reaches the default log
        // or support folders.
        ErrorLog.OverrideDirectoryForTests(Logs);
        SupportReport.OverrideDirectoryForTests(Support);
    }

    public void Dispose()
    {
        // The overrides are static, so null restores the defaults for later tests.
        ErrorLog.OverrideDirectoryForTests(null);
        SupportReport.OverrideDirectoryForTests(null);
        SupportReport.LauncherOverride = null;
        Directory.Delete(_root, recursive: true);
    }

    private static Exception Thrown()
    {
        // Throwing and catching gives the exception a stack trace and an inner exception for the
        // logged chain.
        try { throw new InvalidOperationException("outer", new FormatException("inner")); }
        catch (Exception e) { return e; }
    }

    [Fact]
    public void Log_appends_the_exception_chain_and_rolls_a_full_day_file()
    {
        string path = ErrorLog.Write(ErrorChannel.UiThread, Thrown())!;
        string text = File.ReadAllText(path);
        Assert.Contains("| UI-Thread ===", text);
        Assert.Contains("System.InvalidOperationException: outer", text);
        Assert.Contains("--- InnerException ---", text);
        Assert.Contains("  System.FormatException: inner", text);

        // A day file of exactly 512 KiB is renamed before the next entry, which starts a new one.
        File.WriteAllBytes(path, new byte[512 * 1024]);
        // The same path comes back: the full file is renamed, and the new entry starts a fresh
        // file under the day's name.
        Assert.Equal(path, ErrorLog.Write(ErrorChannel.Process, Thrown()));
        // One file is the renamed full one and the other is the fresh one.
        Assert.Equal(2, Directory.GetFiles(Logs, "obtaren-*.log").Length);
        Assert.Contains("| AppDomain ===", File.ReadAllText(path));
        Assert.True(new FileInfo(path).Length < 512 * 1024);
    }

    [Fact]
    public void Support_package_holds_incident_logs_and_project_and_keeps_the_newest_five()
    {
        ErrorLog.Write(ErrorChannel.UiThread, Thrown());
        string project = Path.Combine(_root, "p.doeprj");
        File.WriteAllText(project, "{}");
        Directory.CreateDirectory(Support);
        // Five older packages plus the new one make six, so only the oldest one, old4, is removed.
        for (int i = 0; i < 5; i++)
        {
            string old = Path.Combine(Support, $"ObtaRen-Support-0-old{i}.zip");
            File.WriteAllText(old, "");
            // They are dated one to five days back, which makes old4 the oldest.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1 - i));
        }

        string zipPath = SupportReport.Create(new SupportReportRequest("incident text", project))!;

        using (var zip = ZipFile.OpenRead(zipPath))
        {
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("README.txt", names);
            Assert.Contains("system.txt", names);
            Assert.Contains("error.txt", names);
            Assert.Contains("projekt/p.doeprj", names);
            // Exactly one log file is packed.
            Assert.Single(names, n => n.StartsWith("logs/obtaren-", StringComparison.Ordinal));
        }
        var kept = Directory.GetFiles(Support, "ObtaRen-Support-*.zip");
        Assert.Equal(5, kept.Length);
        Assert.Contains(zipPath, kept);
        Assert.DoesNotContain(Path.Combine(Support, "ObtaRen-Support-0-old4.zip"), kept);
    }

    [Fact]
    public void Mail_drops_the_body_when_the_uri_gets_too_long_and_folder_opens_only_when_present()
    {
        string? launched = null;
        SupportReport.LauncherOverride = t => { launched = t; return true; };

        string shortUri = SupportReport.BuildMailtoUri("/tmp/p.zip");
        Assert.StartsWith("mailto:vertrieb@hersteller.example?subject=", shortUri);
        Assert.Contains("&body=", shortUri);
        // A path of 2000 characters makes the URI too long, so the body is left out.
        Assert.DoesNotContain("&body=", SupportReport.BuildMailtoUri("/" + new string('x', 2000) + ".zip"));

        // A folder that does not exist is never handed to the launcher.
        Assert.False(SupportReport.OpenFolder(Path.Combine(_root, "gone", "p.zip")));
        Assert.Null(launched);
        Assert.True(SupportReport.OpenFolder(Path.Combine(_root, "p.zip")));
        Assert.Equal(_root, launched);
    }
}
