namespace Dortetro.Analysis.Regression
{
    /// <summary>
    /// Represents a point in a confidence band plot.
    /// </summary>
    public class ConfidenceBandPoint
    {
        /// <summary>
        /// X value of the point.
        /// </summary>
        public double X { get; set; }

        /// <summary>
        /// Lower bound of the confidence interval.
        /// </summary>
        public double Y1 { get; set; }

        /// <summary>
        /// Upper bound of the confidence interval.
        /// </summary>
        public double Y2 { get; set; }

        /// <summary>
        /// Initialize a new instance of ConfidenceBandPoint.
        /// </summary>
        public ConfidenceBandPoint(double x, double y1, double y2)
        {
            // Y1 is taken as the lower bound and Y2 as the upper; the constructor does not check
            // or swap them, so a caller passing them reversed gets an inverted band.
            X = x;
            Y1 = y1;
            Y2 = y2;
        }

        /// <summary>
        /// Initialize an empty instance of ConfidenceBandPoint.
        /// </summary>
        public ConfidenceBandPoint()
        {
        }
    }
}
