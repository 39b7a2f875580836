using System.Text.Json.Serialization;

namespace Dortetro.Analysis.Regression;

/// <summary>Datenpunkt der Regression: Praediktorwerte in <see cref="XValues"/> (der erste ist der primäre Wert <see cref="X"/>),
/// Zielwert y und optional ein Gruppenname.</summary>
public class XYTuple
{
    /// <summary>Gruppenname; null fuer Daten ohne Gruppierung.</summary>
    public string Group { get; set; }

    /// <summary>Primary-Praediktor = erster Wert aus <see cref="XValues"/>, NaN wenn keiner vorhanden. Wird nicht serialisiert.</summary>
    [JsonIgnore]
    public double X
    {
        // This is read-only and derived from XValues. A null or empty array gives NaN instead of
        // throwing.
        get => XValues?.Length > 0 ? XValues[0] : double.NaN;
    }

    /// <summary>Zielwert der Regressionsfunktion y = f(x).</summary>
    public double Y { get; set; }
    /// <summary>Wahr wenn der X-Wert fehlt.</summary>
    public bool XMissing { get; set; }
    /// <summary>Wahr wenn der Y-Wert fehlt.</summary>
    public bool YMissing { get; set; }
    /// <summary>Wahr wenn der Gruppenname fehlt.</summary>
    public bool GroupMissing { get; set; }

    /// <summary>Alle Praediktorwerte des Punkts; <see cref="XValues"/>[0] ist der Primary.</summary>
    public double[] XValues { get; set; }

    /// <summary>
    /// The array starts empty rather than null, so X yields NaN for a default-constructed instance.
    /// </summary>
    public XYTuple() { XValues = Array.Empty<double>(); }

    /// <summary>Konstruktor für einen einzelnen Praediktor + y. Gruppenname wird als missing markiert,
    /// da hier keine Gruppe vorliegt.</summary>
    public XYTuple(double x, double y, bool xMissing = false, bool yMissing = false)
    {
        Y = y;
        XValues = [x];
        // Group stays null here and GroupMissing is set, so callers can tell ungrouped points
        // apart from points with an empty group name.
        GroupMissing = true;
        XMissing = xMissing;
        YMissing = yMissing;
    }

    /// <summary>Konstruktor für einen einzelnen Praediktor + y + expliziten Gruppennamen (gruppierte Datensätze).</summary>
    public XYTuple(double x, double y, string group, bool xMissing = false, bool yMissing = false, bool groupMissing = false)
    {
        Y = y;
        XValues = [x];
        Group = group;
        XMissing = xMissing;
        YMissing = yMissing;
        GroupMissing = groupMissing;
    }

    /// <summary>Konstruktor mit vollständigem Vektor-X (Mehrfach-Praediktor) — XValues[0] ist der Primary.</summary>
    public XYTuple(double[] xValues, double y, string group, bool xMissing = false, bool yMissing = false, bool groupMissing = false)
    {
        // The array is stored as passed, so later changes by the caller are visible here. A null
        // array makes X return NaN.
        XValues = xValues;
        Y = y;
        Group = group;
        XMissing = xMissing;
        YMissing = yMissing;
        GroupMissing = groupMissing;
    }
}
