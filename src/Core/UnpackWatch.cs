/*
 * Follows a started unpacking through repeated readings of the queue's pending count and the bag's
 * unit total. It takes the units consumed to be how far the bag has dropped since the start,
 * capped at the number started.
 */
using System;

namespace UnpackAll.Core;

/// <summary>
/// Watches a started unpacking until its queue has stayed empty for
/// <see cref="SettleSeconds"/>, reporting changes in what is pending and consumed.
/// </summary>
public sealed class UnpackWatch
{
    public const double SettleSeconds = 2.0;

    private readonly int _started;
    private readonly int _bagUnitsBefore;
    private int _lastPending;
    private int _lastConsumed;
    private double? _emptySince;

    public UnpackWatch(int started, int bagUnits)
    {
        _started = Math.Max(0, started);
        _bagUnitsBefore = Math.Max(0, bagUnits);
        _lastPending = _started;
    }

    public bool IsFinished { get; private set; }

    /// <summary>What the queue and the bag were measured at, now.</summary>
    public WatchStep Observe(int pending, int bagUnits, double now)
    {
        // Once finished, every call returns Quiet, whatever it is given.
        if (IsFinished)
            return Quiet;

        // For example, with 4 started, a bag at 10 before and 7 now gives 3 consumed. A bag that
        // grew gives 0.
        var consumed = Math.Clamp(_bagUnitsBefore - bagUnits, 0, _started);
        var changed = pending != _lastPending || consumed != _lastConsumed;

        _lastPending = pending;
        _lastConsumed = consumed;

        // The unpacking counts as finished once the queue has read empty for long enough.
        if (pending > 0)
            _emptySince = null;
        else
        {
            // The first empty reading starts the clock, and any pending reading resets it, so a
            // brief empty spell does not finish the watch.
            _emptySince ??= now;
            if (now - _emptySince.Value >= SettleSeconds)
            {
                IsFinished = true;
                return new WatchStep.Finished(_started, consumed);
            }
        }

        return changed ? new WatchStep.Changed(pending, consumed) : Quiet;
    }

    private static readonly WatchStep Quiet = new WatchStep.Quiet();
}
