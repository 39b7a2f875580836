using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace ObtaRen.Desktop.Services;

/// <summary>
/// Ensures only one ObtaRen instance is running and enables file-to-open-with support.
/// First launch: acquires a named mutex and starts a pipe server.
/// Subsequent launches: forwards the project file path to the running instance via the
/// pipe, then exits.
/// </summary>
internal static class SingleInstanceGuard
{
    // The mutex is claimed in the cross-session namespace (\Global\) first, so a
    // second instance started from another session of the same user is detected;
    // the session namespace (\Local\) is the fallback. Mutex and pipe names carry
    // a per-user scope so different users on one machine do not share them.
    private const string MutexBaseName = "ObtaRen-SingleInstance";
    private const string PipeBaseName = "ObtaRen-OpenFile";

    /// <summary>Fixed-length hex scope so identifiers compare bytewise and do not depend on the account name's encoding.</summary>
    internal static string UserScope { get; } = ComputeUserScope();

    /// <summary>The mutex the surviving claim ended up on. Diagnostics only.</summary>
    internal static string ActiveMutexName { get; private set; } = string.Empty;

    /// <summary>
    /// True when the cross-session namespace was unavailable and the guard fell
    /// back to the session one. Set instead of being surfaced as a dialog so the
    /// fallback cannot itself become a reason to refuse to start.
    /// </summary>
    internal static bool IsSessionScopedFallback { get; private set; }

    internal static string GlobalMutexName => $"Global\\{MutexBaseName}-{UserScope}";
    internal static string LocalMutexName => $"Local\\{MutexBaseName}-{UserScope}";
    internal static string PipeName { get; } = $"{PipeBaseName}-{UserScope}";

    private static Mutex? _mutex;
    public static bool IsPrimary { get; private set; }

    /// <summary>
    /// Claim instance ownership. IsPrimary is only set when the claim actually
    /// succeeds.
    /// </summary>
    public static bool TryBecomePrimary()
    {
        // Cross-session namespace first (see header comment). If that claim is
        // unavailable, session-scoped remains as the degraded but always-working
        // path so the application never refuses to start over a mutex.
        switch (TryClaim(GlobalMutexName, out var mutex))
        {
            case ClaimOutcome.Created:
                _mutex = mutex;
                ActiveMutexName = GlobalMutexName;
                IsPrimary = true;
                return true;
            // Another instance owns the mutex; the handle is still kept so this process can
            // forward and exit.
            case ClaimOutcome.AlreadyHeld:
                _mutex = mutex;
                ActiveMutexName = GlobalMutexName;
                IsPrimary = false;
                return false;
            // Unavailable global claim: the result of the local claim decides, and an unavailable
            // local claim counts as not primary.
            default:
                IsSessionScopedFallback = true;
                ActiveMutexName = LocalMutexName;
                var localClaim = TryClaim(LocalMutexName, out var localMutex);
                _mutex = localMutex;
                IsPrimary = localClaim == ClaimOutcome.Created;
                return IsPrimary;
        }
    }

    private enum ClaimOutcome
    {
        Created,
        AlreadyHeld,
        Unavailable,
    }

    private static ClaimOutcome TryClaim(string name, out Mutex? mutex)
    {
        mutex = null;
        try
        {
            // initiallyOwned false: ownership is decided by createdNew alone, and the handle in
            // _mutex keeps the name alive for the process lifetime.
            mutex = new Mutex(initiallyOwned: false, name, out var createdNew);
            return createdNew ? ClaimOutcome.Created : ClaimOutcome.AlreadyHeld;
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex may exist but be owned at a higher integrity level. Only
            // report it as held when it actually exists; otherwise nobody is on
            // the other end of a forward and the session namespace is used.
            return Exists(name) ? ClaimOutcome.AlreadyHeld : ClaimOutcome.Unavailable;
        }
        catch (IOException)
        {
            return ClaimOutcome.Unavailable;
        }
        catch (NotSupportedException)
        {
            return ClaimOutcome.Unavailable;
        }
        catch (ArgumentException)
        {
            // \Global\ used on a platform that does not support it; fall through
            // to the session-scoped name rather than refusing to start.
            return ClaimOutcome.Unavailable;
        }
    }

    private static bool Exists(string name)
    {
        try
        {
            // The opened handle is released at once so the check does not keep the mutex alive.
            if (Mutex.TryOpenExisting(name, out var existing))
            {
                existing.Dispose();
                return true;
            }

            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // A mutex owned at a higher integrity level is reported here as
            // present but not openable.
            return true;
        }
        catch (Exception)
        {
            // Any other failure is treated as absent so the caller falls back to the session name.
            return false;
        }
    }

    private static string ComputeUserScope()
    {
        var identity = TryGetUserIdentity();
        // Upper-casing first makes names that differ only in case map to the same scope.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity.ToUpperInvariant()));
        // Shortened to 16 hex chars to keep the mutex and pipe names short.
        return Convert.ToHexString(hash, 0, 8);
    }

    private static string TryGetUserIdentity()
    {
        // The account SID is the identity on Windows. Fall back to the logon
        // name when the token cannot be read.
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var sid = identity.User?.Value;
                if (!string.IsNullOrEmpty(sid))
                    return sid;
            }
        }
        catch (Exception)
        {
            // Fall through to the environment account name.
        }

        var userName = Environment.UserName;
        if (!string.IsNullOrEmpty(userName))
            return userName;

        // A constant keeps the identifier deterministic and non-empty.
        return "unknown-user";
    }

    public static bool TryForwardToPrimary(string filePath)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits at most 2000 ms for the primary's server before giving up.
            client.Connect(2000);
            using var writer = new StreamWriter(client);
            // Sends an absolute path because the primary's working directory may differ from this
            // process's.
            writer.WriteLine(Path.GetFullPath(filePath));
            writer.Flush();
            return true;
        }
        catch (Exception)
        {
            // Primary instance may not have started its server yet; caller decides what to do.
            return false;
        }
    }

    public static void StartServer(Action<string> onProjectFileReceived)
    {
        new Thread(() =>
        {
            // The loop never ends; the thread stops only because it is a background thread when
            // the process exits.
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    var path = reader.ReadLine();
                    // Only the first line is read; blank lines and paths that do not exist are
                    // dropped silently.
                    if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                        onProjectFileReceived(path);
                }
                catch (Exception)
                {
                    // Pipe errors on one connection should not kill the listener thread.
                }
            }
        })
        { IsBackground = true, Name = "ObtaRen-SingleInstance-Pipe" }.Start();
    }
}
