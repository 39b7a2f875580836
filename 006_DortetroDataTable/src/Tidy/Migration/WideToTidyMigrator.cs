/*
 * Turns a wide store into a tidy store in which each row and each response column with a usable
 * numeric value become one observation. That observation carries the row's factor labels, subject
 * label and replicate number. Only the first Subject and first Replicate assignments in the plan
 * are used, and other roles are ignored. The replicate number comes from the replicate column when
 * it parses as an integer, or else from a running count per response, factor labels and subject.
 */
using Dortetro.DataTable.Arrow;

namespace Dortetro.DataTable.Tidy.Migration;

public static class WideToTidyMigrator
{
    public static TidyDataStore Migrate(
        ArrowDataTableStore source,
        TidyMigrationPlan plan)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(plan);

        var target = new TidyDataStore();

        var factors = plan.Assignments.Where(a => a.Role == WideColumnRole.Factor).ToList();
        var responses = plan.Assignments.Where(a => a.Role == WideColumnRole.Response).ToList();
        var subject = plan.Assignments.FirstOrDefault(a => a.Role == WideColumnRole.Subject);
        var replicate = plan.Assignments.FirstOrDefault(a => a.Role == WideColumnRole.Replicate);

        // Each read is bounds-checked against its own column, so a column shorter than RowCount
        // yields missing cells for the extra rows.
        int n = source.RowCount;
        // Without a replicate value, derive replicate index by counting observations per
        // (response, factor combination). Track per-key counters.
        var replicateCounter = new Dictionary<string, int>(StringComparer.Ordinal);

        for (int i = 0; i < n; i++)
        {
            // Pull this row's factor values (boxed strings — these are categorical columns).
            var factorValues = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var f in factors)
            {
                var s = ReadCellAsString(source, f.SourceColumn, i);
                // Missing factor cells are left out, so a row with such a cell has fewer keys and
                // a different address key.
                if (s is not null) factorValues[f.EffectiveName] = s;
            }

            var subjectValue = subject is null ? null : ReadCellAsString(source, subject.SourceColumn, i);

            int? replicateValue = null;
            if (replicate is not null)
            {
                var raw = ReadCellAsString(source, replicate.SourceColumn, i);
                // When the replicate cell is missing or not an integer, this row falls back to the
                // counter.
                if (raw is not null && int.TryParse(raw, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out var rv))
                    replicateValue = rv;
            }

            foreach (var r in responses)
            {
                var value = ReadCellAsDouble(source, r.SourceColumn, i);
                // A missing response value adds no observation and does not advance the counter.
                if (value is null) continue;

                int replicateForThisRow;
                if (replicateValue.HasValue) replicateForThisRow = replicateValue.Value;
                else
                {
                    // Example: two rows with response Weight, Dose=10 and subject A get 1 and then
                    // 2, while Dose=20 starts again at 1.
                    var key = AddressKey(r.EffectiveName, factorValues, subjectValue);
                    replicateCounter.TryGetValue(key, out var prev);
                    replicateForThisRow = prev + 1;
                    replicateCounter[key] = replicateForThisRow;
                }

                // Each observation gets its own copy of the row's factor map, or null when the row
                // has no factor labels.
                target.AddObservation(
                    responseName: r.EffectiveName,
                    factors: factorValues.Count > 0 ? new Dictionary<string, string?>(factorValues, StringComparer.Ordinal) : null,
                    numericValue: value.Value,
                    subject: subjectValue,
                    replicate: replicateForThisRow <= 1 && !replicateValue.HasValue ? null : replicateForThisRow);
            }
        }
        return target;
    }

    /// <summary>
    /// Format a cell as an invariant-culture string for use as a categorical
    /// factor or subject label. Returns null for unset cells so the
    /// <see cref="TidyDataStore"/> falls back to its "missing label" sentinel.
    /// </summary>
    private static string? ReadCellAsString(ArrowDataTableStore source, string columnName, int row)
    {
        var col = source.GetColumn(columnName);
        if (col is null) return null;
        if (row < 0 || row >= col.Count) return null;

        object? boxed = col.GetBoxed(row);
        if (boxed is null || boxed is DBNull) return null;

        // The "R" format writes 5.0 as "5", so integer-coded labels match their text form.
        if (boxed is double d)
        {
            // Doubles acting as categorical labels (e.g. an integer-coded "Dose"
            // column) need to round-trip without trailing ".0".
            if (double.IsNaN(d)) return null;
            return d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        var s = boxed.ToString();
        // Empty text counts as missing, like null and DBNull.
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private static double? ReadCellAsDouble(ArrowDataTableStore source, string columnName, int row)
    {
        var col = source.GetColumn(columnName);
        if (col is null) return null;
        if (row < 0 || row >= col.Count) return null;

        // Fast paths for the numeric column types we know about.
        if (col is NumericColumn numeric)
        {
            var v = numeric[row];
            // NaN in a numeric column is treated as a missing value.
            return double.IsNaN(v) ? null : v;
        }

        var boxed = col.GetBoxed(row);
        if (boxed is null || boxed is DBNull) return null;
        if (boxed is double d) return double.IsNaN(d) ? null : d;

        var text = boxed.ToString();
        if (string.IsNullOrEmpty(text)) return null;
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed))
            return null;
        // Text such as "NaN" parses successfully but is still dropped as missing.
        return double.IsNaN(parsed) ? null : parsed;
    }

    private static string AddressKey(
        string response,
        IDictionary<string, string?> factors,
        string? subject)
    {
        // Sorting by key makes the key independent of dictionary order.
        var factorPart = string.Join(
            "|",
            factors.OrderBy(k => k.Key, StringComparer.Ordinal)
                   .Select(k => k.Key + "=" + k.Value));
        // Joined with the ASCII unit separator, and a null subject becomes an empty segment.
        return response + "\u001F" + factorPart + "\u001F" + subject;
    }
}
