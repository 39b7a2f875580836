namespace ObtaRen.Desktop.Services;

public static class ReportPlotRenderer
{
    // Layout size of the fallback rendering; the bitmap is produced at 3x.
    private const int Width = 780;
    private const int Height = 540;
    /// <summary>
    /// Multiplier for the fallback bitmap: 780x540 layout becomes a 2340x1620 PNG at 288 DPI.
    /// </summary>
    private const int Scale = 3;

    public static IReadOnlyDictionary<Dortetro.Output.Blocks.OutputBlock, byte[]> Render(
        IEnumerable<ReportPlotRequest> plots)
    {
        // Blocks the caller until every plot is rendered; the async path continues on the captured
        // context because the controls it builds need the UI thread, so on that thread the
        // dispatcher keeps running until the rendering completes.
        var task = RenderAsync(plots, default);
        if (!task.IsCompleted && Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            var cts = new CancellationTokenSource();
            task.ContinueWith(_ => cts.Cancel(), TaskScheduler.Default);
            Avalonia.Threading.Dispatcher.UIThread.MainLoop(cts.Token);
        }
        return task.GetAwaiter().GetResult();
    }

    public static async Task<IReadOnlyDictionary<Dortetro.Output.Blocks.OutputBlock, byte[]>> RenderAsync(
        IEnumerable<ReportPlotRequest> plots,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plots);
        var images = new Dictionary<Dortetro.Output.Blocks.OutputBlock, byte[]>();
        foreach (var plot in plots)
            images[plot.Block] = await RenderOneAsync(plot, cancellationToken).ConfigureAwait(true);
        return images;
    }

    private static async Task<byte[]> RenderOneAsync(ReportPlotRequest plot, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(plot.SpecJson))
        {
            var real = await PlotlyImageRenderer
                .TryRenderPngAsync(plot.SpecJson, 2340, 1620, cancellationToken)
                .ConfigureAwait(true);
            // A null or empty result from the Plotly path falls through to the scatter drawing.
            if (real is { Length: > 0 })
                return real;
        }

        // Fallback when the Plotly rendering is unavailable: paint a scatter
        // plot from the request's data.
        return RenderPng(
            new ObtaRen.Desktop.Controls.ScatterPlotControl
            {
                X = plot.X,           Y = plot.Y,
                XName = plot.XName,   YName = plot.YName,
                ConnectLine = plot.ConnectLine,
                ReferenceY = plot.ReferenceY,
            });
    }

    /// <summary>
    /// Renders any Avalonia control to PNG on a white background, scaled up
    /// to fit within the given maximum pixel dimensions.
    /// </summary>
    public static byte[] RenderVisualPng(
        Avalonia.Controls.Control control,
        int maxWidth,
        int maxHeight)
    {
        if (control.Bounds.Width <= 0 || control.Bounds.Height <= 0)
        {
            // The host hasn't laid the control out (e.g. headless tests
            // calling Save()). Manually measure+arrange to its preferred
            // bounds so RenderTargetBitmap captures non-empty pixels.
            var size = new Avalonia.Size(maxWidth, maxHeight);
            control.Measure(size);
            control.Arrange(new Avalonia.Rect(size));
        }
        var visibleSize = control.Bounds.Size;
        // A control that still has no area after layout yields an empty array rather than a
        // zero-sized bitmap.
        if (visibleSize.Width <= 0 || visibleSize.Height <= 0) return Array.Empty<byte>();
        // Only ever scales up: a 390x270 control with 2340x1620 limits gets factor 6, a control
        // already larger keeps factor 1.
        var scaleFactor = Math.Max(1.0, Math.Min(maxWidth / visibleSize.Width, maxHeight / visibleSize.Height));
        var pixelSize = new Avalonia.PixelSize(
            Math.Max(1, (int)Math.Round(visibleSize.Width  * scaleFactor)),
            Math.Max(1, (int)Math.Round(visibleSize.Height * scaleFactor)));
        using var temp = new Avalonia.Media.Imaging.RenderTargetBitmap(
            pixelSize,
            new Avalonia.Vector(96 * scaleFactor, 96 * scaleFactor));
        temp.Render(control);
        using var flattened = new Avalonia.Media.Imaging.RenderTargetBitmap(
            pixelSize,
            new Avalonia.Vector(96, 96));
        using (var context = flattened.CreateDrawingContext())
        {
            var target = new Avalonia.Rect(0, 0, pixelSize.Width, pixelSize.Height);
            context.DrawRectangle(Avalonia.Media.Brushes.White, null, target);
            // The source rectangle is in the bitmap's pixels: the whole image, not its size in
            // device-independent units (which at 96 × scale DPI is only its top-left corner).
            context.DrawImage(temp, target, target);
        }
        using var ms = new MemoryStream();
        flattened.Save(ms);
        return ms.ToArray();
    }

    private static byte[] RenderPng(Avalonia.Controls.Control control)
    {
        var size = new Avalonia.Size(Width, Height);
        var wrap = new Avalonia.Controls.Border
        {
            Width = Width, Height = Height,
            Background = Avalonia.Media.Brushes.White,
            Child = control,
        };
        // The wrapper is never attached to a window, so layout has to be run by hand before
        // rendering.
        wrap.Measure(size);
        wrap.Arrange(new Avalonia.Rect(size));
        // Same 3x as the Scale constant; both the pixel size and the 288 DPI must change together.
        var pixelSize = new Avalonia.PixelSize(Width * Scale, Height * Scale);
        var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(pixelSize, new Avalonia.Vector(96.0 * Scale, 96.0 * Scale));
        bmp.Render(wrap);
        using var ms = new MemoryStream();
        bmp.Save(ms);
        return ms.ToArray();
    }
}
