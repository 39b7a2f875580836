namespace Dortetro.Output.Formatting;

/// <summary>P4-3: globalny rejestr INumberFormatter. Przypisanie null
/// przywraca domyślny <see cref="LocalizedNumberFormatter"/>.</summary>
public static class NumberFormatterRegistry
{
    /// <summary>
    /// volatile so a formatter swapped on one thread is seen by readers on others without locking.
    /// </summary>
    private static volatile INumberFormatter _default = new LocalizedNumberFormatter();

    public static INumberFormatter Default
    {
        get => _default;
        // Null resets to a fresh default instead of storing null, so Default is never null.
        set => _default = value ?? new LocalizedNumberFormatter();
    }
}
