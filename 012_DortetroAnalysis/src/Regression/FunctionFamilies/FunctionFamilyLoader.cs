/*
 * Supplies the list of function families for regression, read once from JSON and kept in a static
 * cache for the whole process. LoadFromFile tries the given path first. It then looks for
 * FunctionFamilies.json under Analysis/Regression/FunctionFamilies beside the executing assembly,
 * then under the same subpath in the current directory, and finally falls back to a hard-coded
 * list. LoadAll and GetByName route through LoadFromFile, so every reader shares the first list
 * that was loaded. ClearCache resets that state so the next call searches again, while
 * LoadFromJson parses a string without touching the cache.
 */
using System.Reflection;
using System.Text.Json;

namespace Dortetro.Analysis.Regression.FunctionFamilies;

public static class FunctionFamilyLoader
{
    /// <summary>
    /// Null until the first load succeeds; once set, every load method returns this same list
    /// instance, so changes a caller makes to it are seen by all later callers.
    /// </summary>
    private static List<FunctionFamily> _cache;
    /// <summary>
    /// Guards both reads and writes of _cache; LoadAll calls LoadFromFile while already holding it,
    /// which works because C# locks are re-entrant for the same thread.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>Laedt Funktionsfamilien aus einer JSON-Datei.
    /// Fehlt die Datei, wird Analysis/Regression/FunctionFamilies/FunctionFamilies.json im Anwendungsverzeichnis,
    /// danach im Arbeitsverzeichnis gesucht; sonst gelten die eingebauten Familien. Ergebnis wird zwischengespeichert.</summary>
    public static List<FunctionFamily> LoadFromFile(string path)
    {
        lock (_lock)
        {
            // Once a list is cached the path argument is ignored, so a second call with a
            // different file still returns the first result.
            if (_cache != null) return _cache;
            if (File.Exists(path))
            {
                var t = File.ReadAllText(path);
                // A malformed file makes Deserialize throw before _cache is assigned, so a later
                // call retries the whole search; property names are matched case-sensitively
                // against FunctionFamily, as the serializer does by default.
                _cache = System.Text.Json.JsonSerializer.Deserialize<List<FunctionFamily>>(t);
                return _cache;
            }
            // Fallback: aus Anwendungsverzeichnis laden (relativ zum EXE)
            var exeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Same relative subpath that LoadAll builds, so a LoadAll call whose file is missing
            // checks this location a second time before moving on.
            var exePath = Path.Combine(exeDir, "Analysis", "Regression", "FunctionFamilies", "FunctionFamilies.json");
            if (File.Exists(exePath))
            {
                var t = File.ReadAllText(exePath);
                _cache = System.Text.Json.JsonSerializer.Deserialize<List<FunctionFamily>>(t);
                return _cache;
            }
            // Fallback 2: aus Arbeitsverzeichnis laden
            var baseDir = Directory.GetCurrentDirectory();
            // Resolved against the working directory at call time, which can differ from the
            // assembly folder when the program is started from elsewhere.
            var basePath = Path.Combine(baseDir, "Analysis", "Regression", "FunctionFamilies", "FunctionFamilies.json");
            if (File.Exists(basePath))
            {
                var t = File.ReadAllText(basePath);
                _cache = System.Text.Json.JsonSerializer.Deserialize<List<FunctionFamily>>(t);
                return _cache;
            }
            // Eingebaute Familien als letzter Fallback
            _cache = GetBuiltInFamilies();
            // The built-in list is cached like a loaded one, so a JSON file placed afterwards has
            // no effect until ClearCache is called.
            return _cache;
        }
    }

    /// <summary>Laedt die Standard-Funktionsfamilien vom Standardpfad.
    /// Pfad: Analysis/Regression/FunctionFamilies/FunctionFamilies.json im Ausführungsverzeichnis.</summary>
    public static List<FunctionFamily> LoadAll()
    {
        lock (_lock)
        {
            if (_cache != null) return _cache;
            // When GetDirectoryName yields null, "." makes the path relative to the current
            // directory instead.
            var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            var path = Path.Combine(baseDir, "Analysis", "Regression", "FunctionFamilies", "FunctionFamilies.json");
            // Re-enters the lock held here; LoadFromFile checks the cache again and then runs the
            // full fallback chain.
            return LoadFromFile(path);
        }
    }

    /// <summary>Sucht eine Familie nach Anzeigename (Name, case-insensitive).</summary>
    public static FunctionFamily GetByName(string name)
        => LoadAll().Find(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Leert den Cache, sodass der naechste Aufruf die Familien neu laedt.</summary>
    public static void ClearCache()
    {
        // Only drops the reference; lists already handed out keep their contents.
        lock (_lock) _cache = null;
    }

    /// <summary>Laedt Funktionsfamilien ohne Dateizugriff aus einem JSON-String.</summary>
    public static List<FunctionFamily> LoadFromJson(string json)
        => System.Text.Json.JsonSerializer.Deserialize<List<FunctionFamily>>(json);

    /// <summary>
    /// Each entry's Rules line up by index with ParameterNames, one rule per parameter. For
    /// example, Sigmoidal 4P (log) seeds Bot from YMin, Top from YMax and lEC50 from XAtYMid, and
    /// gives Slope None. The collection initializers add to the empty lists that FunctionFamily
    /// creates, while SeedExpressions, DerivedExpressions and ImagePath stay null for these
    /// entries.
    /// </summary>
    private static List<FunctionFamily> GetBuiltInFamilies() => new()
    {
        // Sigmoidal — Stimulation
        new FunctionFamily
        {
            // Names are what GetByName matches, ignoring case, so of two entries differing only in
            // case just the earlier one can be found.
            Name = "Sigmoidal 3P (log)",
            Category = "Sigmoidal — Stimulation",
            Description = "3-parameter sigmoidal. X = log₁₀(dose).",
            Term = "Bot+(Top-Bot)/(1+10^(lEC50-x))",
            ParameterNames = { "Bot", "Top", "lEC50" },
            Rules = { RegressionStartValueRules.YMin, RegressionStartValueRules.YMax, RegressionStartValueRules.XAtYMid }
        },
        new FunctionFamily
        {
            Name = "Sigmoidal 3P (conc)",
            Category = "Sigmoidal — Stimulation",
            Description = "3-parameter sigmoidal. X = concentration.",
            Term = "Bot+(Top-Bot)*x/(EC50+x)",
            ParameterNames = { "Bot", "Top", "EC50" },
            Rules = { RegressionStartValueRules.YMin, RegressionStartValueRules.YMax, RegressionStartValueRules.XAtYMid }
        },
        new FunctionFamily
        {
            Name = "Sigmoidal 4P — Variable Slope (log)",
            Category = "Sigmoidal — Stimulation",
            Description = "4-parameter sigmoidal with Hill slope. X = log₁₀(dose).",
            Term = "Bot + (Top-Bot)/(1+10^((lEC50-x)*Slope))",
            ParameterNames = { "Bot", "Top", "lEC50", "Slope" },
            Rules = { RegressionStartValueRules.YMin, RegressionStartValueRules.YMax, RegressionStartValueRules.XAtYMid, RegressionStartValueRules.None }
        },
        new FunctionFamily
        {
            Name = "Sigmoidal 4P — Variable Slope (conc)",
            Category = "Sigmoidal — Stimulation",
            Description = "4-parameter sigmoidal with Hill slope. X = concentration.",
            Term = "Bot + (x^Slope)*(Top-Bot)/(x^Slope + EC50^Slope)",
            ParameterNames = { "Bot", "Top", "EC50", "Slope" },
            Rules = { RegressionStartValueRules.YMin, RegressionStartValueRules.YMax, RegressionStartValueRules.XAtYMid, RegressionStartValueRules.None }
        },
        // Binding / Kinetics
        new FunctionFamily
        {
            Name = "Saturation Binding",
            Category = "Binding / Kinetics",
            Description = "One-site specific binding: Bmax·x/(Kd+x)",
            Term = "(Bmax*x)/(Kd+x)",
            ParameterNames = { "Bmax", "Kd" },
            Rules = { RegressionStartValueRules.YMax, RegressionStartValueRules.XAtYMid }
        },
        // Polynomial
        new FunctionFamily
        {
            Name = "Quadratic Polynomial",
            Category = "Polynomial",
            Description = "Y = a·x² + b·x + c",
            Term = "a * x * x + b * x + c",
            ParameterNames = { "a", "b", "c" },
            Rules = { RegressionStartValueRules.None, RegressionStartValueRules.None, RegressionStartValueRules.None }
        },
        // Exponential
        new FunctionFamily
        {
            Name = "Exponential Decay 2P",
            Category = "Exponential",
            Description = "Y = b1·exp(−b2·x)",
            Term = "b1*exp(-b2*x)",
            ParameterNames = { "b1", "b2" },
            Rules = { RegressionStartValueRules.YMax, RegressionStartValueRules.OneOverXMedian }
        },
        // Other
        new FunctionFamily
        {
            Name = "Gaussian Peak",
            Category = "Other",
            Description = "Gaussian bell curve",
            Term = "(b1/b2) * exp(-0.5*((x-b3)/b2)^2)",
            ParameterNames = { "b1", "b2", "b3" },
            Rules = { RegressionStartValueRules.YMax, RegressionStartValueRules.None, RegressionStartValueRules.XAtYMax }
        },
        new FunctionFamily
        {
            Name = "Power Law",
            Category = "Other",
            Description = "Y = b1·x^b2",
            Term = "b1*x^b2",
            ParameterNames = { "b1", "b2" },
            Rules = { RegressionStartValueRules.YMax, RegressionStartValueRules.None }
        },
        // Binding / Kinetics
        new FunctionFamily
        {
            Name = "Langmuir Isotherm",
            Category = "Binding / Kinetics",
            Description = "Langmuir adsorption: Y = b1·b2·x/(1+b2·x)",
            Term = "b1*b2*x*((1+b2*x)^(-1))",
            ParameterNames = { "b1", "b2" },
            Rules = { RegressionStartValueRules.YMax, RegressionStartValueRules.XAtYMid }
        }
    };
}
