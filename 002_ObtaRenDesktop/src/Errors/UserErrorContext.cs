namespace ObtaRen.Desktop.Errors;

/// <summary>The user action that failed; picks the fallback message when an error has no own text.</summary>
public enum UserErrorContext
{
    Unexpected,
    LoadProject,
    SaveProject,
    ExportCsv,
    ExportReport,
    ImportDesignExpert,
    ImportMeasurements,
    GenerateDesign,
    Evaluate,
    Optimize,
    Simulate,
    SelectModel,
    NextStep,
}
