namespace Dortetro.Analysis.Wizard;

/// <summary>The role a column plays in the analysis wizard.</summary>
public enum WizardSlot
{
    Y,
    X,
    Group,
    Subject,
}
