using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Win32;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Whether the host has a web browser control at all. No <c>Avalonia.Controls.WebView</c>
/// type is referenced directly.
/// </summary>
public static class WebViewSupport
{
    private static bool? _available;

    /// <summary>Forces the answer (tests); <c>null</c> restores real detection.</summary>
    public static bool? Override { get; set; }

    /// <summary>True when the certificate exports can be rendered and printed in-app.</summary>
    public static bool IsAvailable => Override ?? (_available ??= Probe());

    /// <summary>Test hook: re-evaluates availability on the next query.</summary>
    public static void Reset() => _available = null;

    private static bool Probe()
    {
        // Without a desktop lifetime there is no web view to host.
        if ((Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime) == null)
        {
            return false;
        }

        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // Only Windows checks the registry; on other platforms the control is assumed to be
            // present.
            return true;
        }

        return WindowsWebView2Installed();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool WindowsWebView2Installed()
    {
        // The WebView2 Runtime client key with a real pv version; "0.0.0.0" counts as absent.
        string[] keys =
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
        };
        // Both machine-wide and per-user installs count, in the 32- and 64-bit registry views; the
        // first real version found wins.
        foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (string key in keys)
            {
                try
                {
                    using RegistryKey? client = hive.OpenSubKey(key);
                    if (client?.GetValue("pv") is string pv && !string.IsNullOrWhiteSpace(pv)
                                                            && pv != "0.0.0.0")
                    {
                        return true;
                    }
                }
                catch (Exception)
                {
                    // Registry unreadable — try next.
                }
            }
        }

        return false;
    }
}
