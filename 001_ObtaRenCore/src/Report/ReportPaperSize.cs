namespace ObtaRen.Core.Report;

/// <summary>The page size of an exported report.</summary>
public enum ReportPaperSize
{
    A4,
    Letter,
}
