/*
 * Turns the yard menu's furniture id into either a hover tooltip string or a click outcome, both
 * driven by the same game.Read result so the two agree. A click that reads Ready tries the bag
 * first, then the shopping bag, and only then removes the package from the yard. If removal fails,
 * it asks the game to take the item back and records whether that worked. The outcomes form a
 * closed record hierarchy, since the private constructor allows no cases outside this record.
 */
using System;

namespace UnpackAll.Core
{
    // What a click on the yard package resolved to.
    // Gone is the any-click-finds-nothing case, kept distinct from Failed so a
    // failed pick-up doesn't read as one; Failed.TookBack tells whether the
    // item was taken back out of the bag.
    public abstract record PickUpOutcome
    {
        private PickUpOutcome() { }

        public sealed record Gone : PickUpOutcome;
        public sealed record Refused(Phrase Reason) : PickUpOutcome;
        public sealed record NoRoom : PickUpOutcome;
        public sealed record Failed(bool TookBack) : PickUpOutcome;

        public sealed record PickedUp(PickUpPlace Place, bool WasBought) : PickUpOutcome;
    }

    /// <summary>
    /// EntryState returns null when there is no id or the package isn't ours, the refusal text when
    /// refused, and an empty string when ready; Run maps the same three reads to Gone, Refused or a
    /// pick-up attempt.
    /// </summary>
    public static class PickUpRun
    {
        // What a cursor hover on the package would show: it reads the same
        // rules the click reports by, so the two can't drift apart.
        public static string EntryState(IPickUpGame game, long? furnitureId, bool isChinese) =>
            furnitureId is { } id ? game.Read(id) switch
            {
                YardRead.NotOurs => null,
                YardRead.Refused refused => refused.Reason.Pick(isChinese),
                YardRead.Ready => "",
                var other => throw new InvalidOperationException("unknown yard read " + other),
            } : null;

        // One pass per click at an unowned furniture id: the yard menu's
        // furnitureId, nothing else.
        public static PickUpOutcome Run(IPickUpGame game, long? furnitureId) =>
            furnitureId is not { } id ? new PickUpOutcome.Gone() : game.Read(id) switch
            {
                YardRead.NotOurs => new PickUpOutcome.Gone(),
                YardRead.Refused refused => new PickUpOutcome.Refused(refused.Reason),
                YardRead.Ready ready => PickUp(game, ready.Package),
                var other => throw new InvalidOperationException("unknown yard read " + other),
            };

        // The package's item goes into the bag, else the shopping bag, then the
        // package leaves the yard — TakeBack if the yard won't let go.
        private static PickUpOutcome PickUp(IPickUpGame game, YardPackage package)
        {
            // The shopping bag is tried only when AddToBag yields null; NoRoom means both returned
            // null, and the yard package is left untouched.
            var placed = game.AddToBag(package.ItemConfigId) ?? game.AddToShoppingBag(package.ItemConfigId);
            if (placed is not { } item) return new PickUpOutcome.NoRoom();
            // Removal comes after placement, so the package leaves the yard only once its item has
            // landed somewhere.
            return game.RemoveFromYard(package)
                ? new PickUpOutcome.PickedUp(item.Place, package.IsBought)
                : new PickUpOutcome.Failed(game.TakeBack(item));
        }
    }
}
