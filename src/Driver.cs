/*
 * Per-frame hooks: Update runs work queued from other threads and ticks config sync, LateUpdate
 * refreshes slider labels and typed text, and quitting saves settings.
 */
using System;
using UnityEngine;

namespace ModOptions;

internal sealed class Driver : MonoBehaviour
{
    public Driver(IntPtr pointer) : base(pointer)
    {
    }

    private void Update()
    {
        MainThread.Drain();
        ConfigSync.Tick();
    }

    private void LateUpdate()
    {
        UI.SliderControl.SyncStaleLabels();
        UI.TextCommit.FollowTyping();
    }

    private void OnApplicationQuit()
    {
        ConfigSync.SaveAll();
    }
}
