/*
 * Turns an OqRunReport into a German-language certificate. BuildDocument writes a summary, the run
 * environment, one results table per check category and, if any check failed, a detail section for
 * each failure. ToPdf builds that same document and hands it to the PDF exporter with a one-line
 * page header, for A4 output. The counts and the pass state are read from the report's computed
 * properties, which count Results again on each access.
 */
using ObtaRen.Core.Report;
using Dortetro.Output.Blocks;
using Dortetro.Output.Builders;
using Dortetro.Output.Documents;
using Dortetro.Output.Export;
using System.Globalization;

namespace ObtaRen.Core.Validation;

/// <summary>
/// Builds an <see cref="OutputDocument"/> (and an exported PDF) from an OQ run report: a
/// self-test certificate with the software identity, the execution environment and — per
/// check — the reference standard, the applied tolerance and the observed result. Uses
/// Dortetro.Output only; rendering is delegated to the existing exporters.
/// </summary>
public static class OqCertificateBuilder
{
    /// <summary>Assembles the certificate document (title, summary, results tables).</summary>
    public static OutputDocument BuildDocument(OqRunReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The current culture formats the timestamp, unlike OqAssert, which formats its numbers
        // with the invariant culture.
        var ci = CultureInfo.CurrentCulture;

        // Report.Passed is false for an empty Results list, so a run with no checks shows "NICHT
        // BESTANDEN — 0 von 0 Prüfungen mit Abweichung".
        var summary = report.Passed
            ? $"BESTANDEN — alle Prüfungen innerhalb der Toleranzen"
            : $"NICHT BESTANDEN — {report.FailedCount} von {report.TotalCount} Prüfungen mit Abweichung";

        var builder = new OutputDocumentBuilder("Operational Qualification (OQ) — ObtaRen Selbsttest-Zertifikat");

        builder.SectionHeader("Zusammenfassung", 1);
        builder.Param("Ergebnis", summary);
        builder.Param("Prüfungen ausgeführt", report.TotalCount);
        builder.Param("Bestanden", report.PassedCount);
        builder.Param("Abweichungen", report.FailedCount);
        builder.Param("ObtaRen-Version", report.AppVersion);
        builder.Param("Zeitstempel", report.Timestamp.ToString("yyyy-MM-dd HH:mm:ss zzz", ci));
        builder.Param("Rechner", report.Hostname);
        builder.Param("Benutzer", report.UserName);
        builder.MethodDescription(
            "Der OQ-Selbsttest führt einen kuratierten Katalog kritischer Berechnungsprüfungen " +
            "innerhalb der installierten Anwendung aus. Jede Prüfung validiert eine statistische " +
            "Kernfunktion gegen einen publizierten Referenzstandard oder eine unabhängige " +
            "Referenzimplementierung (R, JMP, Design-Expert); die Referenz und die zulässige " +
            "Toleranz sind je Prüfung ausgewiesen. Grundlage: docs/statistical-references.md der " +
            "zitierten ObtaRen-Version.");

        // GroupBy orders sections by each category's first appearance and keeps rows in execution
        // order, so results in categories A, B, A give section A with two rows, then section B.
        foreach (var group in report.Results.GroupBy(r => r.Category))
        {
            builder.SectionHeader(group.Key, 2);
            builder.TableHeader("Prüfung", "ID", "Referenz-Standard", "Toleranz", "Ergebnis", "Dauer [ms]");
            foreach (var r in group)
            {
                // Durations are rounded to one decimal with Math.Round's default to-even mode,
                // e.g. 12.347 becomes 12.3 and 0.25 becomes 0.2.
                builder.TableRow(rowTag: null, r.Name, r.Id, r.Reference, r.Tolerance,
                    r.Passed ? "BESTANDEN" : "ABWEICHUNG", Math.Round(r.DurationMs, 1));
            }
        }

        // Failures are listed in execution order across categories, and the detail section is left
        // out entirely when none failed.
        var failures = report.Results.Where(r => !r.Passed).ToList();
        if (failures.Count > 0)
        {
            builder.SectionHeader("Abweichungen im Detail", 2);
            foreach (var r in failures)
            {
                builder.SubSectionHeader(r.Id + " — " + r.Name);
                builder.Param("Referenz-Standard", r.Reference);
                builder.Param("Toleranz", r.Tolerance);
                builder.Param("Abweichung", r.Detail);
            }
        }

        return builder.Build();
    }

    /// <summary>Renders the certificate as PDF bytes (A4), reusing the project's
    /// PDF exporter.</summary>
    public static byte[] ToPdf(OqRunReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        var document = BuildDocument(report);
        // Unlike the summary timestamp, this one has minute precision and no UTC offset.
        var header = $"ObtaRen {report.AppVersion} · OQ-Selbsttest {report.Timestamp:yyyy-MM-dd HH:mm}" +
                     $" · {report.Hostname} · {report.UserName}";

        var exporter = new PdfReportExporter();
        return exporter.Export(document, ExportOptions.WithCurrentCulture(), null, header, null, ReportPaperSize.A4);
    }
}
