namespace Dortetro.DataTable.Tidy.Migration;

/// <summary>The role one source column of a wide table takes in a <see cref="TidyMigrationPlan"/>.</summary>
public sealed class TidyRoleAssignment
{
    public string SourceColumn { get; init; } = string.Empty;
    public WideColumnRole Role { get; init; }

    /// <summary>Name the column's factor or response carries in the tidy store.</summary>
    public string EffectiveName => SourceColumn;
}
