using System.Globalization;

namespace Dortetro.Output.Formatting;

/// <summary>P4-3: tag-pola delegata na <see cref="StatNumberFormat"/> z dynamicznym
/// dostawcą kultury — używa <see cref="CultureInfo.CurrentUICulture"/> w czasie
/// formatowania, więc zmiana języka UI jest widoczna bez restartu.</summary>
public sealed class LocalizedNumberFormatter : INumberFormatter
{
    /// <summary>
    /// Resolved on every format call rather than captured once, so a culture change takes effect
    /// immediately.
    /// </summary>
    private readonly Func<CultureInfo> _cultureProvider;
    private readonly int _pValueDecimals;
    private readonly int _effectSizeDecimals;
    private readonly int _descriptiveDecimals;

    /// <summary>Default: current UI culture, 3 position-after odciętej dla p,
    /// 2 dla effect sizes i descriptives.</summary>
    public LocalizedNumberFormatter(
        Func<CultureInfo>? cultureProvider = null,
        int pValueDecimals = StatNumberFormat.DefaultPValueDecimals,
        int effectSizeDecimals = StatNumberFormat.DefaultEffectSizeDecimals,
        int descriptiveDecimals = StatNumberFormat.DefaultDescriptiveDecimals)
    {
        // Default provider reads CurrentUICulture, not CurrentCulture, so number style follows the
        // UI language.
        _cultureProvider = cultureProvider ?? (() => CultureInfo.CurrentUICulture);
        _pValueDecimals = pValueDecimals;
        _effectSizeDecimals = effectSizeDecimals;
        _descriptiveDecimals = descriptiveDecimals;
    }

    /// <summary>Konstruktor dla test code / explicit culture (nie zmienia się
    /// w czasie przetwarzania).</summary>
    public LocalizedNumberFormatter(CultureInfo culture)
        : this(() => culture)
    {
    }

    /// <summary>
    /// Evaluated per access; two calls may return different cultures if the UI language changes in
    /// between.
    /// </summary>
    public CultureInfo Culture => _cultureProvider();

    public string FormatPValue(double p)
        => StatNumberFormat.PValue(p, Culture, _pValueDecimals);

    public string FormatPValueStatement(double p, string symbol = "p")
        => StatNumberFormat.PValueStatement(p, Culture, symbol, _pValueDecimals);

    public string FormatEffectSize(double value)
        => StatNumberFormat.EffectSize(value, Culture, _effectSizeDecimals);

    /// <summary>
    /// Test statistics always use 2 decimals; no constructor parameter changes this.
    /// </summary>
    public string FormatTestStatistic(double value)
        => StatNumberFormat.TestStatistic(value, Culture, 2);

    public string FormatDescriptive(double value)
        => StatNumberFormat.Descriptive(value, Culture, _descriptiveDecimals);

    public string FormatNumber(double value, int decimals)
        => StatNumberFormat.Number(value, Culture, decimals);
}
