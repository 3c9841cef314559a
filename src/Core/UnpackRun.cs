/*
 * Reads the game's package stock and, when nothing is already queued and something is left to
 * unpack, runs one press that fills a single pool of free spots from three sources in order: the
 * bag, then the floor, then the storages. Floor and storage units are first moved into the bag.
 * What the bag gained, found by comparing bag readings before and after, is then chosen as
 * brought. The press queues every chosen unit one at a time, starts the queue, and tallies the
 * result. When the game reports how many are really in the queue, the tally is trimmed to that.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnpackAll.Core;

public static class UnpackRun
{
    /// <summary>
    /// Any PackageRead subtype other than the three matched here throws, so a new kind of read must
    /// be mapped here.
    /// </summary>
    public static UnpackOutcome Run(IPackageGame game)
    {
        return game.Read() switch
        {
            PackageRead.NoGame => new UnpackOutcome.NoGame(),
            PackageRead.NotReady notReady => new UnpackOutcome.NotReady(notReady.Reason),
            PackageRead.Ready(var stock) => Unpack(game, stock),
            var other => throw new InvalidOperationException(
                $"unknown package read {other}"),
        };
    }

    private static UnpackOutcome Unpack(IPackageGame game, PackageStock stock)
    {
        // Only StorageAccess.Away counts as away from home for storages. Unknown and the other
        // values still offer the storages, and TakeFromStorage judges access for each stack.
        var isHome = stock.StorageAccess != StorageAccess.Away;
        var storages = isHome ? stock.Storages : Array.Empty<Package>();

        // Any units already in the queue stop the press before anything is moved, so a second
        // press never adds to a running queue.
        if (stock.AlreadyQueued > 0)
            return new UnpackOutcome.AlreadyUnpacking(stock.AlreadyQueued);

        if (Units(stock.Bag) + Units(stock.Floor) + Units(storages) == 0)
            // Storages were looked in only when they were read, which IncludeStorages off skips.
            return new UnpackOutcome.NothingToUnpack(isHome && stock.StorageAccess != StorageAccess.Off);

        if (stock.QueueOnStart == QueueOnStart.ReplacesPlayerActions)
            return new UnpackOutcome.QueueBusy();

        // The order matters. The bag is chosen first, so floor and storage units only get the
        // spots it leaves, and both later steps compare against the spots that Choose has left.
        var press = new Press(game, stock.FreeSpots);
        press.Choose(stock.Bag, isBrought: false);
        press.TakeFromFloor(stock.Bag, stock.Floor, stock.IsHome);
        press.TakeFromStorages(storages, stock.IsHome, stock.StorageAccess);
        press.QueueChosen();

        // With nothing queued there is nothing to start, so the tally is returned without calling
        // TryStart.
        if (press.Queued == 0)
            return new UnpackOutcome.Done(press.Tally());

        if (!game.TryStart())
            return new UnpackOutcome.StartFailed(
                press.Queued, press.PickedUp, press.FromStorage);

        // If the game can report how many of the lined-up packages are in the queue, the shortfall
        // from Queued is tallied as dropped. For example, 5 queued with 3 in the queue drops 2.
        return new UnpackOutcome.Done(
            game.UsesInQueue(press.LinedUp) is { } inQueue
                ? press.Tally(inQueue)
                : press.Tally());
    }

    /// <summary>What <see cref="Run"/> decided to queue, and whether it was brought into the bag.</summary>
    private readonly record struct Chosen(Package Package, bool IsBrought);

    /// <summary>
    /// One unpack press being counted: which packages to queue, how much room is left,
    /// and how every unit taken off the floor or a storage is accounted for, so the press
    /// can always be told what it did.
    /// </summary>
    private sealed class Press
    {
        private readonly IPackageGame _game;
        /// <summary>
        /// Spots not yet given to a chosen package. Only Choose lowers it. Floor and storage
        /// takings are tracked apart, in PickedUp and _storageClaimed, until the bag's gains are
        /// chosen.
        /// </summary>
        private int _spotsLeft;

        /// <summary>Units queued that were brought into the bag from the floor or a storage.</summary>
        private int _queuedBrought;

        /// <summary>
        /// Units withdrawn from storages or held back from them, counted against the spots
        /// left for the next pass.
        /// </summary>
        private int _storageClaimed;

        /// <summary>
        /// Units set aside, one counter per reason. TallyDropping reports them as they stand.
        /// </summary>
        private int _noSpot;
        private int _floorRefused;
        private int _floorAway;
        private int _storageRefused;
        private int _storageAway;
        private int _storageBehindPanel;
        private int _storageUnchecked;
        private int _storageTooBig;
        private int _unusable;
        /// <summary>
        /// CountUnusable keeps only the first reason it is given, through ??=.
        /// </summary>
        private Phrase? _unusableReason;

        private readonly List<Chosen> _chosen = new();

        public Press(IPackageGame game, int freeSpots)
        {
            _game = game;
            _spotsLeft = Math.Max(0, freeSpots);
        }

        public int Queued { get; private set; }

        /// <summary>What was taken off the floor, in packages rather than stacks.</summary>
        public int PickedUp { get; private set; }

        /// <summary>What was withdrawn from storages, in packages rather than stacks.</summary>
        public int FromStorage { get; private set; }

        /// <summary>The first stack of each package line being queued, for asking how many are in the queue.</summary>
        public IReadOnlyList<Package> LinedUp => _linedUp;
        private readonly List<Package> _linedUp = new();

        /// <summary>
        /// Stacks with a count of zero or less are skipped. Units left out for lack of room count
        /// as _noSpot only when isBrought is false. For example, 2 spots left and a stack of 5
        /// queues 2 and counts 3 as no spot.
        /// </summary>
        public void Choose(IEnumerable<Package> packages, bool isBrought)
        {
            foreach (var package in packages)
            {
                var count = Math.Max(0, package.Count);
                if (count == 0)
                    continue;

                if (_spotsLeft == 0)
                {
                    if (!isBrought) _noSpot += count;
                    continue;
                }

                // The unusable check runs only while room remains, so once the spots are used up,
                // unusable stacks are counted as no spot instead.
                if (_game.WhyUnusable(package) is { } reason)
                {
                    CountUnusable(count, reason);
                    continue;
                }

                var take = Math.Min(count, _spotsLeft);
                _spotsLeft -= take;
                if (!isBrought) _noSpot += count - take;
                // The record is copied with its count cut to what fits, so QueueChosen queues only
                // that many.
                _chosen.Add(new Chosen(package with { Count = take }, isBrought));
            }
        }

        /// <summary>
        /// Picks up what lies on the floor when at home, then chooses what that added to
        /// the bag. Away from home, the floor is only counted.
        /// </summary>
        public void TakeFromFloor(IReadOnlyList<Package> bagBefore, IReadOnlyList<Package> floor, bool isHome)
        {
            if (!isHome)
            {
                _floorAway += Units(floor);
                return;
            }

            // Every drop is tried. PickUp stops lifting once the picked-up total reaches the spots
            // that Choose left.
            foreach (var drop in floor)
                PickUp(drop);

            // Compares the bag read at the start of the press with the bag now, so the floor's
            // gains become brought choices.
            if (PickedUp > 0)
                Choose(Arrivals(bagBefore, _game.BagPackages()), isBrought: true);
        }

        /// <summary>
        /// Withdraws from storages in passes, each taking the stacks that fit the room left,
        /// then chooses what the withdrawals added to the bag.
        /// </summary>
        public void TakeFromStorages(IReadOnlyList<Package> storages, bool isHome, StorageAccess access)
        {
            if (Units(storages) == 0)
                return;

            if (!isHome)
            {
                _storageAway += Units(storages);
                return;
            }

            // Read before any withdrawal, so that Arrivals can tell what the storages added.
            var before = _game.BagPackages();
            var fitting = Fitting(storages);

            // Each pass asks StackFit.Pick for the indices of stacks that fit the room not yet
            // claimed. Picked stacks are removed afterwards, so the loop ends when Pick returns
            // nothing.
            while (StackFit.Pick(
                       fitting.Select(package => package.Count).ToList(),
                       _spotsLeft - _storageClaimed) is { Count: > 0 } picked)
            {
                foreach (var index in picked)
                    TakeFromStorage(fitting[index], access);

                fitting = fitting.Where((_, index) => !picked.Contains(index)).ToList();
            }

            // Whatever no pass picked is counted as lacking room.
            _noSpot += Units(fitting);

            if (FromStorage > 0)
                Choose(Arrivals(before, _game.BagPackages()), isBrought: true);
        }

        public void QueueChosen()
        {
            foreach (var (package, isBrought) in _chosen)
            {
                // Queues one unit per call. If the game refuses, the rest of that stack is counted
                // unusable and the next stack is tried. For example, a count of 4 refused at i = 1
                // queues 1 unit and counts 3.
                for (var i = 0; i < package.Count; i++)
                {
                    if (!_game.TryQueue(package))
                    {
                        CountUnusable(package.Count - i, Texts.QueueRefused);
                        break;
                    }

                    // A stack joins LinedUp only on its first successful queue.
                    if (i == 0)
                        _linedUp.Add(package);
                    Queued++;
                    if (isBrought) _queuedBrought++;
                }
            }
        }

        public UnpackTally Tally() => TallyDropping(0);

        /// <summary>
        /// Clamped so that the dropped count always stays between 0 and Queued.
        /// </summary>
        public UnpackTally Tally(int inQueue) =>
            TallyDropping(Math.Clamp(Queued - inQueue, 0, Queued));

        /// <summary>
        /// How the press panned out, with <paramref name="dropped"/> units that did not make
        /// it into the queue taken off the brought ones first.
        /// </summary>
        private UnpackTally TallyDropping(int dropped)
        {
            // Dropped units come off the brought ones first. Example: 3 picked up, 2 withdrawn, 4
            // queued brought and 1 dropped give queuedBrought 3 and queuedStored 5 - 3 = 2.
            var queuedBrought = Math.Max(0, _queuedBrought - dropped);
            var queuedStored = Math.Max(0, PickedUp + FromStorage - queuedBrought);

            return new UnpackTally(
                Queued - dropped,
                PickedUp,
                queuedStored,
                _noSpot,
                _floorRefused,
                _floorAway,
                _unusable,
                _unusableReason,
                dropped,
                FromStorage,
                _storageRefused,
                _storageAway,
                _storageBehindPanel,
                _storageUnchecked,
                _storageTooBig);
        }

        private void PickUp(Package drop)
        {
            var count = Math.Max(0, drop.Count);
            if (count == 0)
                return;

            // The check is made once per drop against the running total, so a single drop may
            // still lift more units than the spots left.
            if (PickedUp >= _spotsLeft)
            {
                _noSpot += count;
                return;
            }

            // The game's reply is clamped to the drop's count, and what it did not lift is counted
            // as refused.
            var lifted = Math.Clamp(_game.PickUp(drop), 0, count);
            PickedUp += lifted;
            _floorRefused += count - lifted;
        }

        /// <summary>
        /// Storages without room in the bag are counted here, up front, rather than
        /// being offered to <see cref="StackFit.Pick"/>.
        /// </summary>
        private List<Package> Fitting(IReadOnlyList<Package> storages)
        {
            var fitting = new List<Package>();
            foreach (var package in storages)
            {
                var count = Math.Max(0, package.Count);
                if (count == 0)
                    continue;

                // A stack larger than the room left is counted as too big, not split.
                if (_spotsLeft == 0)
                    _noSpot += count;
                else if (count > _spotsLeft)
                    _storageTooBig += count;
                else
                    fitting.Add(package);
            }
            return fitting;
        }

        private void TakeFromStorage(Package stored, StorageAccess access)
        {
            var count = Math.Max(0, stored.Count);
            // Unusable stacks are counted but not claimed, so their spots stay open for the next
            // pass.
            if (_game.WhyUnusable(stored) is { } reason)
            {
                CountUnusable(count, reason);
                return;
            }

            // Unless access is Allowed, the stack stays in storage and is counted by its access
            // kind.
            if (access != StorageAccess.Allowed)
            {
                CountUntaken(count, access);
                return;
            }

            // What the bag does not take stays in storage.
            var taken = Math.Clamp(_game.TakeFromStorage(stored), 0, count);
            FromStorage += taken;
            _storageClaimed += taken;
            _storageRefused += count - taken;
        }

        /// <summary>
        /// Counted as claimed, so the next pass does not offer these spots again.
        /// </summary>
        private void CountUntaken(int units, StorageAccess access)
        {
            if (access == StorageAccess.Unknown)
                _storageUnchecked += units;
            else
                _storageBehindPanel += units;
            _storageClaimed += units;
        }

        private void CountUnusable(int units, Phrase reason)
        {
            _unusable += units;
            _unusableReason ??= reason;
        }
    }

    private static int Units(IEnumerable<Package> packages) =>
        packages.Sum(package => Math.Max(0, package.Count));

    /// <summary>
    /// What each package line in the bag gained between two readings, measured against
    /// the total the first reading held of the same item.
    /// </summary>
    private static IEnumerable<Package> Arrivals(
        IReadOnlyList<Package> before,
        IReadOnlyList<Package> after)
    {
        // Each item's stacks in the earlier reading are summed, and each later stack is measured
        // against that sum. For example, an item at 2 before and one stack of 5 after yields a
        // package of 3. An item not present before counts from zero.
        var countsBefore = before
            .GroupBy(package => package.ItemId)
            .ToDictionary(group => group.Key, group => group.Sum(package => package.Count));

        foreach (var package in after)
        {
            var gained = package.Count - countsBefore.GetValueOrDefault(package.ItemId);
            if (gained > 0)
                yield return package with { Count = gained };
        }
    }
}
