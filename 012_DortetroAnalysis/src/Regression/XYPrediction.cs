namespace Dortetro.Analysis.Regression;

/// <summary>Ergebnis einer Prognose: Punkt (X, Y) mit Konfidenzgrenzen und Gruppenzuordnung.</summary>
public class XYPrediction
{
    public string Group { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Wahr wenn der X-Wert fehlt.</summary>
    public bool XMissing { get; set; }
    /// <summary>Wahr wenn der Y-Wert fehlt.</summary>
    public bool YMissing { get; set; }
    public double CIUpper { get; set; }
    public double CILower { get; set; }
    /// <summary>Wahr wenn keine Prognose berechnet werden konnte.</summary>
    public bool CouldNotPredict { get; set; }

    public XYPrediction() { }

    /// <summary>
    /// The parameter order is (lower, upper), while the body assigns CIUpper first; match the
    /// names, not the order of the assignments.
    /// </summary>
    public XYPrediction(double x, double y, string group, bool xMissing, bool yMissing, double ciLower, double ciUpper, bool couldNotPredict = false)
    {
        X = x;
        Y = y;
        XMissing = xMissing;
        YMissing = yMissing;
        CIUpper = ciUpper;
        CILower = ciLower;
        Group = group;
        CouldNotPredict = couldNotPredict;
    }
}
