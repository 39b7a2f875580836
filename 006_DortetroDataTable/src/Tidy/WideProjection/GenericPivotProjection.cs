/*
 * Pivots a tidy store of observations into a wide grid and writes single-cell edits back to it.
 * Build scans every observation once to collect factor names, whether any subject exists, response
 * names in first-seen order and each response's highest replicate. From these it derives one row
 * per distinct factor and subject combination and a fixed column list, and returns a view whose
 * cells come from a closure that queries the store on each read. ApplyCellEdit rebuilds the view
 * from the current store and resolves the target cell. It then updates, removes or adds an
 * observation, depending on whether a backing observation exists and whether the new value parses
 * as a number.
 */
namespace Dortetro.DataTable.Tidy.WideProjection;

using System.Globalization;
using Dortetro.DataTable.Enums;

/// <summary>
/// Fallback projection — pivots whatever factors an imported tidy dataset happens to carry.
/// <para><b>Columns.</b> One column per factor (in ordinal name order), then a fixed
/// <c>Subject</c> column if any row has a subject, then one column per
/// <c>(response, replicate)</c> pair, from replicate 1 up to the maximum observed for that
/// response. A response with a single replicate keeps its plain name as header.</para>
/// </summary>
public sealed class GenericPivotProjection : IWideProjection
{
    public string DisplayName => "Generic (all factor combinations)";

    /// <summary>
    /// Any store with at least one observation qualifies; an empty store is refused.
    /// </summary>
    public bool CanProject(TidyDataStore data) => data.Count > 0;

    public WideView Build(TidyDataStore data)
    {
        var factorNames = new SortedSet<string>(StringComparer.Ordinal);
        var responseNamesInOrder = new List<string>();
        var responseNameSeen = new HashSet<string>(StringComparer.Ordinal);
        // Highest replicate per response, with a null replicate counted as 1; it sets how many
        // value columns the response gets.
        var maxReplicateFor = new Dictionary<string, int>(StringComparer.Ordinal);
        bool anySubject = false;

        foreach (var obs in data.Observations)
        {
            foreach (var fk in obs.Factors.Keys) factorNames.Add(fk);
            if (obs.Subject is not null) anySubject = true;
            if (responseNameSeen.Add(obs.ResponseName)) responseNamesInOrder.Add(obs.ResponseName);

            // Example: alpha seen with replicates null and 3 ends at 3, giving alpha_1, alpha_2
            // and alpha_3, with alpha_2 left empty. If a response only has replicates of 0 or
            // below, its maximum stays below 1 and the column loop creates no column for it.
            int repeat = obs.Replicate ?? 1;
            if (!maxReplicateFor.TryGetValue(obs.ResponseName, out int current) || repeat > current)
                maxReplicateFor[obs.ResponseName] = repeat;
        }

        // Ordinal-sorted factor names; a factor's list index is also its grid column index, which
        // Factory and ApplyCellEdit both rely on.
        var factorList = factorNames.ToList();
        var rows = BuildRowAddresses(data, factorList, anySubject);

        // Columns.
        var columns = new List<WideColumn>();
        foreach (var f in factorList)
            columns.Add(new WideColumn { Header = f, DataType = ColumnDataTypes.Categorical, IsEditable = false, Role = "factor" });
        if (anySubject)
            columns.Add(new WideColumn { Header = "Subject", DataType = ColumnDataTypes.Categorical, IsEditable = false, Role = "subject" });

        // One column per (response, replicate) pair up to the maximum replicate observed.
        var valueColAddresses = new List<(string T, int Rep)>();
        foreach (var t in responseNamesInOrder)
        {
            int maxRep = maxReplicateFor[t];
            for (int rep = 1; rep <= maxRep; rep++)
            {
                // A single-replicate response keeps its plain header and no super-header;
                // ApplyCellEdit reads a missing super-header as replicate 1.
                var header = maxRep == 1 ? t : $"{t}_{rep}";
                var super = maxRep == 1 ? null : t;
                columns.Add(new WideColumn
                {
                    Header = header,
                    SuperHeader = super,
                    DataType = ColumnDataTypes.Numerical,
                    IsEditable = true,
                    Role = "response",
                });
                // Runs parallel to the value columns, so Factory maps a grid column back to its
                // response and replicate by subtracting the width of the leading factor and
                // subject columns.
                valueColAddresses.Add((t, rep));
            }
        }

        // Example: factors dose and site plus a subject column give an offset of 3, so grid column
        // 4 reads valueColAddresses[1].
        int valueColOffset = factorList.Count + (anySubject ? 1 : 0);
        int rowCount = rows.Count;

        // Called on every cell read and queries the store each time, so values track later store
        // changes, while the row and column layout stays as it was when Build ran.
        WideCell Factory(int row, int col)
        {
            if (row < 0 || row >= rowCount) return WideCell.Empty;
            var addr = rows[row];

            if (col < factorList.Count)
            {
                // A row built from observations that lack this factor shows an empty cell here.
                if (!addr.Factors.TryGetValue(factorList[col], out var v)) return WideCell.Empty;
                return new WideCell { Value = v };
            }
            if (anySubject && col == factorList.Count)
                return new WideCell { Value = addr.Subject };

            int valueIdx = col - valueColOffset;
            if (valueIdx < 0 || valueIdx >= valueColAddresses.Count) return WideCell.Empty;
            var (resp, rep) = valueColAddresses[valueIdx];

            // The query is narrowed by exactly the factors and subject the row was keyed on.
            var matches = data.Query(resp, addr.Factors, addr.Subject);

            // Match by explicit replicate number; fall back for null-replicate
            // (non-repeated-measures) observations paired with replicate 1.
            TidyObservation? match = matches.FirstOrDefault(o => o.Replicate == rep);
            if (match is null && rep == 1)
                match = matches.FirstOrDefault(o => o.Replicate is null);

            if (match is null) return WideCell.Empty;
            // BackingObservationId lets ApplyCellEdit update or delete this exact observation
            // without repeating the query.
            return new WideCell { Value = match.NumericValue, BackingObservationId = match.ObservationId };
        }

        return new WideView(columns, rowCount, Factory);
    }

    public bool ApplyCellEdit(TidyDataStore data, int row, int col, object? newValue)
    {
        // Rebuilding checks the grid indexes against the store as it is now; factor and subject
        // columns are refused as non-editable.
        var view = Build(data);
        if (row < 0 || row >= view.RowCount) return false;
        if (col < 0 || col >= view.Columns.Count) return false;
        if (!view.Columns[col].IsEditable) return false;

        var cell = view.GetCell(row, col);
        var parsed = ParseHelpers.ParseNumeric(newValue);

        // An existing observation is deleted when the entry is null, blank, NaN or unparseable,
        // and otherwise takes the new numeric value; the store's result is returned.
        if (cell.BackingObservationId is long id)
        {
            if (parsed is null) return data.RemoveObservation(id);
            return data.UpdateNumericValue(id, parsed);
        }

        // Grid cell is empty — only materialise an observation if there is a real
        // value to store.  A null or non-numeric entry is a no-op.
        if (parsed is null) return true;

        var newFactors = new Dictionary<string, string>(StringComparer.Ordinal);
        string? newSubject = null;
        // Factor columns come first, so index i in this list is also grid column i.
        var factorCols = view.Columns.Where(c => c.Role == "factor").Select(c => c.Header).ToList();

        for (int i = 0; i < factorCols.Count; i++)
        {
            // A factor missing from the row reads as null and is left out, so the new observation
            // carries exactly the factors that define this row.
            var cellVal = view.GetCell(row, i).Value as string;
            if (cellVal is not null) newFactors[factorCols[i]] = cellVal;
        }
        int subjectIdx = view.Columns.ToList().FindIndex(c => c.Role == "subject");
        if (subjectIdx >= 0) newSubject = view.GetCell(row, subjectIdx).Value as string;

        var targetCol = view.Columns[col];
        // Example: header alpha_3 with super-header alpha gives response alpha and replicate 3. A
        // plain header such as beta has no super-header, which gives response beta and replicate
        // 1.
        var targetResponse = targetCol.SuperHeader ?? targetCol.Header;
        int newRepeat = 1;
        if (targetCol.SuperHeader is not null && targetCol.Header.Length > targetResponse.Length + 1
            && int.TryParse(targetCol.Header.AsSpan(targetResponse.Length + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedRep))
            newRepeat = parsedRep;

        data.AddObservation(targetResponse, newFactors, numericValue: parsed, subject: newSubject, replicate: newRepeat);
        return true;
    }

    /// <summary>
    /// Collects one address per distinct combination of factor values and subject in first-seen
    /// order. It then sorts the addresses by key, so row order depends only on the values and not
    /// on the order of observations.
    /// </summary>
    private static List<RowAddress> BuildRowAddresses(TidyDataStore data, List<string> factorList, bool anySubject)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<RowAddress>();

        foreach (var obs in data.Observations)
        {
            var rowFactors = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in factorList)
                if (obs.Factors.TryGetValue(f, out var v)) rowFactors[f] = v;

            // When no observation has a subject, subjects are dropped from the key entirely.
            string? subject = anySubject ? obs.Subject : null;
            var key = BuildKey(rowFactors, subject);
            if (seen.Add(key))
                rows.Add(new RowAddress(rowFactors, subject, key));
        }

        rows.Sort((a, b) => StringComparer.Ordinal.Compare(a.Key, b.Key));
        return rows;
    }

    private static string BuildKey(IDictionary<string, string> factors, string? subject)
    {
        // Factors are joined in ordinal key order, so one combination always gives one string.
        // Example: dose=10 and site=A with subject S1 give dose=10|site=A||S1; without a subject
        // the key ends in ||.
        var parts = factors.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "=" + k.Value);
        return string.Join("|", parts) + "||" + (subject ?? string.Empty);
    }

    /// <summary>
    /// Row identity: the factor values and subject shared by every cell in the row, plus the key
    /// used to dedupe and sort rows.
    /// </summary>
    private sealed class RowAddress
    {
        public Dictionary<string, string> Factors { get; }
        public string? Subject { get; }
        public string Key { get; }
        public RowAddress(Dictionary<string, string> f, string? s, string k)
        { Factors = f; Subject = s; Key = k; }
    }
}
