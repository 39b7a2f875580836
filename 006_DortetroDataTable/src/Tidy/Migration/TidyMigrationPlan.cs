namespace Dortetro.DataTable.Tidy.Migration;

/// <summary>One role per source column; input of <see cref="WideToTidyMigrator.Migrate"/>.</summary>
public sealed class TidyMigrationPlan
{
    public IReadOnlyList<TidyRoleAssignment> Assignments { get; init; } = new List<TidyRoleAssignment>();
}
