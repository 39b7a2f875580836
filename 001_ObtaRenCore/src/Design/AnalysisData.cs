using ObtaRen.Core.Simulation;

namespace ObtaRen.Core.Design;

/// <summary>
/// The data an evaluation fits: the runs left after the excluded ones are taken out, with their
/// design rows and responses, and the full response table of every run for the report.
/// </summary>
/// <param name="Design">The design rows of the analysed runs.</param>
/// <param name="Data">The responses of the analysed runs, row for row with <paramref name="Design"/>.</param>
/// <param name="FullData">The responses of every run of the design, excluded ones included.</param>
/// <param name="Rows">The index in the full design of each analysed run.</param>
public sealed record AnalysisData(DesignMatrix Design, SimulatedData Data, SimulatedData FullData, IReadOnlyList<int> Rows)
{
    /// <summary>Takes the excluded runs out of <paramref name="design"/> and <paramref name="fullData"/>.</summary>
    public static AnalysisData From(DesignMatrix design, SimulatedData fullData, Func<int, bool> isExcluded)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(fullData);
        if (fullData.Values.GetLength(0) != design.RunCount)
            throw new ArgumentException("The response table needs one row per design run.", nameof(fullData));

        var rows = Enumerable.Range(0, design.RunCount).Where(i => !isExcluded(i)).ToList();
        var coded = new double[rows.Count, design.FactorCount];
        var values = new double[rows.Count, fullData.ResponseNames.Count];
        for (int r = 0; r < rows.Count; r++)
        {
            for (int f = 0; f < design.FactorCount; f++) coded[r, f] = design.Coded[rows[r], f];
            for (int k = 0; k < fullData.ResponseNames.Count; k++) values[r, k] = fullData.Values[rows[r], k];
        }
        var kept = new DesignMatrix(design.Factors, coded, rows.Select(i => design.RunKinds[i]).ToList(),
            design.RunAddedAt is { } added ? rows.Select(i => added[i]).ToList() : null);
        return new AnalysisData(kept, new SimulatedData(fullData.ResponseNames, values), fullData, rows);
    }
}
