namespace ObtaRen.Core.DataTable;

/// <summary>Where clipboard contents came from: this program's own copy, or another program.</summary>
public enum ClipboardOrigin
{
    Own,
    Foreign,
}
