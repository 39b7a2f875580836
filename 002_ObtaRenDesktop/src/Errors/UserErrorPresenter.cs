/*
 * Turns an exception caught in the desktop UI into a single message string for the user. Describe
 * checks the exception in a fixed order: first the structured Core, import and design-size
 * exception types, then JSON failures, then known English and German phrases in the raw message,
 * and last a fallback chosen by the calling context. A matched case returns localized resource
 * text, sometimes with the raw message inserted through Compose. The first match wins, so moving a
 * check can change which text a message gets.
 */
using System.Globalization;
using ObtaRen.Core.Generators;
using ObtaRen.Core.Import;
using ObtaRen.Core.Localization;
using ObtaRen.Desktop.Localization;

using System.Text.Json;
using System.Text.RegularExpressions;

namespace ObtaRen.Desktop.Errors;

/// <summary>
/// Translates engine/validation exceptions into user-facing messages.
/// Most messages are produced by Core's plain-English ArgumentException/
/// InvalidOperationException. This class maps the *known* patterns onto
/// helpful localized text with optional detail; anything unrecognized falls
/// back to a generic, context-specific message that still includes the raw
/// text (so the user can copy it for support).
/// </summary>
public static class UserErrorPresenter
{
    /// <summary>
    /// Only the final fallback reads the context argument. Every earlier branch depends only on the
    /// exception's type or its message text.
    /// </summary>
    public static string Describe(Exception ex, UserErrorContext context)
    {
        // A null message becomes empty, so the Contains and Regex calls below never get null and
        // an empty message simply matches nothing.
        string msg = ex.Message ?? string.Empty;

        // Structured Core exceptions carry their own localization key.
        // Map the well-known keys to UI messages; anything else shows the
        // already-localized core text.
        if (ex is CoreUserException cx)
        {
            // The three desirability keys are wrapped in the bounds-missing text, with the core's
            // localized message as its detail. Any other key returns the core text unchanged.
            return cx.Key switch
            {
                "Desirability.TargetMissing" or
                "Desirability.BoundsRequired" or
                "Desirability.TargetBetweenBounds" =>
                    Compose("Err.ResponseBoundsMissing", cx.LocalizedMessage),
                _ => cx.LocalizedMessage
            };
        }

        // Design Expert import errors already carry a localized message —
        // show it as-is.
        if (ex is DesignExpertImportException dx)
        {
            return dx.LocalizedMessage;
        }

        // Design size cancellation — the explanation is already localized.
        if (ex is DesignTooLargeException tooLarge)
        {
            return tooLarge.Message;
        }

        // Corrupt/invalid project file. Deserialize failures can surface as a
        // JsonException or wrapped in a context message.
        if (ex is JsonException || msg.Contains("Projektdatei konnte nicht gelesen werden",
                StringComparison.Ordinal))
        {
            // No detail is passed, so the underlying parse error is not shown. The German phrase
            // test is ordinal and matches only that exact wording and case.
            return Loc.T("Err.ProjectFileInvalid");
        }

        // Not enough runs for the model.
        var m = Regex.Match(msg, @"Need more runs \((\d+)\) than parameters \((\d+)\)");
        if (m.Success)
        {
            // For "Need more runs (5) than parameters (7)", group 1 is "5" and group 2 is "7".
            // They fill {0} and {1} of the resource text as strings, so culture affects only the
            // format call itself.
            return string.Format(CultureInfo.InvariantCulture,
                Loc.T("Err.NotEnoughRuns"), m.Groups[1].Value, m.Groups[2].Value);
        }

        // Response size mismatch (covers Simulate, Evaluate, and pasted columns).
        if (Regex.IsMatch(msg, @"Response length \d+ != \d+ runs"))
        {
            // The pattern needs digits on both sides, as in "Response length 10 != 12 runs". The
            // counts are not passed on to the user.
            return Loc.T("Err.ResponseIncomplete");
        }

        if (msg.Contains("Box-Cox requires strictly positive", StringComparison.Ordinal))
        {
            return Loc.T("Err.BoxCoxPositive");
        }
        if (msg.Contains("Box-Behnken design needs at least three", StringComparison.Ordinal))
        {
            return Loc.T("Err.BoxBehnkenNeedsThree");
        }
        if (msg.Contains("CCD needs at least two", StringComparison.Ordinal))
        {
            return Loc.T("Err.CcdNeedsTwo");
        }
        if (msg.Contains("definitive screening design needs at least two",
                StringComparison.Ordinal))
        {
            return Loc.T("Err.DsdNeedsTwo");
        }
        if (msg.Contains("No supported Plackett-Burman size", StringComparison.Ordinal))
        {
            return Loc.T("Err.PlackettBurmanTooManyFactors");
        }

        // From here on, branches that call Compose keep the raw engine message as detail, because
        // it names the specific factor or count involved.
        if (msg.Contains("32-bit mask limit", StringComparison.Ordinal))
        {
            return Compose("Err.TooManyFactorsBitMask", msg);
        }
        if (msg.Contains("supports continuous factors only", StringComparison.Ordinal) ||
            msg.Contains("support continuous/discrete factors only", StringComparison.Ordinal) ||
            msg.Contains("supports continuous and categorical factors", StringComparison.Ordinal))
        {
            return Compose("Err.ContinuousOnlyDesign", msg);
        }
        if (msg.Contains("mixture needs at least two components", StringComparison.Ordinal) ||
            msg.Contains("Mixture designs require MixtureComponent factors", StringComparison.Ordinal))
        {
            return Loc.T("Err.MixtureNeedsComponents");
        }
        if (msg.Contains("sum of the component lower bounds", StringComparison.Ordinal))
        {
            return Loc.T("Err.MixtureLowerBounds");
        }
        if (msg.Contains("All generated runs were infeasible", StringComparison.Ordinal))
        {
            return Loc.T("Err.ConstraintsInfeasible");
        }

        // Both conditions must hold: "Generator" with a capital G and one of the four phrases. A
        // message with only one of them falls through to the later checks.
        if (msg.Contains("Generator", StringComparison.Ordinal) &&
            (msg.Contains("must be of the form", StringComparison.Ordinal) ||
             msg.Contains("unknown factor", StringComparison.Ordinal) ||
             msg.Contains("generator is required", StringComparison.Ordinal) ||
             msg.Contains("exactly one generator", StringComparison.Ordinal)))
        {
            return Compose("Err.GeneratorInvalid", msg);
        }

        // This is the only phrase checked ignoring case, so a capitalized or lowercase start both
        // match.
        if (msg.Contains("split-plot design needs at least one hard-to-change factor",
                StringComparison.OrdinalIgnoreCase))
        {
            return Loc.T("Err.SplitPlotNeedsHardToChange");
        }

        // German and English phrasings of constraint parse errors map to the same key. The raw
        // message is kept because it shows which constraint failed.
        if (msg.Contains("Nebenbedingung", StringComparison.Ordinal) ||
            msg.Contains("Vergleichsoperator", StringComparison.Ordinal) ||
            msg.Contains("Unbekannte Komponente", StringComparison.Ordinal) ||
            msg.Contains("Empty constraint", StringComparison.Ordinal) ||
            msg.Contains("comparison operator", StringComparison.Ordinal) ||
            msg.Contains("Unknown component", StringComparison.Ordinal) ||
            msg.Contains("right-hand side is not a number", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("left-hand side of", StringComparison.Ordinal))
        {
            return Compose("Err.ConstraintInvalid", msg);
        }

        if (msg.Contains("Unter- und Obergrenze", StringComparison.Ordinal) ||
            msg.Contains("Zielwert fehlt", StringComparison.Ordinal) ||
            msg.Contains("Zielwert muss zwischen", StringComparison.Ordinal) ||
            msg.Contains("a Target goal requires TargetValue", StringComparison.Ordinal) ||
            msg.Contains("UpperBound must exceed LowerBound", StringComparison.Ordinal))
        {
            return Compose("Err.ResponseBoundsMissing", msg);
        }

        // Only an InvalidOperationException can take this path. If its text has none of the
        // phrases LooksLocalized rejects, it is shown as is, with no wrapper.
        if (ex is InvalidOperationException && LooksLocalized(msg))
        {
            return msg;
        }

        // Context values not listed here map to the generic report key, which still carries the
        // raw text through Compose.
        string key = context switch
        {
            UserErrorContext.NextStep => "Err.Fallback.Next",
            UserErrorContext.GenerateDesign => "Err.Fallback.Generate",
            UserErrorContext.Simulate => "Err.Fallback.Simulate",
            UserErrorContext.Evaluate => "Err.Fallback.Evaluate",
            UserErrorContext.SelectModel => "Err.Fallback.SelectModel",
            UserErrorContext.Optimize => "Err.Fallback.Optimize",
            UserErrorContext.LoadProject => "Err.Fallback.Load",
            UserErrorContext.SaveProject => "Err.Fallback.Save",
            UserErrorContext.ExportCsv => "Err.Fallback.Export",
            UserErrorContext.ImportDesignExpert => "Err.Fallback.Import",
            UserErrorContext.ImportMeasurements => "Err.Fallback.ImportData",
            UserErrorContext.Unexpected => "Err.Fallback.Unexpected",
            _ => "Err.Fallback.Report"
        };
        return Compose(key, msg);
    }

    /// <summary>
    /// The resource text is used as the format string with the detail as {0}. A placeholder of {1}
    /// or higher throws FormatException, and a text without {0} drops the detail.
    /// </summary>
    private static string Compose(string key, string detail) =>
        string.Format(CultureInfo.InvariantCulture, Loc.T(key), detail);

    /// <summary>
    /// This works by exclusion: it returns true unless one of three phrases appears, so an empty
    /// message counts as localized.
    /// </summary>
    private static bool LooksLocalized(string msg) =>
        !msg.Contains("must be", StringComparison.Ordinal) &&
        !msg.Contains("is required", StringComparison.Ordinal) &&
        !msg.Contains("Unbekannter Design-Typ", StringComparison.Ordinal);
}
