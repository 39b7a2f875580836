/*
 * Proposes a role for each column from its name and data type alone, and returns the assignments
 * in input column order. At most one subject column is picked: the first categorical column whose
 * name matches a subject keyword, or else the first matching column of any type. Every other
 * column becomes a replicate if its name matches a replicate keyword, a factor if it is
 * categorical, and a response otherwise.
 */
using Dortetro.DataTable.Enums;

namespace Dortetro.DataTable.Tidy.Migration;

public static class WideSchemaHeuristic
{
    public static TidyMigrationPlan Suggest(IReadOnlyList<Column> columns)
    {
        ArgumentNullException.ThrowIfNull(columns);
        string? subject = null;
        foreach (var c in columns)
        {
            if (!IsSubjectName(c.Name))
                continue;
            // A categorical match ends the search at once, while a non-categorical match is only a
            // fallback that a later categorical match replaces.
            if (c.DataType == ColumnDataTypes.Categorical) { subject = c.Name; break; }
            if (subject is null) subject = c.Name;
        }

        var rows = new List<TidyRoleAssignment>(columns.Count);
        foreach (var c in columns)
        {
            WideColumnRole role;
            // Matched by name, so a later column with the same name as the subject is also marked
            // Subject.
            if (c.Name == subject) role = WideColumnRole.Subject;
            else if (IsReplicateName(c.Name)) role = WideColumnRole.Replicate;
            else if (c.DataType == ColumnDataTypes.Categorical) role = WideColumnRole.Factor;
            else role = WideColumnRole.Response;
            rows.Add(new TidyRoleAssignment { SourceColumn = c.Name, Role = role });
        }
        return new TidyMigrationPlan { Assignments = rows };
    }

    private static readonly HashSet<string> SubjectKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "subject", "subjects", "id", "ids", "animal", "animals", "participant", "participants",
        "patient", "patients", "proband", "probanden", "person", "personen", "case", "cases", "sample", "samples",
    };

    private static readonly HashSet<string> ReplicateKeywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "replicate", "replicates", "rep", "reps", "wiederholung", "wiederholungen", "technicalreplicate", "techrep",
    };

    private static bool IsSubjectName(string columnName) => MatchesKeyword(columnName, SubjectKeywords);
    private static bool IsReplicateName(string columnName) => MatchesKeyword(columnName, ReplicateKeywords);

    private static bool MatchesKeyword(string columnName, HashSet<string> keywords)
    {
        if (string.IsNullOrEmpty(columnName)) return false;
        if (keywords.Contains(columnName)) return true;
        // Substring test on the lowercased name against the all-lowercase keywords: 'PatientID'
        // matches 'patient', and any name containing 'id' or 'rep' matches too.
        var lower = columnName.ToLowerInvariant();
        foreach (var k in keywords)
            if (lower.Contains(k)) return true;
        return false;
    }

    /// <summary>
    /// Column metadata the heuristic consumes. Decouples it from any
    /// arrow/source-specific column type and makes the rules unit-testable.
    /// </summary>
    public sealed record Column(string Name, ColumnDataTypes DataType);
}
