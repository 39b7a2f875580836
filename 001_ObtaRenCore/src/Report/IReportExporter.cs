using Dortetro.Output.Blocks;
using Dortetro.Output.Documents;
using Dortetro.Output.Export;

namespace ObtaRen.Core.Report;

/// <summary>Writes a report document to one file format.</summary>
public interface IReportExporter
{
    /// <summary>The format's display name.</summary>
    string FormatName { get; }

    /// <summary>The file extension, without the dot.</summary>
    string FileExtension { get; }

    /// <summary>The exported file's bytes.</summary>
    /// <param name="document">The report.</param>
    /// <param name="options">Number formatting and the like.</param>
    /// <param name="plotImages">Rendered images of the plot blocks.</param>
    /// <param name="footerText">A footer on every page, or null.</param>
    /// <param name="contentHashLabel">The label of the content hash stamp, or null for none.</param>
    /// <param name="paperSize">The page size.</param>
    byte[] Export(OutputDocument document, ExportOptions? options = null,
        IReadOnlyDictionary<OutputBlock, byte[]>? plotImages = null, string? footerText = null,
        string? contentHashLabel = null, ReportPaperSize paperSize = ReportPaperSize.A4);
}
