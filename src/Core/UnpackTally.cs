/*
 * Holds one unpack round's outcome counts in an immutable positional record.
 */
namespace UnpackAll.Core;

/// <summary>
/// Dropped and every storage count default to zero when omitted, and UnusableReason may be null.
/// </summary>
public sealed record UnpackTally(int Queued, int PickedUp, int WaitingInBag, int NoSpot, int FloorRefused,
                                 int FloorAway, int Unusable, Phrase? UnusableReason, int Dropped = 0,
                                 int FromStorage = 0, int StorageRefused = 0, int StorageAway = 0,
                                 int StorageBehindPanel = 0, int StorageUnchecked = 0, int StorageTooBig = 0);
