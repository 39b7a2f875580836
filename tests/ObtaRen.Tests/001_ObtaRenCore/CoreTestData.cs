using ObtaRen.Core.Design;
using ObtaRen.Core.Factors;

namespace ObtaRen.Tests.Core;

internal static class CoreTestData
{
    /// <summary>
    /// Names run A, B, C…, which stay letters only for k ≤ 26. Low −1 and high +1 match the coded
    /// ends.
    /// </summary>
    public static List<Factor> Continuous(int k) =>
        Enumerable.Range(0, k).Select(i => (Factor)new ContinuousFactor(((char)('A' + i)).ToString(), -1, 1)).ToList();

    /// <summary>
    /// Components are numbered from X1, and all share the same lower bound.
    /// </summary>
    public static List<Factor> Components(int q, double lower = 0) =>
        Enumerable.Range(0, q).Select(i => (Factor)new MixtureComponent("X" + (i + 1), lower)).ToList();

    public static double[] Row(DesignMatrix d, int r) =>
        Enumerable.Range(0, d.FactorCount).Select(c => d.Coded[r, c]).ToArray();

    public static double[] Column(DesignMatrix d, int c) =>
        Enumerable.Range(0, d.RunCount).Select(r => d.Coded[r, c]).ToArray();

    public static IEnumerable<double[]> Rows(DesignMatrix d) => Enumerable.Range(0, d.RunCount).Select(r => Row(d, r));

    /// <summary>
    /// Rounding to six decimals lets rows that differ only by floating-point noise give the same
    /// key.
    /// </summary>
    public static string Key(double[] row) => string.Join(";", row.Select(v => Math.Round(v, 6)));

    /// <summary>
    /// Each row needs at least factors.Count entries, and any extras are ignored. Every run gets
    /// the same kind, Corner by default.
    /// </summary>
    public static DesignMatrix Matrix(List<Factor> factors, double[][] rows, RunKind kind = RunKind.Corner)
    {
        var coded = new double[rows.Length, factors.Count];
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < factors.Count; c++) coded[r, c] = rows[r][c];
        return new DesignMatrix(factors, coded, Enumerable.Repeat(kind, rows.Length).ToList());
    }
}
