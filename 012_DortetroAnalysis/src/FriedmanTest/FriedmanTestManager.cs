/*
 * Builds a blocks × conditions matrix from the analysis parameters and passes it to
 * FriedmanTestComputation.Compute. When any wide columns are present they are used directly and
 * the long-format arrays are ignored. Otherwise the value, condition and block arrays are pivoted
 * into a matrix keyed by condition and block text, and only blocks that have a value for every
 * condition are kept. Input that cannot form a matrix yields a result carrying a warning instead
 * of an exception; only a null parameter throws.
 */
using System.Globalization;
using Dortetro.Preferences;

namespace Dortetro.Analysis.FriedmanTest
{
    /// <summary>
    /// Orchestriert die Friedman-Analyse: unterstützt sowohl das breite Datenformat (Wide) — k
    /// verbundene Spaltenvektoren je Block — als auch das lange Format
    /// (NumericVector + ConditionData + BlockData).
    /// </summary>
    public class FriedmanTestManager
    {
        public FriedmanTestResult PerformFriedmanTest(FriedmanTestParameter parameter)
        {
            if (parameter == null) throw new ArgumentNullException(nameof(parameter));

            // ---- Pfad A: Wide-Format
            if (parameter.WideDataColumns is { Count: > 0 })
            {
                int k = parameter.WideDataColumns.Count;
                // n is the shortest column length, and a null column counts as 0. Example: lengths
                // 10, 8, 9 give 8 blocks, and rows past the eighth are dropped.
                int n = parameter.WideDataColumns.Min(c => c?.Length ?? 0);
                if (n == 0)
                {
                    return new FriedmanTestResult { N = 0, K = k, Warnings = { Loc.T("Analysis.FriedmanTest.FriedmanTestManager.KeineVollstaendigenBloeckeWide") } };
                }

                // Block-Treue: Werte aller Bedingungen zu n × k-Matrix zusammensetzen
                var data = new double[n, k];
                for (int c = 0; c < k; c++)
                {
                    double[] column = parameter.WideDataColumns[c];
                    for (int i = 0; i < n && i < column.Length; i++)
                    {
                        data[i, c] = column[i];
                    }
                }

                // The first k names become labels; with no names the labels run C1 … Ck.
                var labels = parameter.WideDataColumnNames is { Count: > 0 }
                    ? parameter.WideDataColumnNames.Take(k).ToList()
                    : Enumerable.Range(0, k).Select(i => $"C{i + 1}").ToList();

                return FriedmanTestComputation.Compute(data, labels, parameter.PostHocMethod, parameter.Alpha);
            }

            // ---- Pfad B: Long-Format
            if (parameter.NumericVector == null || parameter.ConditionData == null || parameter.BlockData == null)
            {
                return new FriedmanTestResult { Warnings = { Loc.T("Analysis.FriedmanTest.FriedmanTestManager.WederWideNochLong") } };
            }

            int total = parameter.NumericVector.Length;
            // The three arrays are matched by index, so they must have equal lengths. The warning
            // shows all three lengths.
            if (parameter.ConditionData.Length != total || parameter.BlockData.Length != total)
            {
                return new FriedmanTestResult
                {
                    Warnings = { string.Format(CultureInfo.CurrentCulture,
                        Loc.T("Analysis.FriedmanTest.FriedmanTestManager.LongFormatLaengenInkonsistent"),
                        total, parameter.ConditionData.Length, parameter.BlockData.Length) }
                };
            }

            // Dynamischer Aufbau der Wide-Matrix aus Long-Format: Blöcke × Bedingungen.
            var conditionLabels = new List<string>();
            // Keys are compared ordinally, so keys differing only in case stay separate, and null
            // entries become "", which forms its own condition or block. Columns and rows follow
            // the order of first appearance.
            var condIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            var blockLabels = new List<string>();
            var blockIndex = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < total; i++)
            {
                string cond = parameter.ConditionData[i] ?? "";
                if (!condIndex.ContainsKey(cond))
                {
                    condIndex[cond] = conditionLabels.Count;
                    conditionLabels.Add(cond);
                }
                string block = parameter.BlockData[i] ?? "";
                if (!blockIndex.ContainsKey(block))
                {
                    blockIndex[block] = blockLabels.Count;
                    blockLabels.Add(block);
                }
            }

            int k2 = conditionLabels.Count;
            int blocksTotal = blockLabels.Count;

            // data[block, condition] = Wert; filled markiert belegte Zellen
            var data2 = new double[blocksTotal, k2];
            var filled = new bool[blocksTotal, k2];
            for (int i = 0; i < total; i++)
            {
                int b = blockIndex[parameter.BlockData[i] ?? ""];
                int c = condIndex[parameter.ConditionData[i] ?? ""];
                // If the same block and condition occur more than once, the later value overwrites
                // the earlier one.
                data2[b, c] = parameter.NumericVector[i];
                filled[b, c] = true;
            }

            // Nur vollständige Blöcke verwenden; unvollständige werden ausgeschlossen
            var completeBlocks = new List<int>(blocksTotal);
            // A block is kept only if every condition has a value in it.
            for (int b = 0; b < blocksTotal; b++)
            {
                bool complete = true;
                for (int c = 0; c < k2; c++)
                {
                    if (!filled[b, c]) { complete = false; break; }
                }
                if (complete) completeBlocks.Add(b);
            }

            int excluded = blocksTotal - completeBlocks.Count;
            // When no block is complete, the warning carries the total block count and K is set
            // but nothing is computed.
            if (completeBlocks.Count == 0)
            {
                return new FriedmanTestResult
                {
                    K = k2,
                    Warnings = { string.Format(CultureInfo.CurrentCulture,
                        Loc.T("Analysis.FriedmanTest.FriedmanTestManager.KeineVollstaendigenBloeckeNachFilter"),
                        blocksTotal) }
                };
            }

            // Copying in completeBlocks order keeps the blocks in their first-appearance order.
            // Example: (b1, A), (b1, B), (b2, A) leave only b1, a 1 × 2 matrix, and Compute then
            // warns about n < 2.
            var compact = new double[completeBlocks.Count, k2];
            for (int i = 0; i < completeBlocks.Count; i++)
            {
                int srcB = completeBlocks[i];
                for (int c = 0; c < k2; c++)
                {
                    compact[i, c] = data2[srcB, c];
                }
            }

            var result = FriedmanTestComputation.Compute(compact, conditionLabels, parameter.PostHocMethod, parameter.Alpha);
            // The exclusion warning is added after Compute's own warnings and reports excluded and
            // total block counts.
            if (excluded > 0)
            {
                result.Warnings.Add(string.Format(CultureInfo.CurrentCulture,
                    Loc.T("Analysis.FriedmanTest.FriedmanTestManager.BloeckeAusgeschlossen"),
                    excluded, blocksTotal));
            }
            return result;
        }
    }
}
