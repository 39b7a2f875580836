using System.Collections.Generic;

namespace Dortetro.Analysis.MultipleComparisons
{
    /// <summary>Fisher LSD pairwise test result.</summary>
    public class FisherLSDTestResult
    {
        /// <summary>
        /// One entry per pair i &lt; j in group order; empty if the t distribution could not be
        /// built.
        /// </summary>
        public List<FisherLSDEntry> Results { get; set; } = new();
    }

    public class FisherLSDEntry
    {
        public string GroupName1 { get; set; }
        public string GroupName2 { get; set; }
        public double MeanDifference { get; set; }
        public double TStatistic { get; set; }
        public double PValue { get; set; }
        public double CILower { get; set; }
        public double CIUpper { get; set; }
        /// <summary>
        /// Set by p &lt; alpha (0.05 unless given) with no multiplicity adjustment.
        /// </summary>
        public bool Significant { get; set; }
    }
}
