namespace Dortetro.Analysis.Tabulate;

/// <summary>
/// Configuration for the TABULATE procedure.
/// </summary>
public class TabulateConfig
{
    /// <summary>
    /// Column names used for grouping (the "page" or "group by" dimensions).
    /// </summary>
    public List<string> GroupingColumns { get; set; } = [];

    /// <summary>
    /// Column names for numeric analysis variables.
    /// </summary>
    public List<string> AnalysisColumns { get; set; } = [];

    /// <summary>
    /// Statistics to compute (e.g. "N", "Mean", "Sum", "Std Dev", "Min", "Max", "Median").
    /// </summary>
    public List<string> Statistics { get; set; } = [];
}

/// <summary>
/// Provides header and type row constants for tabulate worksheet output.
/// </summary>
public static class TabulateStatistics
{
    /// <summary>Index of the header row in the result worksheet.</summary>
    public const int HeaderRow = 0;

    /// <summary>Index of the type row in the result worksheet.</summary>
    public const int TypeRow = 1;

    /// <summary>Number of rows before data starts (header + type).</summary>
    public const int DataStartOffset = 2;

    /// <summary>
    /// Generates a string column name for a statistic, e.g. "Mean(Weight)" or just "N".
    /// </summary>
    public static string GetStatColumnName(string stat, string analysisColumn, int totalAnalysisCols)
    {
        // A lone analysis column drops the suffix, so one column gives "Mean" while two give
        // "Mean(Weight)" and "Mean(Height)".
        return totalAnalysisCols == 1 ? stat : $"{stat}({analysisColumn})";
    }

    /// <summary>
    /// Computes a statistic for a flat list of numeric values.
    /// </summary>
    public static double Compute(string stat, List<double> values)
    {
        // Empty or null input yields NaN for every statistic, including "N", rather than a count
        // of zero.
        if (values is null || values.Count == 0) return double.NaN;

        // Names must match AvailableStatistics exactly and are case-sensitive; any other name
        // gives NaN.
        return stat switch
        {
            "N" => values.Count,
            "Mean" => values.Average(),
            "Sum" => values.Sum(),
            "Std Dev" => StdDev(values),
            "Min" => values.Min(),
            "Max" => values.Max(),
            "Median" => Median(values),
            "Range" => values.Max() - values.Min(),
            _ => double.NaN,
        };
    }

    private static double StdDev(List<double> values)
    {
        // With a single value the sample deviation is reported as 0 rather than dividing by zero.
        if (values.Count < 2) return 0.0;
        var mean = values.Average();
        // The divisor is n-1, giving the sample variance: for 2, 4 and 6 the mean is 4 and the
        // result is (4+0+4)/2 = 4, so the deviation is 2.
        var variance = values.Sum(v => (v - mean) * (v - mean)) / (values.Count - 1);
        return Math.Sqrt(variance);
    }

    private static double Median(List<double> values)
    {
        // The values are sorted into a copy so the caller's list order is left unchanged.
        var sorted = values.OrderBy(v => v).ToList();
        var n = sorted.Count;
        // An even count averages the two middle values: for 1, 3, 5 and 7 the median is (3+5)/2 =
        // 4.
        return n % 2 == 0
            ? (sorted[(n / 2) - 1] + sorted[n / 2]) / 2.0
            : sorted[n / 2];
    }

    /// <summary>The full list of statistics available in the UI.</summary>
    public static readonly string[] AvailableStatistics =
    [
        "N", "Mean", "Sum", "Std Dev", "Min", "Max", "Median", "Range"
    ];
}

/// <summary>
/// Simple column info wrapper for the checked-list boxes in the UI.
/// </summary>
public class TabulateColumnInfo
{
    /// <summary>
    /// The text from ToString is what the checked-list box shows, for example "Age  (Num)".
    /// </summary>
    public string Name { get; set; }
    public int ColumnIndex { get; set; }
    public bool IsNumeric { get; set; }
    public override string ToString() => $"{Name}  ({(IsNumeric ? "Num" : "Cat")})";
}
