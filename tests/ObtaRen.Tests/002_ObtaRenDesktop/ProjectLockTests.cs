using System.IO;
using ObtaRen.Desktop.Services;
using Xunit;

namespace ObtaRen.Tests.Desktop;

/// <summary>Opening one project in two windows: the second is refused until the first lets go.</summary>
public class ProjectLockTests
{
    [Fact]
    public void SecondOwnerIsRefused_UntilTheFirstReleases_AndTheFirstThenLearnsItLostTheLock()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var first = new ProjectLockService(root);
            // Two services over one root stand for two windows sharing the lock folder.
            var second = new ProjectLockService(root);

            Assert.True(first.TryAcquire("p1").Acquired);
            ProjectLockAttempt refused = second.TryAcquire("p1");
            Assert.False(refused.Acquired);
            // The refusal names the current holder.
            Assert.Equal(first.Owner, refused.HeldBy);
            // Another project is not affected.
            Assert.True(second.TryAcquire("p2").Acquired);

            first.Release("p1");
            Assert.True(second.TryAcquire("p1").Acquired);

            string? lost = null;
            // After the second service has taken p1, the first's heartbeat finds it held by
            // another and reports it lost.
            using var heartbeat = new ProjectLockHeartbeat(first, id => lost = id, (_, _) => { });
            heartbeat.Start("p1");
            heartbeat.Beat();
            Assert.Equal("p1", lost);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void AnAbandonedLock_IsTakenOver()
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var crashed = new ProjectLockService(root);
            Assert.True(crashed.TryAcquire("p1").Acquired);
            // Dating the lock file back past StaleAfter makes it look abandoned, as after a crash
            // with no release.
            File.SetLastWriteTimeUtc(Path.Combine(root, "locks", "p1.lock"),
                DateTime.UtcNow - ProjectLockService.StaleAfter - TimeSpan.FromMinutes(1));

            Assert.True(new ProjectLockService(root).TryAcquire("p1").Acquired);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
