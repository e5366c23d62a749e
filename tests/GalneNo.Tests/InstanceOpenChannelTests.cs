using Xunit;
using GalneNo.Utilites;

namespace GalneNo.Tests;

public class InstanceOpenChannelTests
{
    [Fact]
    public void SecondStartHandsItsFilesToTheRunningSide()
    {
        var received = new TaskCompletionSource<string[]>();
        using var channel = new InstanceOpenChannel(paths => received.TrySetResult(paths));

        InstanceOpenChannel.Send(new[] { "/labels/box.upt", "/labels/кофе.json" });

        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(new[] { "/labels/box.upt", "/labels/кофе.json" }, received.Task.Result);
    }

    [Fact]
    public void SenderFailsWhenTheRunningSideCannotTakeTheFilesAndTheChannelGoesOn()
    {
        int calls = 0;
        var received = new TaskCompletionSource<string[]>();
        using var channel = new InstanceOpenChannel(paths =>
        {
            if (Interlocked.Increment(ref calls) == 1) throw new InvalidOperationException("busy");
            received.TrySetResult(paths);
        });

        Assert.ThrowsAny<IOException>(() => InstanceOpenChannel.Send(new[] { "/labels/a.upt" }));
        // A blank path is refused before the running side sees it.
        Assert.ThrowsAny<IOException>(() => InstanceOpenChannel.Send(new[] { " " }));

        // Here (Linux) a pipe is a socket: a sender that connects while the refused request's pipe
        // is being closed is reset before the running side reads it, so it tries again.
        for (int attempt = 1; ; attempt++)
        {
            try { InstanceOpenChannel.Send(new[] { "/labels/b.upt" }); break; }
            catch (IOException) when (attempt < 5) { Thread.Sleep(100); }
        }
        Assert.True(received.Task.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(new[] { "/labels/b.upt" }, received.Task.Result);
        Assert.Equal(2, calls);
    }
}
