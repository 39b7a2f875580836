namespace Dortetro.Preferences.Migration;

public enum AppDataMigrationOutcome
{
    FreshInstall,    // no legacy folder; nothing to do
    AlreadyMigrated, // marker file present from a previous run
    MarkerAdded,     // x.2-H1 — pre-existing Dortetro folder gets the marker so it's cheap on next boot
    Migrated,        // legacy folder copied to Dortetro folder
    /// <summary>
    /// Rollback is best-effort, so a folder that could not be deleted can remain behind.
    /// </summary>
    Failed,          // migration failed; a partially copied Dortetro folder is rolled back
}
