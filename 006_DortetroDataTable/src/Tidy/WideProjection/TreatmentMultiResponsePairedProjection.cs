/*
 * Lays out a store in which each observation has a subject and the treatment as its only factor,
 * giving one row per distinct subject and treatment pair. Build gathers those pairs, sorted by
 * subject and then treatment, along with response names and each response's maximum replicate. It
 * returns a view whose cell closure queries the store by response, treatment and subject on each
 * read. ApplyCellEdit rebuilds the view and reads the subject and treatment back from columns 0
 * and 1. It parses the replicate from the header, then updates, removes or adds the matching
 * observation.
 */
namespace Dortetro.DataTable.Tidy.WideProjection;

using System.Globalization;
using Dortetro.DataTable.Enums;

/// <summary>
/// Paired-design layout: one row per (subject, treatment) pair, columns split into three
/// groups — <c>Subject</c>, the treatment factor, and one column per response replicate.
/// Response columns always carry a <c>_1</c>/<c>_2</c>/... replicate suffix, up to the
/// maximum replicate observed for that response.
/// <para>
/// The subject and factor columns have no super-header, while each response column carries
/// the response name as super-header and e.g. <c>alpha_1</c>/<c>alpha_2</c> as header.
/// </para>
/// <para>Requires every observation to carry a non-null <c>Subject</c>.</para>
/// </summary>
public sealed class TreatmentMultiResponsePairedProjection : IWideProjection
{
    /// <summary>
    /// Treatment factor name; it is the header of column 1 and the only factor put into every
    /// query.
    /// </summary>
    private readonly string _treatmentFactor;

    public TreatmentMultiResponsePairedProjection(string treatmentFactorName = "treatment")
    {
        _treatmentFactor = treatmentFactorName;
    }

    public string DisplayName => "Treatment × Response (paired)";

    /// <summary>
    /// Refuses an empty store, any observation with a factor set other than the treatment alone,
    /// and any observation without a subject. At least two distinct responses are also required.
    /// </summary>
    public bool CanProject(TidyDataStore data)
    {
        if (data.Count == 0) return false;
        var responses = new HashSet<string>(StringComparer.Ordinal);
        foreach (var obs in data.Observations)
        {
            if (!obs.Factors.TryGetValue(_treatmentFactor, out _)) return false;
            if (obs.Factors.Count != 1) return false;
            if (obs.Subject is null) return false;
            responses.Add(obs.ResponseName);
        }
        return responses.Count >= 2;
    }

    public WideView Build(TidyDataStore data)
    {
        // Preserve insertion order of responses for column order rather than a
        // (response, rep) sort — analysts tend to think in rows not columns, but
        // their data entry sequence determines what rep "1" is.
        var subjectPairs = new SortedSet<(string Subject, string Treatment)>();
        var responseNamesInOrder = new List<string>();
        var responseNameSeen = new HashSet<string>(StringComparer.Ordinal);
        var maxReplicateFor = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var obs in data.Observations)
        {
            // Observations lacking the treatment or a subject are skipped, so they add no row,
            // response or replicate count.
            if (!obs.Factors.TryGetValue(_treatmentFactor, out var txVal) || obs.Subject is null) continue;
            subjectPairs.Add((obs.Subject, txVal));
            if (responseNameSeen.Add(obs.ResponseName)) responseNamesInOrder.Add(obs.ResponseName);

            int repeat = obs.Replicate ?? 1;
            if (!maxReplicateFor.TryGetValue(obs.ResponseName, out int current) || repeat > current)
                maxReplicateFor[obs.ResponseName] = repeat;
        }

        // The tuple's default ordering sorts rows by subject first, then by treatment, using the
        // default string comparison.
        var rowList = subjectPairs.ToList();
        var columns = new List<WideColumn>
        {
            new() { Header = "Subject", DataType = ColumnDataTypes.Categorical, IsEditable = false, Role = "subject" },
            new() { Header = _treatmentFactor, DataType = ColumnDataTypes.Categorical, IsEditable = false, Role = "factor" },
        };
        // Two placeholders keep address indexes aligned with the Subject and treatment columns.
        var colAddresses = new List<(string T, int Rep)> { (string.Empty, 0), (string.Empty, 0) };

        foreach (var responseName in responseNamesInOrder)
        {
            int maxRep = maxReplicateFor[responseName];
            for (int rep = 1; rep <= maxRep; rep++)
            {
                // Always suffixed, even for a single replicate, which matches the header parsing
                // in ApplyCellEdit.
                var header = $"{responseName}_{rep}";
                columns.Add(new WideColumn
                {
                    Header = header,
                    SuperHeader = responseName,
                    DataType = ColumnDataTypes.Numerical,
                    IsEditable = true,
                    Role = "response",
                });
                colAddresses.Add((responseName, rep));
            }
        }

        WideCell Factory(int row, int col)
        {
            if (row < 0 || row >= rowList.Count) return WideCell.Empty;
            var (subject, treatment) = rowList[row];

            if (col == 0) return new WideCell { Value = subject };
            if (col == 1) return new WideCell { Value = treatment };
            if (col >= colAddresses.Count) return WideCell.Empty;

            var (response, rep) = colAddresses[col];
            var factors = new Dictionary<string, string>(StringComparer.Ordinal) { [_treatmentFactor] = treatment };
            // The subject narrows the query to one pairing. Example: row (S2, A) with column
            // alpha_2 shows S2's treatment-A alpha observation with replicate 2.
            var matches = data.Query(response, factors, subject);

            TidyObservation? match = matches.FirstOrDefault(o => o.Replicate == rep);
            if (match is null && rep == 1)
                match = matches.FirstOrDefault(o => o.Replicate is null);

            if (match is null) return WideCell.Empty;
            return new WideCell { Value = match.NumericValue, BackingObservationId = match.ObservationId };
        }

        return new WideView(columns, rowList.Count, Factory);
    }

    public bool ApplyCellEdit(TidyDataStore data, int row, int col, object? newValue)
    {
        // Columns 0 and 1 hold the row's identity and cannot be edited.
        if (col <= 1) return false;

        var view = Build(data);
        if (row < 0 || row >= view.RowCount) return false;
        if (col >= view.Columns.Count) return false;

        // Both are read from the rebuilt view, so the row index refers to the pair at that
        // position in the store as it is now.
        var subject = view.GetCell(row, 0).Value as string;
        var treatment = view.GetCell(row, 1).Value as string;
        if (subject is null || treatment is null) return false;

        var targetCol = view.Columns[col];
        var response = targetCol.SuperHeader ?? targetCol.Header;
        int repeat;
        // Example: header alpha_2 under super-header alpha gives replicate 2; a header too short
        // to hold a suffix, or a suffix that is not an integer, falls back to 1.
        if (!int.TryParse(targetCol.Header.Length > response.Length + 1 ? targetCol.Header.Substring(response.Length + 1) : "1", NumberStyles.Integer, CultureInfo.InvariantCulture, out repeat))
            repeat = 1;

        var factors = new Dictionary<string, string>(StringComparer.Ordinal) { [_treatmentFactor] = treatment };
        var matches = data.Query(response, factors, subject);
        var match = matches.FirstOrDefault(o => o.Replicate == repeat);
        if (match is null && repeat == 1)
            match = matches.FirstOrDefault(o => o.Replicate is null);

        // Null, blank, NaN or unparseable input becomes null, which turns an edit of an existing
        // cell into a delete.
        var parsed = ParseHelpers.ParseNumeric(newValue);

        if (match is not null)
        {
            if (parsed is null) return data.RemoveObservation(match.ObservationId);
            return data.UpdateNumericValue(match.ObservationId, parsed);
        }

        // An empty entry on an empty cell has nothing to store and is reported as success.
        if (parsed is null) return true;
        // The new observation keeps the row's subject and treatment, so it falls into the same row
        // on the next Build.
        data.AddObservation(response, factors, numericValue: parsed, subject: subject, replicate: repeat);
        return true;
    }
}
