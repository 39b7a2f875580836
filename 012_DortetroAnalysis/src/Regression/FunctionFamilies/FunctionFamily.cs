namespace Dortetro.Analysis.Regression.FunctionFamilies;

/// <summary>Definition einer nicht-linearen Funktionsfamilie mit Formel, Parametern und Startwertregeln.
/// Jede Familie stellt die Formel (Term) auf und definiert die benoetigten Parameter.
/// Die Startwerteregeln legen fest, wie die Ausgangswerte für die Iteration berechnet werden.</summary>
public class FunctionFamily
{
    /// <summary>Anzeigename der Familie, z.B. »Sigmoidal 4P — Variable Slope (log)«.</summary>
    public string Name { get; set; }
    /// <summary>Kategorie, z.B. „Sigmoidal — Stimulation“ oder „Binding / Kinetics“.</summary>
    public string Category { get; set; }
    /// <summary>Kurzbeschreibung der Familie.</summary>
    public string Description { get; set; }
    /// <summary>Modellformel, z.B. »Bot + (Top-Bot)/(1+10^((lEC50-x)*Slope))«.</summary>
    public string Term { get; set; }
    /// <summary>Parameterbezeichnungen in Reihenfolge des Parametervektors.</summary>
    public List<string> ParameterNames { get; set; } = [];
    /// <summary>Regel je Parameter: bestimmt wie der Startwert aus den Daten abgeleitet wird.</summary>
    public List<RegressionStartValueRules> Rules { get; set; } = [];
    /// <summary>Startwertformeln, ausgewertet mit YMin, YMax, YMean, XAtYMin, … — je eine pro Eintrag in <see cref="ParameterNames"/>.</summary>
    public List<string> SeedExpressions { get; set; }
    /// <summary>Abgeleitete Ausdruecke wie `mu = MEAN(A)`.</summary>
    public List<string> DerivedExpressions { get; set; }
    /// <summary>Relativer Pfad zur Illustrationsgrafik.</summary>
    public string ImagePath { get; set; }
}
