/*
 * The one component the mod adds to the game: the engine calls Update every frame, which hands the
 * frame to the session, and OnApplicationQuit at quit, which lets the log file be flushed. Plugin
 * fills the static fields before AddComponent, so they are set when the engine creates it.
 */
using System;
using UnityEngine;

namespace UnpackAll.Adapters;

internal sealed class UnpackTicker : MonoBehaviour
{
    public static UnpackSession? Session;
    public static Action<string> Log = _ => { };
    public static Action Quit = () => { };

    /// <summary>
    /// Set on the first throw and never cleared, so a fault that repeats every frame is logged
    /// once rather than sixty times a second.
    /// </summary>
    private static bool _hasReportedFailure;

    /// <summary>IL2CPP makes injected components through this constructor.</summary>
    public UnpackTicker(IntPtr pointer) : base(pointer)
    {
    }

    private void Update()
    {
        try
        {
            Session?.Tick();
        }
        catch (Exception ex)
        {
            // Not rethrown: a throw out of Update would reach the game's own loop.
            if (!_hasReportedFailure)
            {
                _hasReportedFailure = true;
                Log("the per-frame step failed (reported once): " + ex);
            }
        }
    }

    private void OnApplicationQuit() => Quit();
}
