using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ObtaRen.Desktop.Controls;
using Avalonia.Threading;

namespace ObtaRen.Desktop.Services;

/// <summary>Renders a Plotly spec json to PNG off-screen via Plotly.js's own toImage.</summary>
public static class PlotlyImageRenderer
{
    // A cold first render can be slow; give it headroom before giving up.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// PNG bytes of the spec at the given size, or null if unavailable/failed.
    /// The view is polled until it returns an image or the timeout expires.
    /// </summary>
    public static async System.Threading.Tasks.Task<byte[]?> TryRenderPngAsync(
        string? specJson, int width, int height,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Without a web view, or with no spec or no positive size, there is nothing to render, so
        // this returns null up front rather than opening a window.
        if (!WebViewSupport.IsAvailable
            || string.IsNullOrWhiteSpace(specJson)
            || width <= 0 || height <= 0)
        {
            return null;
        }

        Window? window = null;
        try
        {
            var view = new PlotlySpecView { Width = width, Height = height };
            // The window has to be shown for the web view to load and lay out; it is borderless
            // and kept out of the taskbar, and is closed in the finally block.
            window = new Window
            {
                // Show AT the target size so Plotly's responsive layout keeps it.
                Width = width,
                Height = height,
                SystemDecorations = SystemDecorations.None,
                ShowInTaskbar = false,
                Position = new Avalonia.PixelPoint(50, 50),
                Content = view,
            };
            window.Show();

            // A null host means the web view did not come up, so no export call is possible.
            if (view.Host is null)
            {
                return null;
            }

            view.SpecJson = specJson;

            using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked source ends the loop on the caller's cancellation or after 30 seconds,
            // whichever comes first.
            cts.CancelAfter(Timeout);

            while (!cts.IsCancellationRequested)
            {
                // Give Plotly time to lay out the first frame, then ask it
                // for the image.
                await System.Threading.Tasks.Task.Delay(250, cts.Token).ConfigureAwait(true);
                // An empty or undecodable result means Plotly has not drawn yet; the loop asks
                // again every 250 ms.
                var dataUri = await view.Host.ExportImageAsync("png", width, height, "white", cts.Token).ConfigureAwait(true);
                var bytes = DecodeDataUri(dataUri);
                if (bytes is { Length: > 0 })
                {
                    return bytes;
                }
                // Not rendered yet — retry until the timeout expires.
            }
            // The timeout or cancellation expired before any image came back. If Delay itself is
            // cancelled, the catch below returns null instead.
            return null;
        }
        catch (Exception)
        {
            // Rendering is best-effort: never let a render / capture hiccup
            // fail the caller.
            return null;
        }
        finally
        {
            // Close runs on every exit path, including the early return when the host is missing,
            // so no hidden window is left open.
            try { window?.Close(); }
            catch (Exception) { /* best-effort cleanup */ }
        }
    }

    /// <summary>Base64 payload of an <c>image/png</c> data uri, or null.</summary>
    internal static byte[]? DecodeDataUri(string? dataUri)
    {
        if (string.IsNullOrEmpty(dataUri))
        {
            return null;
        }
        var comma = dataUri.IndexOf(',', StringComparison.Ordinal);
        // The input must start with "data:" and contain a comma. Everything after the first comma
        // is read as base64, whatever the declared media type.
        if (comma < 0 || !dataUri.StartsWith("data:", StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            // Malformed base64 throws FormatException, which is mapped to null so callers treat it
            // the same as "not rendered yet".
            return Convert.FromBase64String(dataUri[(comma + 1)..]);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
