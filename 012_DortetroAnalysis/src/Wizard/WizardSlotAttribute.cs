namespace Dortetro.Analysis.Wizard;

/// <summary>
/// Marks a property as participating in the wizard column assignment protocol.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class WizardSlotAttribute : Attribute
{
    public WizardSlot Slot { get; }
    /// <summary>
    /// Settable so the order can also be given as a named argument; defaults to 0.
    /// </summary>
    public int Order { get; set; }

    public WizardSlotAttribute(WizardSlot slot, int order = 0)
    {
        Slot = slot;
        Order = order;
    }
}
