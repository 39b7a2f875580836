namespace Dortetro.DataTable.Preprocessing;

/// <summary>Base of a log or antilog preprocessing step.</summary>
public enum LogBase
{
    Ln,
    Log10,
    Log2,
}
