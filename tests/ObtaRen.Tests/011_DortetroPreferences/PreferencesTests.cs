using Dortetro.Output.Options;
using Dortetro.Preferences;
using Dortetro.Preferences.Migration;
using Xunit;

namespace ObtaRen.Tests.Preferences;

/// <summary>
/// The services find their folders through APPDATA / LOCALAPPDATA, so each test points those at a
/// temp folder and restores them afterwards; the collection runs alone, as the variables are
/// process-wide.
/// </summary>
[CollectionDefinition(nameof(PreferencesTests), DisableParallelization = true)]
[Collection(nameof(PreferencesTests))]
public class PreferencesTests
{
    private static void WithAppData(Action<string> body)
    {
        // A fresh folder per test keeps one run's files from leaking into another.
        string root = Path.Combine(Path.GetTempPath(), "obtaren-prefs-" + Guid.NewGuid().ToString("N"));
        // The old values, null included, are restored in the finally block. Setting null removes
        // the variable again.
        string? oldRoaming = Environment.GetEnvironmentVariable("APPDATA");
        string? oldLocal = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        Directory.CreateDirectory(Path.Combine(root, "roaming"));
        Directory.CreateDirectory(Path.Combine(root, "local"));
        Environment.SetEnvironmentVariable("APPDATA", Path.Combine(root, "roaming"));
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Path.Combine(root, "local"));
        try { body(root); }
        finally
        {
            Environment.SetEnvironmentVariable("APPDATA", oldRoaming);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", oldLocal);
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void Preferences_save_reload_and_restore_from_backup()
    {
        WithAppData(root =>
        {
            string file = Path.Combine(root, "roaming", "Dortetro", "preferences.json");
            var first = new PreferencesService();
            // Constructing the service alone writes the file on first run.
            Assert.True(File.Exists(file));
            Assert.Equal(OutputDepth.Medium, first.Current.DefaultOutputDepth);

            first.Current.DecimalPlaces = 2;
            first.Current.OutputDefaults["DoughnutPlot"] = new PieChartOutputOptions { HoleSize = 0.4 };
            Assert.True(first.Save().Success);

            var second = new PreferencesService();
            Assert.Equal(2, second.Current.DecimalPlaces);
            // The concrete options type survives the round trip through the file.
            var pie = Assert.IsType<PieChartOutputOptions>(second.Current.OutputDefaults["DoughnutPlot"]);
            Assert.Equal(0.4, pie.HoleSize);

            // The backup holds the file as it was before the last save: the first-run defaults.
            File.Delete(file);
            Assert.Equal(4, new PreferencesService().Current.DecimalPlaces);

            File.WriteAllText(file, "{ not json");
            // A file that will not parse falls back to the backup in the same way.
            Assert.Equal(4, new PreferencesService().Current.DecimalPlaces);
        });
    }

    [Fact]
    public void Legacy_AnaGraph_folder_is_copied_once_and_marked()
    {
        WithAppData(root =>
        {
            string legacy = Path.Combine(root, "local", "AnaGraph", "sub");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "ToolUsage.json"), "{}");

            var results = AppDataMigrator.EnsureMigrated();

            // One result per data folder. Only the one with a legacy AnaGraph folder reports
            // Migrated.
            Assert.Equal(new[] { AppDataMigrationOutcome.Migrated, AppDataMigrationOutcome.FreshInstall }, results.Select(r => r.Outcome));
            Assert.True(File.Exists(Path.Combine(root, "local", "Dortetro", "sub", "ToolUsage.json")));
            // The legacy folder is copied, not moved, so it is still there.
            Assert.True(Directory.Exists(legacy));
            // The second run finds the mark left by the first and copies nothing.
            Assert.Equal(AppDataMigrationOutcome.AlreadyMigrated, AppDataMigrator.EnsureMigrated()[0].Outcome);
        });
    }
}
