namespace ObtaRen.Desktop.ViewModels;

/// <summary>The response transformation chosen for the analysis; Auto lets the fit pick it.</summary>
public enum TransformChoice
{
    Auto,
    None,
    Log,
    Sqrt,
    Inverse,
    BoxCox,
}
