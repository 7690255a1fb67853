/*
 * Tests MainThread.Post: work queued from any thread runs on the next UnityEngine.Frames.Run, in
 * posting order. An item that throws is logged and the others still run, and work posted during a
 * drain waits for the following frame.
 */
using Xunit;

namespace ModOptions.Tests;

/// <summary>Work posted from any thread runs on the game's thread, a frame later.</summary>
public class MainThreadTests
{
    [Fact]
    public void Post_FromAnotherThread_RunsNextFrame_AndAFailureSparesTheRest()
    {
        Boot.Start();
        var ran = new List<int>();
        // Wait makes sure all three posts are queued before the check that none has run.
        Task.Run(() =>
        {
            MainThread.Post(() => ran.Add(1));
            MainThread.Post(() => throw new InvalidOperationException("boom"));
            MainThread.Post(() => ran.Add(3));
        }).Wait();
        Assert.Empty(ran);

        var log = Boot.Log(UnityEngine.Frames.Run);

        Assert.Equal([1, 3], ran);
        Assert.Contains("Main thread task failed", log);
        Assert.Contains("boom", log);
    }

    [Fact]
    public void WorkPostedWhileDraining_WaitsForTheNextFrame()
    {
        Boot.Start();
        var ran = false;
        // The inner post is made while the queue drains, so it must not run in that same frame.
        MainThread.Post(() => MainThread.Post(() => ran = true));

        UnityEngine.Frames.Run();
        Assert.False(ran);
        UnityEngine.Frames.Run();
        Assert.True(ran);
        Assert.Throws<ArgumentNullException>(() => MainThread.Post(null));
    }
}
