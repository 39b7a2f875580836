/*
 * Builds a comparison table that sets each score from a ScagnosticsEngine result beside whatever
 * classical statistics the caller supplies, giving one row per category with a consensus flag and
 * a localized verdict. Build walks seven categories in a fixed order. The outlier, skew,
 * discretization and linearity rows appear only when their classical inputs are present, while the
 * Clumpy, Sparse and Stringy rows are always added as scagnostic-only with NotApplicable
 * consensus. The private helpers turn score thresholds and classical values into consensus and
 * verdict text for the outlier and skew rows.
 */
using System;using System.Collections.Generic;using System.Globalization;using System.Linq;using System.Text;
using Dortetro.Preferences;
namespace Dortetro.Analysis.Scagnostics.Engine;
public static class ScagnosticsComparisonTableBuilder
{
    /// <summary>
    /// Every field is optional, and a null field means that classical measure is unavailable, which
    /// drops the matching row or weakens its evidence.
    /// </summary>
    public sealed record ClassicalInputs(int? TukeyOutlierCount = null, int? CooksDFlaggedCount = null,
        double? ShapiroWilkPValue = null, double? Skewness = null,
        double? PearsonR2 = null,
        int? UniqueValueCount = null, int? TotalDataPoints = null);
    /// <summary>
    /// Returns between three and seven rows in the fixed category order, since only the Clumpy,
    /// Sparse and Stringy rows are added unconditionally.
    /// </summary>
    public static List<ScagnosticComparisonRow> Build(ScagnosticsEngine.Result scagnostics, ClassicalInputs? classical = null)
    {
        var rows = new List<ScagnosticComparisonRow>();
        // A null argument becomes an all-null record, so only the three unconditional rows are
        // emitted.
        classical ??= new();
        // Invariant culture keeps a dot as the decimal separator in the p-value, skewness and r²
        // evidence strings whatever the user's locale, while counts go through current-culture
        // formatting.
        var ci2 = System.Globalization.CultureInfo.InvariantCulture;

        // 1. Outlying ↔ Tukey/Cook's D
        if (classical.TukeyOutlierCount != null || classical.CooksDFlaggedCount != null)
        {
            var sb = new StringBuilder();
            if (classical.TukeyOutlierCount != null) sb.Append(string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.TukeyOutlierPoints"), classical.TukeyOutlierCount));
            if (classical.CooksDFlaggedCount != null) { if (sb.Length > 0) sb.Append("; "); sb.Append(string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.CooksDPoints"), classical.CooksDFlaggedCount)); }
            // A missing count counts as zero and the two counts are summed, so a point flagged by
            // both methods is counted twice; for example, Tukey 2 with Cook's D null gives a total
            // of 2.
            int total = (classical.TukeyOutlierCount ?? 0) + (classical.CooksDFlaggedCount ?? 0);
            // Consensus uses a 0.05 threshold but the verdict uses 0.1, so outlying 0.07 with
            // total 3 gives Agree while the verdict reports only the classical flags.
            var consensus = ConsensusForOutlier(scagnostics.Scores.Outlying, total);
            rows.Add(new(Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.CategoryOutlier"), "Outlying", scagnostics.Scores.Outlying, sb.ToString(), consensus,
                VerdictForOutlier(scagnostics.Scores.Outlying, total)));
        }

        // 2. Skewed ↔ Shapiro-Wilk/Schiefe
        if (classical.ShapiroWilkPValue != null || classical.Skewness != null)
        {
            var sig = new List<string>();
            if (classical.ShapiroWilkPValue != null) sig.Add($"SW p={classical.ShapiroWilkPValue.Value.ToString("F3", ci2)}");
            if (classical.Skewness != null) sig.Add($"Skewness={classical.Skewness.Value.ToString("F2", ci2)}");
            var consensus = ConsensusForSkewed(scagnostics.Scores.Skewed, classical.ShapiroWilkPValue, classical.Skewness);
            rows.Add(new(Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.CategorySchiefeTails"), "Skewed", scagnostics.Scores.Skewed, string.Join(", ", sig), consensus,
                VerdictForSkewed(scagnostics.Scores.Skewed, classical.Skewness)));
        }

        // 3. Clumpy — no classical counterpart; Hartigan's dip is useful for bimodal
        //    distributions but no direct group-structure analog without labels.
        //    Mark as scagnostic-only with note that external labels would help.
        rows.Add(new(Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.CategoryMultimodalitaet"), "Clumpy", scagnostics.Scores.Clumpy, Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.NaHartiganDip"),
            ScagnosticConsensus.NotApplicable,
            scagnostics.Scores.Clumpy > 0.5 ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictFehlendeGruppenvariable") : Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictKeineMultimodalitaet")));

        // 4. Striated — duplicate/near-duplicate y-values = heaping/coarse measurement
        if (classical.UniqueValueCount != null && classical.TotalDataPoints != null)
        {
            var evStr = string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.UniqueValues"), classical.UniqueValueCount, classical.TotalDataPoints);
            // A zero total is treated as ratio 1.0, meaning fully continuous, which avoids
            // division by zero; 12 unique values out of 100 gives 0.12, below 0.3, so the data
            // count as discrete.
            double ratio = classical.TotalDataPoints.Value > 0 ? (double)classical.UniqueValueCount.Value / classical.TotalDataPoints.Value : 1.0;
            bool scagHigh = scagnostics.Scores.Striated > 0.3;
            bool discreteData = ratio < 0.3;
            // Agree when both signals are high or both are low; a mixed signal is Disagree here,
            // not Partial as in the outlier and skew rows.
            ScagnosticConsensus truthC = scagHigh && discreteData ? ScagnosticConsensus.Agree
                : (!scagHigh && !discreteData ? ScagnosticConsensus.Agree : ScagnosticConsensus.Disagree);
            // The verdict reports quantization if either signal fires, even when the consensus is
            // Disagree.
            rows.Add(new(Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.CategoryDiskretisierung"), "Striated", scagnostics.Scores.Striated, evStr, truthC,
                scagHigh || discreteData ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictMessQuantisierung") : Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictKeineDiskretisierung")));
        }

        // 5. Monotonic ↔ Pearson vs Spearman
        if (classical.PearsonR2 != null)
        {
            // The Monotonic score is shown as Spearman ρ² and compared directly with Pearson r².
            var corrStr = $"Pearson r²={classical.PearsonR2.Value.ToString("F2", ci2)}, " +
                          $"Spearman ρ²={scagnostics.Scores.Monotonic.ToString("F2", ci2)}";
            // A positive difference means the monotone fit beats the linear one; Monotonic 0.9 and
            // r² 0.6 give 0.3, above 0.2, so the row is Disagree with the nonlinear-monotone
            // verdict. Any negative difference is Agree. This row's score column holds the
            // difference rather than a raw score.
            var diff = scagnostics.Scores.Monotonic - classical.PearsonR2.Value;
            ScagnosticConsensus consensus = diff > 0.2 ? ScagnosticConsensus.Disagree
                : ScagnosticConsensus.Agree;
            rows.Add(new(Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.CategoryLinearitaet"), "Monotonic−Pearson²", diff, corrStr, consensus,
                diff > 0.2 ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictNichtlinearMonoton") : scagnostics.Scores.Monotonic > 0.5 ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictLineareBeziehung") : Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictSchwacherZusammenhang")));
        }

        // 6. Sparse — no direct classical counterpart (non-convex gap detection involves
        //    multivariate domain analysis). Mark as scagnostic-only.
        rows.Add(new(Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.CategoryDatenluecken"), "Sparse", scagnostics.Scores.Sparse, "n.a.", ScagnosticConsensus.NotApplicable,
            scagnostics.Scores.Sparse > 0.5 ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictVisuelleDatenluecken") : Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictKeineGroesserenLuecken")));

        // 7. Stringy — no classical counterpart
        rows.Add(new(Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.Category1DMannigfaltigkeit"), "Stringy", scagnostics.Scores.Stringy, "n.a.", ScagnosticConsensus.NotApplicable,
            scagnostics.Scores.Stringy > 0.6 ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictPunktwolkeLinie") : Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictKeine1DStruktur")));

        return rows;
    }

    /// <summary>
    /// Agreement means both sources see outliers or neither does; outlying 0.02 with count 0 gives
    /// Agree, while outlying 0.2 with count 0 gives Partial.
    /// </summary>
    private static ScagnosticConsensus ConsensusForOutlier(double outlying, int classicalCount)
        => (outlying > 0.05, classicalCount > 0) switch
        { (true, true) => ScagnosticConsensus.Agree, (false, false) => ScagnosticConsensus.Agree, _ => ScagnosticConsensus.Partial };

    /// <summary>
    /// The checks run in order, so the combined message, which carries the count, wins when both
    /// the score and the classical count signal outliers.
    /// </summary>
    private static string VerdictForOutlier(double outlying, int classicalCount)
    {
        if (outlying > 0.1 && classicalCount > 0) return string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictPunkteVerdaechtig"), classicalCount);
        if (outlying > 0.1) return Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictOutlierVerdachtScagnostic");
        if (classicalCount > 0) return string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictKlassischGeflaggt"), classicalCount);
        return Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictKeineOutlier");
    }

    private static ScagnosticConsensus ConsensusForSkewed(double skewed, double? swP, double? skewness)
    {
        bool highSkewed = skewed > 0.6;
        // The pattern swP is < 0.05 is false when swP is null, and a skewness magnitude above 1 in
        // either direction counts; skewed 0.7, swP 0.2 and skewness -1.4 give two true signals and
        // so Agree.
        bool classicalSignal = (swP is < 0.05) || (skewness is not null && Math.Abs(skewness.Value) > 1.0);
        return highSkewed == classicalSignal ? ScagnosticConsensus.Agree : ScagnosticConsensus.Partial;
    }

    private static string VerdictForSkewed(double skewed, double? skewness)
    {
        if (skewed > 0.6) {
            // Direction comes only from the sign of skewness, so a skewness of exactly zero gets
            // the left-direction text, and a null skewness gets the unknown-direction text.
            var dir = skewness is null ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.DirUnbekannt")
                : skewness.Value > 0 ? Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.DirRechts") : Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.DirLinks");
            return string.Format(CultureInfo.CurrentCulture, Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictSchiefTransformation"), dir);
        }
        // Uses the same 0.6 score threshold as ConsensusForSkewed; the p-value never affects the
        // verdict.
        return Loc.T("Analysis.Scagnostics.ScagnosticsComparisonTable.VerdictApproximativSymmetrisch");
    }
}
