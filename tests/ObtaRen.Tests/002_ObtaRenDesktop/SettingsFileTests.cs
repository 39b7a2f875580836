using System.IO;
using System.Text.Json.Nodes;
using ObtaRen.Desktop.ViewModels;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>
/// settings.json is shared by the user settings, the auto-save preferences and the app settings;
/// a save of one must keep the others' fields.
/// </summary>
[Collection("AutoSaveSettings")]
public class SettingsFileTests
{
    [Fact]
    public void AutoSaveSave_KeepsTheOtherSettingsInTheFile()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "settings.json");
        // These fields belong to the other owners, including a nested object, and a save of the
        // auto-save fields must leave them alone.
        File.WriteAllText(path,
            """{ "RecentFiles": ["C:\\p\\a.doeprj"], "Language": "Tr", "Telemetry": { "Crashes": { "Enabled": true, "ConsentPrompted": true } } }""");
        AutoSaveSettings.PathOverride = path;
        try
        {
            // This saves auto-save as off at seven minutes.
            AutoSaveSettings.Save(false, 7);

            var root = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            Assert.Equal("C:\\p\\a.doeprj", (string?)root["RecentFiles"]![0]);
            Assert.Equal("Tr", (string?)root["Language"]);
            Assert.True((bool)root["Telemetry"]!["Crashes"]!["ConsentPrompted"]!);
            Assert.Equal((false, 7), AutoSaveSettings.Load());
        }
        finally
        {
            // PathOverride is static; the AutoSaveSettings collection keeps tests that set it from
            // running together.
            AutoSaveSettings.PathOverride = null;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AutoSaveLoad_ClampsTheIntervalAndDefaultsWhenTheFileIsMissing()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "settings.json");
        AutoSaveSettings.PathOverride = path;
        try
        {
            // A missing file gives the defaults: enabled, every two minutes.
            Assert.Equal((true, 2), AutoSaveSettings.Load());
            AutoSaveSettings.Save(true, 500);
            // An interval of 500 minutes is clamped to the maximum of 120.
            Assert.Equal((true, 120), AutoSaveSettings.Load());
        }
        finally
        {
            AutoSaveSettings.PathOverride = null;
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AutoSave_WhenTheSettingsFileLacksItsFields_IsEnabledAtTwoMinutes()
    {
        // The settings file as the first start leaves it, without the auto-save fields.
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "settings.json");
        File.WriteAllText(path, """{ "Language": "En" }""");
        AutoSaveSettings.PathOverride = path;
        try
        {
            // The view model reads the settings when it is constructed, so the override must be
            // set first.
            var vm = new DesignBuilderViewModel();
            Assert.Equal((true, 2), (vm.AutoSaveEnabled, vm.AutoSaveIntervalMinutes));
        }
        finally
        {
            AutoSaveSettings.PathOverride = null;
            Directory.Delete(dir, true);
        }
    }
}
