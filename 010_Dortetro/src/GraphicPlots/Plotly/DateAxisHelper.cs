using Dortetro.DataTable;
using Dortetro.DataTable.Enums;
using Dortetro.GraphicPlots.Plotly.Models;

namespace Dortetro.GraphicPlots.Plotly;

/// <summary>
/// Date-aware axis routing for Plotly scatter-style charts.
/// 
/// Reads the column's <see cref="NumericFormat"/>, decides via <see cref="IsDateLike"/>
/// whether the axis should be a Plotly date axis, converts the X values from OADate days
/// to Unix milliseconds and applies the matching
/// <see cref="NumericFormatInfo.PlotlyTickFormat"/>.
/// </summary>
public static class DateAxisHelper
{
    /// <summary>
    /// OADate counts days from 1899-12-30, so 25569 marks the Unix epoch; e.g. 25570.5 becomes 1.5
    /// × 86,400,000 = 129,600,000 ms.
    /// </summary>
    private const double OaDateUnixEpoch = 25569.0;        // 1970-01-01 as days since 1899-12-30 (Excel)
    private const double MsPerDay = 86_400_000.0;

    public static bool IsDateLike(NumericFormat f) => NumericFormatInfo.IsDateLike(f);

    /// <summary>
    /// Converts a value given as OADate days into Unix milliseconds.
    /// </summary>
    public static double OaDateToUnixMs(double oa) => (oa - OaDateUnixEpoch) * MsPerDay;

    /// <summary>
    /// If the format is date-like and a spec exists, converts X to Unix ms, points axis at 'date',
    /// clears the axis range and applies the format's tick format. No-op otherwise.
    /// </summary>
    public static void ApplyIfNeeded(PlotlySpec spec, NumericFormat format)
    {
        // A null spec is treated as a no-op, the same as a format that is not date-like.
        if (!IsDateLike(format) || spec is null) return;

        var traces = spec.Data;
        if (traces is not null)
        {
            foreach (var t in traces)
            {
                // Non-numeric X (for example string categories) goes back unchanged through the
                // default case.
                t.X = ConvertOaDateArray(t.X);
            }
        }

        var xaxis = spec.Layout?.XAxis;
        if (xaxis is not null)
        {
            xaxis.Type = "date";
            // Date axes derive the visible span from the values; rank-style numeric range
            // would mislead Plotly into clamping the axis to e.g. [1, rowCount].
            xaxis.Range = null;
            var tf = NumericFormatInfo.Get(format).PlotlyTickFormat;
            if (!string.IsNullOrEmpty(tf)) xaxis.TickFormat = tf;
        }
    }

    /// <summary>
    /// List and array cases must come before the IEnumerable case, or they would all be turned into
    /// List&lt;double&gt;.
    /// </summary>
    private static object? ConvertOaDateArray(object? x) => x switch
    {
        null => null,
        // Lists and arrays keep their collection type; other sequences become lists.
        List<double> list => Convert(list),
        double[] arr => Convert(arr),
        System.Collections.Generic.IEnumerable<double> seq => Convert(seq),
        _ => x,
    };

    private static List<double> Convert(List<double> items)
    {
        var output = new List<double>(items.Count);
        foreach (var item in items) output.Add(OaDateToUnixMs(item));
        return output;
    }

    private static double[] Convert(double[] items)
    {
        var output = new double[items.Length];
        for (int i = 0; i < items.Length; i++) output[i] = OaDateToUnixMs(items[i]);
        return output;
    }

    private static List<double> Convert(IEnumerable<double> items)
    {
        var output = new List<double>();
        foreach (var item in items) output.Add(OaDateToUnixMs(item));
        return output;
    }
}
