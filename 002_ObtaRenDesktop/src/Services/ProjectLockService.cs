using System.IO;

namespace ObtaRen.Desktop.Services;

/// <summary>The outcome of <see cref="ProjectLockService.TryAcquire"/>.</summary>
public sealed record ProjectLockAttempt(bool Acquired, string? HeldBy);

/// <summary>How a heartbeat refresh found the lock.</summary>
public enum ProjectLockState
{
    Held,
    Lost,
    Uncertain,
}

/// <summary>
/// Advisory project lock in the user-state folder (beside the auto-saves): one file per project id
/// that names its owner. Another window or process that opens the same project finds the lock and
/// opens read-only. A lock whose owner stopped refreshing it for <see cref="StaleAfter"/> counts as
/// abandoned and may be taken over.
/// </summary>
public sealed class ProjectLockService
{
    public static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);

    private readonly string _directory;

    /// <summary>This service's owner token: machine, process and a per-instance id.</summary>
    public string Owner { get; } = $"{Environment.MachineName}/{Environment.ProcessId}/{Guid.NewGuid():N}";

    public ProjectLockService(string rootDirectory)
    {
        _directory = Path.Combine(rootDirectory, "locks");
    }

    private string PathOf(string projectId) => Path.Combine(_directory, projectId + ".lock");

    public ProjectLockAttempt TryAcquire(string projectId)
    {
        string path = PathOf(projectId);
        try
        {
            Directory.CreateDirectory(_directory);
            if (File.Exists(path))
            {
                string holder = File.ReadAllText(path).Trim();
                bool fresh = DateTime.UtcNow - File.GetLastWriteTimeUtc(path) < StaleAfter;
                if (holder != Owner && holder.Length > 0 && fresh)
                {
                    return new ProjectLockAttempt(false, holder);
                }
            }

            File.WriteAllText(path, Owner);
            return new ProjectLockAttempt(true, Owner);
        }
        catch (IOException)
        {
            // An unreadable lock folder must not keep the user from the project.
            return new ProjectLockAttempt(true, null);
        }
        catch (UnauthorizedAccessException)
        {
            return new ProjectLockAttempt(true, null);
        }
    }

    /// <summary>Renews the lock's timestamp, or reports that another owner has taken it.</summary>
    public ProjectLockState Refresh(string projectId)
    {
        string path = PathOf(projectId);
        try
        {
            if (!File.Exists(path) || File.ReadAllText(path).Trim() != Owner)
            {
                return ProjectLockState.Lost;
            }

            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return ProjectLockState.Held;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ProjectLockState.Uncertain;
        }
    }

    /// <summary>Removes the lock when it is still this owner's; another owner's lock stays.</summary>
    public void Release(string projectId)
    {
        string path = PathOf(projectId);
        try
        {
            if (File.Exists(path) && File.ReadAllText(path).Trim() == Owner)
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: a lock left behind turns stale and is taken over later.
        }
    }
}
