using System;
using System.Collections.Concurrent;

namespace ModOptions;

/// <summary>Runs game work on the game's own thread, which is what owns every Unity and IL2CPP call.</summary>
public static class MainThread
{
    /// <summary>
    /// Concurrent because Post is called from any thread, while Drain runs only on the game's
    /// thread.
    /// </summary>
    private static readonly ConcurrentQueue<Action> Queue = new();

    /// <summary>
    /// Posts work that came from a background thread, such as the file dialog or a filesystem watcher,
    /// to be run from the game's thread the next frame. Unity, IL2CPP, and these mod settings are only
    /// safe to touch from there.
    /// </summary>
    public static void Post(Action action)
    {
        Queue.Enqueue(action ?? throw new ArgumentNullException(nameof(action)));
    }

    internal static void Drain()
    {
        // Cheap exit on the usual frame with nothing queued.
        if (Queue.IsEmpty)
        {
            return;
        }

        // Counted once, so work queued while draining waits for the next pass.
        var count = Queue.Count;
        for (var i = 0; i < count && Queue.TryDequeue(out var action); i++)
        {
            // A failing action is logged and the rest of the batch still runs.
            try
            {
                action();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Main thread task failed: {e}");
            }
        }
    }
}
