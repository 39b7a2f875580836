using System.IO;
using System.Threading.Tasks;
using ObtaRen.Desktop.Services;
using Xunit;

namespace ObtaRen.Tests.Desktop;

public class SingleInstanceTests
{
    [Fact]
    public async Task SecondLaunch_HandsItsProjectFileToThePrimary()
    {
        Assert.True(SingleInstanceGuard.TryBecomePrimary());
        var received = new TaskCompletionSource<string>();
        SingleInstanceGuard.StartServer(path => received.TrySetResult(path));

        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "coating.doeprj");
        File.WriteAllText(file, "{}");
        Assert.True(SingleInstanceGuard.TryForwardToPrimary(file));

        // WhenAny returns whichever task finishes first, so a path that never arrives fails the
        // test after five seconds instead of hanging the run.
        Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
        Assert.Equal(Path.GetFullPath(file), received.Task.Result);
    }
}
