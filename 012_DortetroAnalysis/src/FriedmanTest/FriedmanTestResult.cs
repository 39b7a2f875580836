using Dortetro.Analysis.Enums;
using Dortetro.Main.Interfaces;

namespace Dortetro.Analysis.FriedmanTest
{
    /// <summary>
    /// Ein post-hoc-Paarvergleich zweier Bedingungen.
    /// </summary>
    public class FriedmanPostHocPair
    {
        public string Group1 { get; set; } = "";
        public string Group2 { get; set; } = "";
        public double MeanRankDiff { get; set; }
        public double TestStatistic { get; set; }
        /// <summary>
        /// NaN marks a p-value that was not computed (too few nonzero differences, or degenerate
        /// variance), so the pair is not significant.
        /// </summary>
        public double RawPValue { get; set; } = double.NaN;
        public double AdjustedPValue { get; set; } = double.NaN;
        public bool Significant { get; set; }
    }

    /// <summary>
    /// Ergebnis des Friedman-Tests: Rangsummen je Bedingung, χ²-Statistik (tie-korrigiert),
    /// Kendalls W (Effektstärke), optionale post-hoc-Paarvergleiche.
    /// </summary>
    public class FriedmanTestResult : IAnalysisResult
    {
        public AllAnalysisTypes AnalysisType { get; set; } = AllAnalysisTypes.FriedmanTest;

        /// <summary>Alias für ValidationWarnings.</summary>
        public List<string> Warnings
        {
            get => ValidationWarnings;
            // Assigning null resets the list to empty, so Warnings.Add never meets null.
            set => ValidationWarnings = value ?? new List<string>();
        }

        /// <summary>Anzahl Blöcke (Versuchspersonen im Within-Design).</summary>
        public int N { get; set; }

        /// <summary>Anzahl Bedingungen (Messzeitpunkte / Faktorstufen).</summary>
        public int K { get; set; }

        /// <summary>χ²-Freiheitsgrade = k − 1.</summary>
        public int DegreesOfFreedom { get; set; }

        /// <summary>Tie-korrigierter Friedman-χ²-Wert.</summary>
        public double Statistic { get; set; } = double.NaN;

        /// <summary>p-Wert aus der χ²-Verteilung.</summary>
        public double PValue { get; set; } = double.NaN;

        /// <summary>Kendalls W ∈ [0,1] — Effektstärke/Konkordanz. W ≈ 0 keine Konkordanz, W = 1 perfekte.</summary>
        public double KendallW { get; set; } = double.NaN;

        bool _tieCorrectionApplied;

        /// <summary>Tie-Korrektur wirkt, wenn Bindungen in den Blöcken vorkommen.</summary>
        public bool TieCorrectionApplied { get => _tieCorrectionApplied; set => _tieCorrectionApplied = value; }

        /// <summary>Tie-Korrekturfaktor 1 / (1 − T/(n·(k³−k))); χ² = Q · TieCorrectionFactor.</summary>
        public double TieCorrectionFactor { get; set; } = 1.0;

        /// <summary>Rangsummen je Bedingung (Spaltensummen der Rangmatrix); Mittelwerte R̄ = RankSum/n.</summary>
        public double[] RankSums { get; set; } = Array.Empty<double>();

        /// <summary>Mittelwert-Ränge je Bedingung (= RankSums / n).</summary>
        public double[] MeanRanks { get; set; } = Array.Empty<double>();

        /// <summary>Bezeichnungen der Bedingungen.</summary>
        public List<string> ConditionLabels { get; set; } = new();

        /// <summary>Name des gewählten Post-hoc-Verfahrens.</summary>
        public string PostHocMethodName { get; set; } = "None";

        /// <summary>
        /// Stays empty when k &lt; 3, when None is selected, or when Conover's variance term is
        /// negative or NaN.
        /// </summary>
        public List<FriedmanPostHocPair> PostHocPairs { get; set; } = new();

        public List<string> ValidationWarnings { get; set; } = new();
    }
}
