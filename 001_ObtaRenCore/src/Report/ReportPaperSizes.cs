/*
 * Gives page dimensions in points and twips for a report paper size, and picks a default size from
 * a culture's region: Letter for the US, otherwise A4, including when the region cannot be
 * resolved.
 */
using System.Globalization;

namespace ObtaRen.Core.Report;

public static class ReportPaperSizes
{
    public const double A4WidthPt = 595.276;
    public const double A4HeightPt = 841.89;
    public const double LetterWidthPt = 612.0;
    public const double LetterHeightPt = 792.0;

    /// <summary>
    /// Twips are twentieths of a point: 612 pt × 20 = 12240, and A4's 595.276 pt × 20 rounds to
    /// 11906.
    /// </summary>
    public const int A4WidthTwips = 11906;
    public const int A4HeightTwips = 16838;
    public const int LetterWidthTwips = 12240;
    public const int LetterHeightTwips = 15840;

    public static (double WidthPt, double HeightPt) PointSize(ReportPaperSize size) => size == ReportPaperSize.Letter
        ? (LetterWidthPt, LetterHeightPt)
        : (A4WidthPt, A4HeightPt);

    public static (int WidthTwips, int HeightTwips) TwipsSize(ReportPaperSize size) => size == ReportPaperSize.Letter
        ? (LetterWidthTwips, LetterHeightTwips)
        : (A4WidthTwips, A4HeightTwips);

    public static ReportPaperSize FromCulture(CultureInfo culture)
    {
        try
        {
            // Null and neutral cultures and LCID 127 fall back to the current system region.
            RegionInfo region = culture is not null && !culture.IsNeutralCulture && culture.LCID != 127
                ? new RegionInfo(culture.Name)
                : RegionInfo.CurrentRegion;
            return region.TwoLetterISORegionName == "US"
                ? ReportPaperSize.Letter
                : ReportPaperSize.A4;
        }
        catch (ArgumentException)
        {
            return ReportPaperSize.A4;
        }
    }
}
