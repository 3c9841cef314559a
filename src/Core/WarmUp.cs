/*
 * Runs the mod's pure logic once against a fake package game, so that later real calls find that
 * code already compiled. Run drives one unpack pass through a ThrowawayGame and describes the
 * outcome with the flag both false and true. It also describes a NotReady outcome, then parses
 * each page path and feeds a watch two observations. Nothing is kept between calls except the
 * returned outcome.
 */
namespace UnpackAll.Core;

using System.Collections.Generic;

/// <summary>
/// Runs every code path the mod uses once, against a game that does nothing.
///
/// The first time the mod runs a code path, the runtime has to work out how to run it. Dotnet calls that
/// jitting and it can take a while, so the first unpack in a session was slower than the rest.
/// Doing it once up front means the first real unpack is as fast as the tenth instead of being the one
/// the player waited for.
///
/// The game here is a throwaway that only moves packages between lists, and the result is thrown away.
/// All of this is plain data, nothing from the game.
/// </summary>
public static class WarmUp
{
    /// <summary>
    /// Goes through UnpackRun, OutcomeMessage, PageCommand and UnpackWatch once.
    /// </summary>
    /// <returns>What a pass did, so the caller can log that the warm-up ran and what it looked like.</returns>
    public static UnpackOutcome Run()
    {
        // A new ThrowawayGame is made on every call, so each warm-up starts from the same
        // two-package bag.
        UnpackOutcome outcome = UnpackRun.Run(new ThrowawayGame());
        _ = OutcomeMessage.Describe(outcome, false);
        _ = OutcomeMessage.Describe(outcome, true);
        // Covers the NotReady case as well as whatever outcome the pass itself returned.
        _ = OutcomeMessage.Describe(new UnpackOutcome.NotReady(Phrase.FromGame("<color=#f55>warm</color>")), false);

        WarmPage();
        WarmWatch();

        return outcome;
    }

    private static void WarmPage()
    {
        // Each path is added to the same prefix, giving four strings such as
        // slmod|unpackall|pickup for PageCommand.Parse.
        foreach (string path in new[] { "pickup", "ready", "noscript", "diag|warm" })
            _ = PageCommand.Parse(PageCommand.Prefix + path);
    }

    private static void WarmWatch()
    {
        var warming = new UnpackWatch(1, 1);
        // The two calls differ only in the last argument, 0 and then 2, so the second call does
        // not see the same value twice.
        warming.Observe(0, 1, 0d);
        warming.Observe(0, 1, 2d);

        // A finished watch, described both ways.
        _ = OutcomeMessage.Describe(new WatchStep.Finished(1, 0), false);
        _ = OutcomeMessage.Describe(new WatchStep.Finished(1, 0), true);
    }

    /// <summary>
    /// A fake game. Every read reports a three-slot bag with two packages, one floor package and
    /// one storage package, and every queue or start call succeeds.
    /// </summary>
    private sealed class ThrowawayGame : IPackageGame
    {
        /// <summary>
        /// WhyUnusable gives a reason only for this config, so the pass sees one bag package it is
        /// told it cannot use.
        /// </summary>
        private const int IneligibleConfigId = 8;

        /// <summary>
        /// Grows as PickUp and TakeFromStorage add to it. Read and BagPackages hand out copies, so
        /// callers never see it change under them.
        /// </summary>
        private readonly List<Package> _bag =
        [
            new(ItemId: 1, ConfigId: 7, Count: 1),
            new(ItemId: 2, ConfigId: IneligibleConfigId, Count: 1),
        ];

        /// <summary>
        /// Floor and storage list the same single package on every read, even after it has been
        /// brought in, because only the bag is tracked.
        /// </summary>
        public PackageRead Read() => new PackageRead.Ready(new PackageStock(
            FreeSpots: 3,
            AlreadyQueued: 0,
            IsHome: true,
            Bag: _bag.ToArray(),
            Floor: [new Package(ItemId: 3, ConfigId: 7, Count: 1)],
            QueueOnStart: QueueOnStart.Appends,
            Storages: [new Package(ItemId: 4, ConfigId: 7, Count: 1)],
            StorageAccess: StorageAccess.Allowed));

        /// <summary>
        /// Floor pickups get ids 100 higher so they do not collide with the bag's ids 1 and 2.
        /// Floor item 3 enters the bag as 103, while storage item 4 stays 4.
        /// </summary>
        public int PickUp(Package floorPackage) => Bring(floorPackage, idOffset: 100);

        public int TakeFromStorage(Package storagePackage) => Bring(storagePackage, idOffset: 0);

        public IReadOnlyList<Package> BagPackages() => _bag.ToArray();

        public Phrase? WhyUnusable(Package package) => package.ConfigId == IneligibleConfigId
            ? Texts.NoReasonGiven
            : null;

        public bool TryQueue(Package package) => true;

        public bool TryStart() => true;

        /// <summary>
        /// Reports one use per package passed in, for example 2 for a two-package list.
        /// </summary>
        public int? UsesInQueue(IReadOnlyList<Package> packages) => packages.Count;

        private int Bring(Package package, long idOffset)
        {
            // Adds a copy with the shifted ItemId and returns the package's Count as the amount
            // brought in, which is 1 for every package here.
            _bag.Add(package with { ItemId = package.ItemId + idOffset });
            return package.Count;
        }
    }
}
