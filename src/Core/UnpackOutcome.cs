/*
 * Each nested record is one way a run can end. It carries only the counts or reason that case
 * needs, such as how many packages were queued, picked up or taken from storage.
 */
namespace UnpackAll.Core;

// what one unpack-them-all run ended with, as data rather than as exceptions
public abstract record UnpackOutcome
{
    /// <summary>
    /// Because the constructor is private, only the nested records can derive, so the set of
    /// outcomes is fixed and a switch can cover every case.
    /// </summary>
    private UnpackOutcome()
    {
    }

    // the run has nothing to act on: no game is loaded
    public sealed record NoGame : UnpackOutcome;

    // something the run needs is not ready yet, and the reason why
    public sealed record NotReady(Phrase Reason) : UnpackOutcome;

    // another run is already unpacking; Queued is what it has lined up
    public sealed record AlreadyUnpacking(int Queued) : UnpackOutcome;

    // there was no package to unpack
    public sealed record NothingToUnpack(bool HasLookedInStorages = false) : UnpackOutcome;

    // the game's use queue is already busy
    public sealed record QueueBusy : UnpackOutcome;

    // the unpack could not be started
    public sealed record StartFailed(int Queued, int PickedUp, int FromStorage = 0) : UnpackOutcome;

    // the unpack ran: Tally is what the game reported back
    public sealed record Done(UnpackTally Tally) : UnpackOutcome;
}
