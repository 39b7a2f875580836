namespace ObtaRen.Desktop.ViewModels;

/// <summary>The work areas of the step navigation; a <see cref="NavNode"/> opens one of them.</summary>
public enum WizardArea
{
    Design,
    Evaluate,
    ModelSelection,
    Optimize,
    Simulate,
}
