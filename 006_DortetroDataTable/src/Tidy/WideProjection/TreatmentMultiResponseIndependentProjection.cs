/*
 * Lays out a store whose only factor is the treatment as one row per treatment value, with
 * response columns grouped by response and numbered by replicate. Build collects treatments in
 * ordinal order, responses in first-seen order and each response's highest replicate. It returns a
 * view whose cell closure queries the store by response and treatment on every read. ApplyCellEdit
 * rebuilds that view, recovers the response and replicate from the column headers and finds the
 * matching observation again. It then updates it, removes it, or adds a new one with no subject.
 */
namespace Dortetro.DataTable.Tidy.WideProjection;

using System.Globalization;
using Dortetro.DataTable.Enums;

/// <summary>
/// One row per treatment, one column group per response. Within each response,
/// replicates are numbered with the <c>_1</c>/<c>_2</c>/... suffix convention — see
/// the class-level doc in <see cref="TreatmentMultiResponsePairedProjection"/> for the
/// overall column layout.
/// <para>
/// Requires a <c>treatment</c> factor on every observation. Each (response, replicate)
/// combination is independent — observation <c>R1, treatment=A</c> does not imply an
/// <c>R2, treatment=A</c> partner. Use the paired projection if subjects link.
/// </para>
/// </summary>
public sealed class TreatmentMultiResponseIndependentProjection : IWideProjection
{
    /// <summary>
    /// Name of the single factor every observation must carry; it is also the header of column 0.
    /// </summary>
    private readonly string _treatmentFactor;

    public TreatmentMultiResponseIndependentProjection(string treatmentFactorName = "treatment")
    {
        _treatmentFactor = treatmentFactorName;
    }

    public string DisplayName => "Treatment × Response (independent reps)";

    public bool CanProject(TidyDataStore data)
    {
        var responses = new HashSet<string>(StringComparer.Ordinal);
        foreach (var obs in data.Observations)
        {
            // Every observation must have the treatment as its only factor and no subject, and at
            // least two distinct responses must appear, so an empty store is refused.
            if (!obs.Factors.TryGetValue(_treatmentFactor, out _)) return false;
            if (obs.Factors.Count != 1) return false;
            if (obs.Subject is not null) return false; // independent reps are not related
            responses.Add(obs.ResponseName);
        }
        return responses.Count >= 2;
    }

    public WideView Build(TidyDataStore data)
    {
        var treatmentSet = new SortedSet<string>(StringComparer.Ordinal);
        var responseNamesInOrder = new List<string>();
        var responseNameSeen = new HashSet<string>(StringComparer.Ordinal);
        var maxReplicateFor = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var obs in data.Observations)
        {
            // Observations without the treatment factor are skipped here and add no row, response
            // or replicate count.
            if (!obs.Factors.TryGetValue(_treatmentFactor, out var txVal)) continue;
            treatmentSet.Add(txVal);
            if (responseNameSeen.Add(obs.ResponseName)) responseNamesInOrder.Add(obs.ResponseName);

            // A null replicate counts as 1, so a response with only unnumbered observations still
            // gets one column, suffixed _1.
            int repeat = obs.Replicate ?? 1;
            if (!maxReplicateFor.TryGetValue(obs.ResponseName, out int current) || repeat > current)
                maxReplicateFor[obs.ResponseName] = repeat;
        }

        var treatmentList = treatmentSet.ToList();
        var columns = new List<WideColumn>
        {
            new() { Header = _treatmentFactor, DataType = ColumnDataTypes.Categorical, IsEditable = false, Role = "factor" },
        };
        // Placeholder for the treatment column, so each list index equals its grid column index.
        var colAddresses = new List<(string T, int Rep)> { (string.Empty, 0) };

        foreach (var responseName in responseNamesInOrder)
        {
            int maxRep = maxReplicateFor[responseName];
            for (int rep = 1; rep <= maxRep; rep++)
            {
                // The suffix is added even for a single replicate, so ApplyCellEdit can always
                // parse it back from the header.
                columns.Add(new WideColumn
                {
                    Header = $"{responseName}_{rep}",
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
            if (row < 0 || row >= treatmentList.Count) return WideCell.Empty;
            var treatment = treatmentList[row];

            // Column 0 always shows the treatment; every other column resolves to a response and
            // replicate address.
            if (col == 0) return new WideCell { Value = treatment };
            if (col < 0 || col >= colAddresses.Count) return WideCell.Empty;

            var (resp, rep) = colAddresses[col];
            var factors = new Dictionary<string, string>(StringComparer.Ordinal) { [_treatmentFactor] = treatment };
            // Only the response and treatment narrow the search; the replicates of one treatment
            // all come back and are told apart by replicate number.
            var matches = data.Query(resp, factors);
            var match = matches.FirstOrDefault(o => o.Replicate == rep);
            if (match is null && rep == 1)
                match = matches.FirstOrDefault(o => o.Replicate is null);

            if (match is null) return WideCell.Empty;
            return new WideCell { Value = match.NumericValue, BackingObservationId = match.ObservationId };
        }

        return new WideView(columns, treatmentList.Count, Factory);
    }

    public bool ApplyCellEdit(TidyDataStore data, int row, int col, object? newValue)
    {
        // Column 0 holds the row's treatment key and is never editable.
        if (col == 0) return false;

        var view = Build(data);
        if (row < 0 || row >= view.RowCount) return false;
        if (col >= view.Columns.Count) return false;

        var targetCol = view.Columns[col];
        var response = targetCol.SuperHeader ?? targetCol.Header;
        int repeat;
        // Example: header growth_2 with super-header growth gives the text 2 and so replicate 2. A
        // header no longer than the response name plus one character falls back to 1, and so does
        // a suffix that is not an integer.
        if (!int.TryParse(targetCol.Header.Length > response.Length + 1 ? targetCol.Header.Substring(response.Length + 1) : "1", NumberStyles.Integer, CultureInfo.InvariantCulture, out repeat))
            repeat = 1;
        var treatment = view.GetCell(row, 0).Value as string;
        if (treatment is null) return false;

        var factors = new Dictionary<string, string>(StringComparer.Ordinal) { [_treatmentFactor] = treatment };
        var matches = data.Query(response, factors);
        // The lookup repeats Build's rule, exact replicate first and then a null replicate for
        // replicate 1, so the edit reaches the observation the cell displays.
        var match = matches.FirstOrDefault(o => o.Replicate == repeat);
        if (match is null && repeat == 1)
            match = matches.FirstOrDefault(o => o.Replicate is null);

        var parsed = ParseNumeric(newValue);

        if (match is not null)
        {
            if (parsed is null) return data.RemoveObservation(match.ObservationId);
            return data.UpdateNumericValue(match.ObservationId, parsed);
        }

        // Clearing a cell that has no observation changes nothing and still reports success.
        if (parsed is null) return true;

        // The new observation records the parsed replicate explicitly, even when it is 1.
        data.AddObservation(response, factors, numericValue: parsed, subject: null, replicate: repeat);
        return true;
    }

    /// <summary>
    /// Gives the same results as ParseHelpers.ParseNumeric. Numeric primitives pass through except
    /// NaN, other values are formatted with the invariant culture and parsed as a float, and blank
    /// or unparseable text becomes null.
    /// </summary>
    private static double? ParseNumeric(object? value)
    {
        if (value is null) return null;
        if (value is double d1) return double.IsNaN(d1) ? null : d1;
        if (value is float f1) return float.IsNaN(f1) ? null : f1;
        if (value is int i) return i;
        if (value is long l) return l;
        var text = value is IFormattable formattable
            ? formattable.ToString(null, CultureInfo.InvariantCulture)
            : value.ToString();
        if (string.IsNullOrWhiteSpace(text)) return null;
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && !double.IsNaN(parsed)
            ? parsed
            : null;
    }
}
