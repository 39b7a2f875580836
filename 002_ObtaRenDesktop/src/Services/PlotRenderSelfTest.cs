using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ObtaRen.Core.Plots;
using Microsoft.Extensions.Logging;
using Dortetro.Analysis.Logging;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Hidden diagnostic: renders a contour and a 3D response surface built exactly as
/// the in-app pipeline builds them — including the same <see cref="SurfaceExtent"/>
/// the Response Surface Plot uses — through <see cref="PlotlyImageRenderer"/>.
/// Serves as a regression harness after any plot rendering or render-size change.
/// </summary>
/// <remarks>
/// <para>
/// <c>dotnet run --project src/ObtaRen.Desktop -- --render-selftest "C:\tmp\plotrender"</c>
/// </para>
/// <para>
/// Writes <c>contour.png</c>, <c>surface3d.png</c> and <c>selftest.log</c>, then exits.
/// </para>
/// </remarks>
public static class PlotRenderSelfTest
{
    /// <summary>
    /// Set only by InstallLogSink; while it is null, RunAsync leaves out the host diagnostics
    /// section.
    /// </summary>
    private static System.IO.StringWriter? _sink;

    /// <summary>
    /// Routes the stack's LogHost to a buffer that is appended to
    /// <c>selftest.log</c>. Must run before the first logger is created.
    /// </summary>
    public static void InstallLogSink()
    {
        _sink = new System.IO.StringWriter(CultureInfo.InvariantCulture);
        // Loggers created before this call keep the previous factory, which is why the sink must
        // be installed before the first logger.
        LogHost.SetFactory(new SelfTestLoggerFactory(_sink));
    }

    /// <summary>The <c>--render-selftest</c> folder from the command line, or null.</summary>
    public static string? FolderFrom(string[] args)
    {
        // The loop stops one short of the end so the folder argument after the flag always exists;
        // a trailing flag with no value yields null.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], "--render-selftest", StringComparison.Ordinal))
            {
                return args[i + 1];
            }
        }
        return null;
    }

    /// <summary>Renders the fixture set, writes <c>selftest.log</c> and shuts the application down.</summary>
    public static async Task RunAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var log = new System.IO.StringWriter(CultureInfo.InvariantCulture);

        log.WriteLine($"webview available: {WebViewSupport.IsAvailable}");

        var labels = new SurfaceLabels("Temp", "Time", "Yield");
        var points = new[]
        {
            new SurfaceRunPoint(1, -1, -1, 2.4, 2, false, false),
            new SurfaceRunPoint(2, 1, -1, 2.1, 2, false, false),
            new SurfaceRunPoint(3, 0, 0, 0.3, 0, false, true),
            new SurfaceRunPoint(4, 1, 1, 1.6, 2, false, false),
            new SurfaceRunPoint(5, 1.414, 0, 2.3, 2, false, false),
        };
        // This uses the same extent derivation as the Response Surface Plot: the coded box
        // covering the run points, padded by 0.02. Any mismatch with the app would hide
        // size-related regressions.
        var extent = SurfaceExtent.Coded.Covering(points.Select(p => (p.X, p.Y))).Padded(0.02);
        // 41 x 41 grid samples of x² + y² over that extent, giving a simple bowl with its minimum
        // at the centre.
        var surface = Bowl(41, extent);

        // The contours run from 0 to 2.2 in 14 levels. The two renders run one after the other, so
        // only one off-screen window exists at a time.
        await RenderAsync(folder, "contour.png",
            ResponseSurfaceSpecBuilder.BuildContourJson(surface, labels, points,
                colorMin: 0, colorMax: 2.2, contours: 14, extent: extent), log);
        await RenderAsync(folder, "surface3d.png",
            ResponseSurfaceSpecBuilder.BuildSurface3DJson(surface, labels, points,
                colorMin: 0, colorMax: 2.2, extent: extent), log);

        if (_sink is not null)
        {
            log.WriteLine("--- host diagnostics ---");
            log.Write(_sink.ToString());
            log.WriteLine("--- end host diagnostics ---");
        }
        // The log is written even when both renders fail, so a failed run still leaves its
        // diagnosis on disk.
        File.WriteAllText(Path.Combine(folder, "selftest.log"), log.ToString());

        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
    }

    private static async Task RenderAsync(string folder, string file, string? specJson, TextWriter log)
    {
        var path = Path.Combine(folder, file);
        try
        {
            // 900 x 640 is the fixed harness size; a failure is recorded in the log rather than
            // stopping the second render.
            var png = await PlotlyImageRenderer.TryRenderPngAsync(specJson, 900, 640);
            if (png is { Length: > 0 })
            {
                File.WriteAllBytes(path, png);
                log.WriteLine($"{file}: {png.Length} bytes");
            }
            else
            {
                log.WriteLine($"{file}: NO IMAGE (renderer returned nothing)");
            }
        }
        catch (Exception ex)
        {
            log.WriteLine($"{file}: FAILED {ex.GetType().Name}: {ex.Message}");
        }
    }

    private static double[,] Bowl(int n, SurfaceExtent extent)
    {
        var xs = extent.XAxis(n);
        var ys = extent.YAxis(n);
        var z = new double[n, n];
        for (var iy = 0; iy < n; iy++)
        {
            for (var ix = 0; ix < n; ix++)
            {
                // The array is indexed [row = y, column = x], which matches Plotly's z layout of
                // one row per y value.
                z[iy, ix] = xs[ix] * xs[ix] + ys[iy] * ys[iy];
            }
        }
        return z;
    }

    /// <summary>Runs the harness once the shell is alive on the UI thread.</summary>
    public static void Schedule(string folder)
    {
        // Background priority lets the shell finish starting up before the harness creates its own
        // window.
        Dispatcher.UIThread.Post(async () => await RunAsync(folder),
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Minimal formatting logger factory for the harness; every level is written.
    /// </summary>
    private sealed class SelfTestLoggerFactory : ILoggerFactory
    {
        private readonly TextWriter _writer;

        public SelfTestLoggerFactory(TextWriter writer) => _writer = writer;

        public void AddProvider(ILoggerProvider provider) { }

        public ILogger CreateLogger(string categoryName)
            => new SelfTestLogger(_writer, categoryName);

        public void Dispose() { }
    }

    private sealed class SelfTestLogger : ILogger
    {
        private readonly TextWriter _writer;
        private readonly string _category;

        public SelfTestLogger(TextWriter writer, string category)
        {
            _writer = writer;
            // Only the last dotted segment of the category is kept: "A.B.PlotlyHost" logs as
            // "PlotlyHost".
            _category = category[(category.LastIndexOf('.') + 1)..];
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(
            LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            // Hosts may log from several threads, and StringWriter does no locking of its own, so
            // writes are serialized on the writer.
            lock (_writer)
            {
                _writer.WriteLine($"  [{logLevel}] {_category}: {formatter(state, exception)}");
                if (exception is not null)
                {
                    _writer.WriteLine($"      {exception.GetType().Name}: {exception.Message}");
                }
            }
        }
    }
}
