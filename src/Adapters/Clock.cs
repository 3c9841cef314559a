using System.Diagnostics;

namespace UnpackAll.Adapters;

/// <summary>
/// The seconds the watch's arithmetic runs on.
///
/// This is the only clock the mod reads, on purpose. Stopwatch.GetTimestamp is a counter read and a
/// division, no allocation, and it never moves backwards.
///
/// It counts from an arbitrary starting point rather than from a date. The watch only ever subtracts one
/// reading from another, so the origin is nothing anyone needs.
/// </summary>
internal static class Clock
{
    // The divisor is read once. A stopwatch's frequency is fixed for the process, so paying for the
    // property each time was waiting for a number that never changes. The ticks become seconds here
    // and nowhere else.
    private static readonly double TicksPerSecond = Stopwatch.Frequency;

    /// <summary>
    /// Now, in seconds since the counter's starting point.
    /// </summary>
    public static double Now => Stopwatch.GetTimestamp() / TicksPerSecond;
}
