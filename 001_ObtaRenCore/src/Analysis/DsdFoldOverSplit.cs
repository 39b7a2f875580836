namespace ObtaRen.Core.Analysis;

/// <summary>
/// Splits a (Definitive Screening) design into its <b>fold-over pairs</b> — rows
/// <c>i</c> and <c>j</c> with <c>X[i] = −X[j]</c> — and its <b>centre runs</b> (all
/// factors at <c>0</c>), the others (<see cref="UnpairedRuns"/>) being left out.
/// </summary>
/// <remarks>
/// The detection does not depend on the design's matrix layout — on the coded values alone.
/// </remarks>
public sealed class DsdFoldOverSplit
{
    private DsdFoldOverSplit(
        IReadOnlyList<FoldOverPair> pairs,
        IReadOnlyList<int> centreRuns,
        IReadOnlyList<int> unpairedRuns)
    {
        Pairs = pairs;
        CentreRuns = centreRuns;
        UnpairedRuns = unpairedRuns;
    }

    /// <summary>Fold-over pairs, in <b>row order</b> of their plus-run.</summary>
    public IReadOnlyList<FoldOverPair> Pairs { get; }

    /// <summary>Rows at the <b>centre</b> (all factors <c>0</c>).</summary>
    public IReadOnlyList<int> CentreRuns { get; }

    /// <summary>Runs left out: rows that are neither a centre run nor mirrored by another row.</summary>
    public IReadOnlyList<int> UnpairedRuns { get; }

    /// <summary>At least two pairs.</summary>
    public bool IsUsable => Pairs.Count >= 2;

    /// <summary>
    /// Detects the pairs among the rows of <paramref name="coded"/> (one row per run).
    /// A row mirrors another when the two rows sum to zero (within <paramref name="tolerance"/>)
    /// on every factor; a row sitting at the centre on every factor is a centre run;
    /// every other row is left out.
    /// </summary>
    public static DsdFoldOverSplit Detect(double[,] coded, double tolerance = 1e-9)
    {
        ArgumentNullException.ThrowIfNull(coded);
        int runs = coded.GetLength(0);
        int factors = coded.GetLength(1);

        bool[] taken = new bool[runs];
        List<FoldOverPair> pairs = [];
        List<int> centres = [];

        // Rows are scanned in order, so each pair's Plus is always its lower row index and pairs
        // come out sorted by it.
        for (int i = 0; i < runs; i++)
        {
            if (taken[i])
                continue;

            // The centre test runs first: a centre row sums to zero with any other centre row and
            // would otherwise be paired as a mirror.
            if (IsCentre(coded, i, factors, tolerance))
            {
                taken[i] = true;
                centres.Add(i);
                continue;
            }

            // Only later rows not yet taken are searched and the first mirror wins, so each row
            // joins at most one pair; with duplicated runs, later copies may end up unpaired.
            for (int j = i + 1; j < runs; j++)
            {
                if (taken[j] || !IsMirror(coded, i, j, factors, tolerance))
                    continue;
                taken[i] = true;
                taken[j] = true;
                pairs.Add(new FoldOverPair(i, j));
                break;
            }
        }

        List<int> unpaired = [.. Enumerable.Range(0, runs).Where(i => !taken[i])];
        return new DsdFoldOverSplit(pairs, centres, unpaired);
    }

    /// <summary>Odd part of each pair: <c>(y⁺ − y⁻) / 2</c> — one value per pair.</summary>
    public double[] OddPart(IReadOnlyList<double> y)
    {
        ArgumentNullException.ThrowIfNull(y);
        // Indexes y by run number, so y must hold one response per row of the matrix passed to
        // Detect, in the same order. E.g. y⁺ = 10, y⁻ = 4 gives odd 3 and even 7.
        return [.. Pairs.Select(p => (y[p.Plus] - y[p.Minus]) / 2)];
    }

    /// <summary>Even part of each pair: <c>(y⁺ + y⁻) / 2</c> — one value per pair.</summary>
    public double[] EvenPart(IReadOnlyList<double> y)
    {
        ArgumentNullException.ThrowIfNull(y);
        return [.. Pairs.Select(p => (y[p.Plus] + y[p.Minus]) / 2)];
    }

    /// <summary>
    /// Coded settings of the plus-run of each pair — one row per pair, one column per factor.
    /// </summary>
    public double[,] PairRows(double[,] coded)
    {
        // coded must be the same matrix given to Detect, or the stored row indices point at other
        // runs.
        ArgumentNullException.ThrowIfNull(coded);
        int factors = coded.GetLength(1);
        double[,] pairs = new double[Pairs.Count, factors];
        for (int i = 0; i < Pairs.Count; i++)
            for (int f = 0; f < factors; f++)
                pairs[i, f] = coded[Pairs[i].Plus, f];
        return pairs;
    }

    private static bool IsCentre(double[,] coded, int row, int factors, double tolerance)
    {
        for (int f = 0; f < factors; f++)
            if (Math.Abs(coded[row, f]) > tolerance)
                return false;
        return true;
    }

    private static bool IsMirror(double[,] coded, int a, int b, int factors, double tolerance)
    {
        for (int f = 0; f < factors; f++)
            if (Math.Abs(coded[a, f] + coded[b, f]) > tolerance)
                return false;
        return true;
    }
}
