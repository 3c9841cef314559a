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
    /// Nothing changed, or what changed belongs to the stretch the page did not ask about.
    /// </summary>
    public sealed record Quiet : WatchStep;

    /// <summary>
    /// The counts moved since the last look.
    /// </summary>
    /// <param name="Pending">Still to be sent.</param>
    /// <param name="Consumed">Used to make things, either now or earlier.</param>
    public sealed record Changed(int Pending, int Consumed) : WatchStep;

    /// <summary>
    /// The order is used up, whether every package was sent or the game ran out of packages first.
    /// </summary>
    /// <param name="Started">What the order talked about when it began.</param>
    /// <param name="Consumed">How much was actually sent, which may be less.</param>
    public sealed record Finished(int Started, int Consumed) : WatchStep;
}
