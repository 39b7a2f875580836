using System.Runtime.Versioning;
using Microsoft.Win32;

namespace ObtaRen.Desktop.Installation;

/// <summary>
/// Per-user (HKCU) association of the project files with this program, so a double-click starts
/// ObtaRen with the file as its argument. Run from Velopack's install, update and uninstall hooks.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsFileAssociations
{
    private const string ProgId = "ObtaRen.Project";

    private static readonly string[] Extensions = [".doeprj", ".doejson"];

    public static void Register()
    {
        string? exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return;

        using (RegistryKey progId = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProgId}"))
        {
            progId.SetValue(null, "ObtaRen project");
            using RegistryKey icon = progId.CreateSubKey("DefaultIcon");
            icon.SetValue(null, $"\"{exe}\",0");
            using RegistryKey command = progId.CreateSubKey(@"shell\open\command");
            command.SetValue(null, $"\"{exe}\" \"%1\"");
        }

        foreach (string ext in Extensions)
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ext}");
            key.SetValue(null, ProgId);
        }

        NotifyShell();
    }

    public static void Unregister()
    {
        foreach (string ext in Extensions)
        {
            // Only an extension still pointing at ObtaRen is removed; another program's claim stays.
            using (RegistryKey? key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ext}"))
            {
                if (key?.GetValue(null) as string != ProgId) continue;
            }
            Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ext}", throwOnMissingSubKey: false);
        }

        Registry.CurrentUser.DeleteSubKeyTree($@"Software\Classes\{ProgId}", throwOnMissingSubKey: false);
        NotifyShell();
    }

    /// <summary>Tells Explorer the associations changed (SHCNE_ASSOCCHANGED), so icons refresh.</summary>
    private static void NotifyShell() => SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
