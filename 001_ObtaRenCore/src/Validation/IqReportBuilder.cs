using ObtaRen.Core.Report;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using Dortetro.Output.Export;
using System.Globalization;

namespace ObtaRen.Core.Validation;

/// <summary>
/// Builds the IQ (Installation Qualification) certificate: software identity, the checked
/// requirements and the file manifest, exported as PDF like the OQ certificate.
/// </summary>
public static class IqReportBuilder
{
    /// <summary>Assembles the IQ document (summary, identity, requirements, manifest).</summary>
    public static OutputDocument BuildDocument(IqReportData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var ci = CultureInfo.CurrentCulture;
        int failed = data.Requirements.Count(r => !r.Passed);

        var summary = data.Passed
            ? "BESTANDEN — alle Anforderungen erfüllt"
            : $"NICHT BESTANDEN — {failed} von {data.Requirements.Count} Anforderungen nicht erfüllt";

        var builder = new OutputDocumentBuilder("Installation Qualification (IQ) — ObtaRen Installationsbericht");

        builder.SectionHeader("Zusammenfassung", 1);
        builder.Param("Ergebnis", summary);
        builder.Param("ObtaRen-Version", data.AppVersion);
        builder.Param("Build-Datum", data.BuildDate);
        builder.Param("Installationsverzeichnis", data.InstallDirectory);
        builder.Param("SHA-256 der Programmdatei", data.ExecutableHash);
        builder.Param("Signatur", data.SigningCertificate ?? "nicht signiert");
        builder.Param("Zeitstempel", data.Timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz", ci));
        builder.Param("Rechner", data.Hostname);
        builder.Param("Benutzer", data.UserName);

        builder.SectionHeader("Systemanforderungen", 2);
        builder.TableHeader("Anforderung", "Soll", "Ist", "Ergebnis");
        foreach (var r in data.Requirements)
        {
            builder.TableRow(rowTag: null, r.Name, r.Required, r.Actual, r.Passed ? "ERFÜLLT" : "NICHT ERFÜLLT");
        }

        builder.SectionHeader("Dateimanifest", 2);
        builder.TableHeader("Datei", "Größe [Bytes]", "SHA-256");
        foreach (var f in data.Manifest)
        {
            builder.TableRow(rowTag: null, f.RelativePath, f.SizeBytes, f.Sha256);
        }

        return builder.Build();
    }

    /// <summary>Renders the IQ certificate as PDF bytes (A4).</summary>
    public static byte[] ToPdf(IqReportData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var document = BuildDocument(data);
        var header = $"ObtaRen {data.AppVersion} · IQ-Bericht {data.Timestamp:yyyy-MM-dd HH:mm}" +
                     $" · {data.Hostname} · {data.UserName}";

        var exporter = new PdfReportExporter();
        return exporter.Export(document, ExportOptions.WithCurrentCulture(), null, header, null, ReportPaperSize.A4);
    }
}
