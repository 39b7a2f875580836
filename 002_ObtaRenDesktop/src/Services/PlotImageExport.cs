using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using ObtaRen.Core.Plots;
using ObtaRen.Desktop.Localization;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Plot image export. <see cref="Render"/> returns a PNG that is saved to a file
/// or copied to the clipboard.
/// </summary>
/// <remarks>
/// The plot is rendered off screen at a fixed size, so the exported image does not
/// depend on the size of the control on screen. The clipboard image and the saved
/// image both come from the single <see cref="Render"/> call.
/// </remarks>
public static class PlotImageExport
{
    /// <summary>The exported image width in pixels.</summary>
    public const int Width = 1920;

    /// <summary>The exported image height in pixels.</summary>
    public const int Height = 1080;

    /// <summary>
    /// The plot image: the control rendered at <see cref="Width"/> x
    /// <see cref="Height"/>, PNG-encoded.
    /// </summary>
    public static byte[] Render(Control plot)
        => ReportPlotRenderer.RenderVisualPng(plot, Width, Height);

    /// <summary>
    /// Copies the plot image to the clipboard as a bitmap.
    /// </summary>
    public static async Task CopyAsync(TopLevel? topLevel, Control plot)
    {
        // No clipboard, as on a headless or detached top level, makes the copy a silent no-op, and
        // nothing is rendered.
        var clipboard = topLevel?.Clipboard;
        if (clipboard is null)
        {
            return;
        }

        // An empty PNG means the render produced nothing; copying or saving it would hand the user
        // a blank image, so both paths stop here.
        var png = Render(plot);
        if (png.Length == 0)
        {
            return;
        }

        // The bitmap decodes from this stream while it is constructed, so the stream can be
        // released at the end of the method while the bitmap lives on in the transfer.
        using var stream = new MemoryStream(png);
#pragma warning disable CA2000 // Dispose owned by the transfer item.
        var bitmap = new Bitmap(stream);
        var transfer = new DataTransfer();
        transfer.Add(DataTransferItem.Create(DataFormat.Bitmap, bitmap));
#pragma warning restore CA2000
        await clipboard.SetDataAsync(transfer);
    }

    /// <summary>
    /// Saves the plot image to a PNG file the user picks, suggesting a name built
    /// from the plot title and the current time.
    /// </summary>
    public static async Task SaveAsync(TopLevel? topLevel, Control plot, string title)
    {
        // The plot is rendered before the picker opens, so a render that yields nothing never
        // shows the user a save dialog.
        var storage = topLevel?.StorageProvider;
        if (storage is null)
        {
            return;
        }

        var png = Render(plot);
        if (png.Length == 0)
        {
            return;
        }

        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = Loc.T("Block.Menu.SavePlotAs"),
            SuggestedFileName = SuggestFileName(title, DateTime.Now),
            DefaultExtension = "png",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("PNG") { Patterns = new[] { "*.png" } },
            },
        });

        // A null file means the user cancelled the picker; nothing is written.
        if (file is null)
        {
            return;
        }

        await SafeStorageWriter.WriteBytesAsync(file, png);
    }

    /// <summary>
    /// <c>Title_yyyyMMdd-HHmmss.png</c>; an empty title falls back to <c>Plot</c>.
    /// </summary>
    public static string SuggestFileName(string title, DateTime timestamp)
    {
        // The title is free text, so it is sanitized rather than handed to the
        // picker verbatim.
        var stem = Sanitize(title);
        // A title that sanitizes to nothing, such as "  " or "///", still yields a usable name
        // like Plot_20240131-094500.png.
        if (stem.Length == 0)
        {
            stem = "Plot";
        }

        // Invariant culture keeps the digits and separators fixed whatever the user's locale.
        return stem + "_" + timestamp.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".png";
    }

    /// <summary>
    /// Replaces whitespace and the characters a file name cannot carry with single
    /// dashes, and caps the result at 80 characters.
    /// </summary>
    private static string Sanitize(string title)
    {
        // Null, empty and whitespace-only titles all produce an empty stem, which the caller
        // replaces with Plot.
        if (string.IsNullOrWhiteSpace(title))
        {
            return string.Empty;
        }

        char[] invalid = Path.GetInvalidFileNameChars();
        var stem = new System.Text.StringBuilder(title.Length);
        foreach (var ch in title.Trim())
        {
            if (char.IsWhiteSpace(ch) || Array.IndexOf(invalid, ch) >= 0)
            {
                // Runs of whitespace or invalid characters collapse to one dash, and a leading run
                // adds none: " a  b?c " becomes "a-b-c".
                if (stem.Length > 0 && stem[^1] != '-')
                {
                    stem.Append('-');
                }
            }
            else
            {
                stem.Append(ch);
            }
        }

        // Trailing dots are trimmed as well as dashes, since a name ending in a dot is awkward on
        // Windows.
        var sanitized = stem.ToString().TrimEnd('-', '.');
        // Cutting at 80 can expose a new trailing dash or dot, so the trim runs again after the
        // cut.
        return sanitized.Length > 80 ? sanitized[..80].TrimEnd('-', '.') : sanitized;
    }
}
