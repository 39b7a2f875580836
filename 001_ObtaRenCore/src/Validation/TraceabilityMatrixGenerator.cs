using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ObtaRen.Core.Validation;

/// <summary>
/// Generates the traceability matrix markdown from the structured literature backlog
/// (<c>docs/statistical-references.md</c>) and the OQ checks. The auditor's chain per
/// method is:
///
///   formula/method → literature reference → source file → xUnit test
///   (development verification) → in-app OQ check → tolerance used.
///
/// Rows are grouped by the headings of the literature backlog; the backlog sections
/// for new work, work in development and external validation are skipped.
/// </summary>
public static class TraceabilityMatrixGenerator
{
    /// <summary>
    /// Matches exactly three pipe-delimited cells; rows with more or fewer columns are ignored
    /// rather than misparsed.
    /// </summary>
    private static readonly Regex TableRow = new(
        @"^\|(?<method>[^|]+)\|(?<reference>[^|]+)\|(?<code>[^|]+)\|\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Only backtick-quoted paths ending in .cs count as code references; other inline code in the
    /// cell is not linked to tests or checks.
    /// </summary>
    private static readonly Regex CodeRef = new(
        @"`(?<path>[^`]+\.cs)`",
        RegexOptions.Compiled);

    /// <summary>
    /// Renders the matrix markdown. <paramref name="existingTestFiles"/> are the xUnit
    /// module paths that actually exist so the matrix only references real tests.
    /// </summary>
    public static string Generate(
        string referencesMarkdown,
        IReadOnlyList<OqCheck> checks,
        IReadOnlyCollection<string> existingTestFiles)
    {
        ArgumentNullException.ThrowIfNull(referencesMarkdown);
        ArgumentNullException.ThrowIfNull(checks);
        ArgumentNullException.ThrowIfNull(existingTestFiles);

        // Normalizing to forward slashes and ignoring case lets Windows-style paths match the
        // generated test paths.
        var tests = existingTestFiles
            .Select(p => p.Replace('\\', '/'))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var sb = new StringBuilder();
        sb.AppendLine("# ObtaRen — Traceability-Matrix");
        sb.AppendLine();
        sb.AppendLine("<!-- GENERIERT — nicht von Hand editieren. -->");
        sb.AppendLine("<!-- Quelle: docs/statistical-references.md + OQ-Katalog (ObtaRen.Core/Validation/OqCatalog.cs). -->");
        sb.AppendLine("<!-- Regenerieren: scripts/generate-traceability-matrix.ps1 -->");
        sb.AppendLine();
        sb.AppendLine("Für Auditoren: Jede Zeile verbindet eine statistische Methode mit ihrer");
        sb.AppendLine("Literatur-Referenz, der implementierenden Quelldatei, dem absichernden");
        sb.AppendLine("xUnit-Testmodul (Entwicklungs-Verifikation) und den Prüfungen des");
        sb.AppendLine("In-App-OQ-Selbsttests (Betriebs-Verifikation beim Kunden) samt Toleranz.");
        sb.AppendLine();

        // --- Method rows, grouped like the literature backlog -----------------------
        string? currentArea = null;
        var headerWritten = false;
        // Splitting on '\n' and trimming '\r' afterwards handles both LF and CRLF input.
        foreach (var raw in referencesMarkdown.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                currentArea = line[3..].Trim();
                // Each section gets its own table header.
                headerWritten = false;
                continue;
            }

            // Table rows before the first "## " heading have no area and are dropped.
            var match = TableRow.Match(line);
            // Backlog sections restate future work and are not traceable methods.
            if (!match.Success
                || currentArea is null
                || currentArea.StartsWith("New work", StringComparison.OrdinalIgnoreCase)
                || currentArea.StartsWith("In development", StringComparison.OrdinalIgnoreCase)
                || currentArea.StartsWith("External validation", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var method = match.Groups["method"].Value.Trim();
            var reference = match.Groups["reference"].Value.Trim();
            var code = match.Groups["code"].Value.Trim();

            // Skips the source table's own header row and its separator line, which also match the
            // three-cell pattern.
            if (method == "Method" || method.StartsWith("---", StringComparison.Ordinal))
            {
                continue;
            }

            var codeFiles = CodeRef.Matches(code).Select(c => c.Groups["path"].Value).ToList();

            var testFiles = codeFiles
                .Select(TestFileFor)
                .Where(t => tests.Contains(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A check is linked when any of its code refs equals any referenced source file, so
            // one check can appear under several methods.
            var oqChecks = checks
                .Where(c => c.CodeRefs.Any(r => codeFiles.Contains(r, StringComparer.OrdinalIgnoreCase)))
                .ToList();

            // The header is deferred until the first kept row, so sections with no traceable rows
            // produce no empty table.
            if (!headerWritten)
            {
                sb.AppendLine($"## {currentArea}");
                sb.AppendLine();
                sb.AppendLine("| Methode | Literatur-Referenz | Implementierung | xUnit-Verifikation | OQ-Selbsttest | Toleranz |");
                sb.AppendLine("|---|---|---|---|---|---|");
                headerWritten = true;
            }

            var testCell = testFiles.Count == 0 ? "—" : string.Join("<br>", testFiles.Select(t => $"`{t}`"));
            var oq = oqChecks.Count == 0
                ? "—"
                : string.Join("<br>", oqChecks.Select(c => $"{c.Id} ({c.Name})"));
            var tol = oqChecks.Count == 0
                ? "—"
                : string.Join("<br>", oqChecks.Select(c => c.Tolerance).Distinct(StringComparer.Ordinal));

            sb.AppendLine($"| {method} | {reference} | {code} | {testCell} | {oq} | {tol} |");
        }

        // --- OQ checks without a method row (IO + persistence round-trips) ----------
        sb.AppendLine();
        sb.AppendLine("## OQ-Prüfungen ohne eigene Methodenzeile");
        sb.AppendLine();
        sb.AppendLine("Prüfungen des OQ-Katalogs, deren Code-Referenzen oben nicht vorkommen");
        sb.AppendLine("(z. B. Import/Export und Persistenz-Round-Trips):");
        sb.AppendLine();
        sb.AppendLine("| OQ-Prüfung | Referenz-Standard | Code | Toleranz |");
        sb.AppendLine("|---|---|---|---|");

        var covered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects paths from every line, including skipped backlog sections, so a check
        // referenced only there is still considered covered.
        foreach (var raw in referencesMarkdown.Split('\n'))
        {
            foreach (Match m in CodeRef.Matches(raw))
            {
                covered.Add(m.Groups["path"].Value);
            }
        }

        // A check with an empty CodeRefs list is never covered and always lands in this table.
        foreach (var check in checks.Where(c => !c.CodeRefs.Any(covered.Contains)))
        {
            var refs = string.Join("<br>", check.CodeRefs.Select(r => $"`{r}`"));
            sb.AppendLine($"| {check.Id} ({check.Name}) | {check.Reference} | {refs} | {check.Tolerance} |");
        }

        return sb.ToString();
    }

    /// <summary>Maps a Core source file to its conventional xUnit module path.</summary>
    private static string TestFileFor(string coreFile)
    {
        // Assumes the path ends in ".cs", which the CodeRef pattern guarantees; e.g.
        // "Doe/Anova.cs" maps to "ObtaRen.Core.Tests/Doe/AnovaTests.cs".
        var module = coreFile[..^".cs".Length];
        return $"ObtaRen.Core.Tests/{module}Tests.cs";
    }
}
