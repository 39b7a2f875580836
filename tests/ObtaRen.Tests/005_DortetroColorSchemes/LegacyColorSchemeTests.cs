using Dortetro.ColorSchemes;
using Xunit;

namespace ObtaRen.Tests.ColorSchemes;

/// <summary>
/// Parallel runs are off because the test changes the process-wide APPDATA variable, which other
/// tests would otherwise see.
/// </summary>
[CollectionDefinition(nameof(LegacyColorSchemeTests), DisableParallelization = true)]
public class LegacyColorSchemeCollection { }

/// <summary>ColorSchemeStorage keeps its file under %APPDATA%, which is pointed at a temp folder here.</summary>
[Collection(nameof(LegacyColorSchemeTests))]
public class LegacyColorSchemeTests
{
    [Fact]
    public void Exchanged_scheme_imports_as_a_custom_copy_that_is_saved_and_reloaded()
    {
        var saved = Environment.GetEnvironmentVariable("APPDATA");
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Set before any repository is built, so both the saving and the reloading repository put
        // their file under the temp folder.
        Environment.SetEnvironmentVariable("APPDATA", dir);
        try
        {
            var repo = new ColorSchemeRepository(BuiltInColorSchemes.All);
            var text = ColorSchemeExchange.SerializeOne(new ColorSchemeDefinition
            {
                Id = "default", Name = "Mine", PaneHex = "#FF102030", SeriesHex = new() { "#FFAA0000" },
            });
            var imported = ColorSchemeExchange.DeserializeOneOrMany(text);
            Assert.Single(imported);

            repo.UpsertCustom(imported[0]); // the id is a built-in's: ignored
            Assert.Empty(repo.Custom);
            var copy = repo.ImportAsCustomCopy(imported[0]);
            repo.UpsertCustom(copy);
            repo.Save();

            // A new repository reads from disk, so this proves Save kept the copy.
            var reloaded = new ColorSchemeRepository(BuiltInColorSchemes.All).GetById(copy.Id);
            Assert.Equal("Mine (Imported)", reloaded.Name);
            Assert.Equal("#FF102030", reloaded.PaneHex);
            Assert.Equal(new[] { "#FFAA0000" }, reloaded.SeriesHex);
        }
        finally
        {
            // Restored before the folder goes, so nothing afterwards resolves APPDATA to the
            // removed folder.
            Environment.SetEnvironmentVariable("APPDATA", saved);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Exchange_reads_arrays_and_turns_bad_text_into_an_empty_list()
    {
        var many = ColorSchemeExchange.SerializeMany(BuiltInColorSchemes.All);
        Assert.Equal(BuiltInColorSchemes.All.Select(s => s.Id), ColorSchemeExchange.DeserializeOneOrMany(many).Select(s => s.Id));
        Assert.Empty(ColorSchemeExchange.DeserializeOneOrMany("{ not json"));
        // The literal null also gives an empty list, not a null result.
        Assert.Empty(ColorSchemeExchange.DeserializeOneOrMany("null"));
    }
}
