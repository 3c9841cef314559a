/*
 * Holds the result of one look at the game's tick. The private constructor means only the three
 * nested records below can ever be a WatchStep, so a caller reading one only has Quiet, Changed or
 * Finished to handle.
 */
namespace UnpackAll.Core;

/// <summary>
/// What watching the game tick just found, read new each time instead of asking the watch a question
/// per frame.
/// </summary>
public abstract record WatchStep
{
    /// <summary>
    /// Private so that no type outside this record can derive from it. The nested records still
    /// can, because they can see its private members.
    /// </summary>
    private WatchStep()
    {
    }

    /// <summary>
    /// Nothing changed, or the watch has already finished.
    /// </summary>
    public sealed record Quiet : WatchStep;

    /// <summary>
    /// The counts moved since the last look.
    /// </summary>
    /// <param name="Pending">Still in the game's queue.</param>
    /// <param name="Consumed">Units opened so far.</param>
    public sealed record Changed(int Pending, int Consumed) : WatchStep;

    /// <summary>
    /// The queue has stayed empty long enough, whether every started unpack opened or some did not.
    /// </summary>
    /// <param name="Started">Units started.</param>
    /// <param name="Consumed">Units opened, which may be fewer.</param>
    public sealed record Finished(int Started, int Consumed) : WatchStep;
}
