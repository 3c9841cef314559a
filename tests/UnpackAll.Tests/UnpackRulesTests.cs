/*
 * The rules an unpack rests on: UnpackRun's outcomes over a fake game, the screen lines, StackFit,
 * the watch, what counts as a package, and the warm-up pass.
 */
using UnpackAll.Core;

namespace UnpackAll.Tests;

public sealed class UnpackRulesTests
{
    private static readonly Package[] None = [];

    /// <summary>
    /// Builds a PackageStock whose defaults are a home pass with storages allowed, nothing already
    /// queued and a queue that appends; null floor or storages become the shared empty array. The
    /// constructor takes alreadyQueued and isHome second and third, not in parameter order.
    /// </summary>
    private static PackageStock Stock(int spots, Package[] bag, Package[]? floor = null, Package[]? storages = null,
        StorageAccess access = StorageAccess.Allowed, int alreadyQueued = 0,
        QueueOnStart queue = QueueOnStart.Appends, bool isHome = true) =>
        new(spots, alreadyQueued, isHome, bag, floor ?? None, queue, storages ?? None, access);

    /// <summary>
    /// Runs a whole pass on the fake and fails the test unless the outcome is Done, so every test
    /// using it expects a finished pass and reads only its tally.
    /// </summary>
    private static UnpackTally Tally(FakeGame game) => Assert.IsType<UnpackOutcome.Done>(UnpackRun.Run(game)).Tally;

    [Fact]
    public void A_press_moves_nothing_while_unpacking_or_while_the_player_has_queued_actions()
    {
        // Two units already queued is expected to give AlreadyUnpacking(2) instead of a new pass.
        var unpacking = new FakeGame(Stock(5, [new(1, 7, 1)], alreadyQueued: 2));
        // A queue that replaces the player's actions is expected to give QueueBusy.
        var busy = new FakeGame(Stock(5, [new(1, 7, 1)], queue: QueueOnStart.ReplacesPlayerActions));

        Assert.Equal(new UnpackOutcome.AlreadyUnpacking(2), UnpackRun.Run(unpacking));
        Assert.IsType<UnpackOutcome.QueueBusy>(UnpackRun.Run(busy));
        // Neither refused press may queue a single package.
        Assert.Empty(unpacking.Queued.Concat(busy.Queued));
    }

    [Fact]
    public void Nothing_to_unpack_names_storages_only_when_they_were_read()
    {
        // The flag in NothingToUnpack is false with storage access Off and true with the default
        // Allowed, so the line only mentions storages when they were read.
        Assert.Equal(new UnpackOutcome.NothingToUnpack(false), UnpackRun.Run(new FakeGame(Stock(5, None, access: StorageAccess.Off))));
        Assert.Equal(new UnpackOutcome.NothingToUnpack(true), UnpackRun.Run(new FakeGame(Stock(5, None))));
    }

    [Fact]
    public void A_start_the_game_refuses_reports_what_was_brought_into_the_bag()
    {
        // The floor unit is picked up into the bag before TryStart fails, so StartFailed expects 2
        // in the bag, 1 picked up and 0 taken from storage.
        var game = new FakeGame(Stock(5, [new(1, 7, 1)], floor: [new(2, 7, 1)])) { Starts = false };

        Assert.Equal(new UnpackOutcome.StartFailed(2, 1, 0), UnpackRun.Run(game));
    }

    [Fact]
    public void The_bag_goes_first_and_the_floor_gets_the_spots_left()
    {
        // With 3 spots, the bag's 2 units of config 7 are queued first and its config 9 unit is
        // unusable. One spot is left, so 1 unit of the floor stack of 2 is queued and its other
        // picked-up unit waits in the bag. The floor stack of 1 gets no spot.
        var game = new FakeGame(Stock(3, [new(1, 7, 2), new(2, 9, 1)], floor: [new(3, 7, 2), new(4, 7, 1)]))
        {
            // Only config 9 gets a reason, so exactly one unit is unusable and its reason is the
            // one the tally keeps.
            Why = package => package.ConfigId == 9 ? Phrase.FromGame("too heavy") : null,
        };

        var tally = Tally(game);

        Assert.Equal((2 + 1, 2, 1, 1, 1), (tally.Queued, tally.PickedUp, tally.WaitingInBag, tally.NoSpot, tally.Unusable));
        Assert.Equal("too heavy", tally.UnusableReason?.En);
    }

    [Fact]
    public void The_floor_keeps_what_the_bag_cannot_carry_and_is_only_counted_away_from_home()
    {
        // RoomInBag 1 lets Bring carry 1 of the floor stack of 3, so the other 2 are counted as
        // refused.
        var full = Tally(new FakeGame(Stock(5, None, floor: [new(3, 7, 3)])) { RoomInBag = 1 });
        // Away from home the floor stack is only counted: nothing is queued and all 3 units are
        // FloorAway.
        var away = Tally(new FakeGame(Stock(5, None, floor: [new(3, 7, 3)], isHome: false)));

        Assert.Equal((1, 2), (full.PickedUp, full.FloorRefused));
        Assert.Equal((0, 3), (away.Queued, away.FloorAway));
    }

    [Fact]
    public void Uses_missing_from_the_queue_are_dropped_from_the_brought_ones_first()
    {
        // UsesInQueue reports 2 although 3 units were queued. The missing one is expected to come
        // off the floor-brought units, leaving 1 waiting in the bag.
        var game = new FakeGame(Stock(3, [new(1, 7, 1)], floor: [new(2, 7, 2)])) { InQueue = 2 };

        var tally = Tally(game);

        Assert.Equal((2, 1, 2, 1), (tally.Queued, tally.Dropped, tally.PickedUp, tally.WaitingInBag));
    }

    [Fact]
    public void Storage_stacks_are_taken_whole_in_the_fewest_stacks_that_fit()
    {
        // Stacks of 3, 2, 4 and 6 meet 5 spots. The stacks of 3 and 2 fill them exactly, the stack
        // of 4 has no spot, and the stack of 6 is larger than all 5 spots.
        var game = new FakeGame(Stock(5, None, storages: [new(5, 7, 3), new(6, 7, 2), new(7, 7, 4), new(8, 7, 6)]));

        var tally = Tally(game);

        // Taken records item ids in the order TakeFromStorage was called.
        Assert.Equal([5, 6], game.Taken);
        Assert.Equal((5, 5, 4, 6), (tally.Queued, tally.FromStorage, tally.NoSpot, tally.StorageTooBig));
    }

    [Theory]
    [InlineData(StorageAccess.BagOnly, true, 2, 0, 0, 0)]
    [InlineData(StorageAccess.DualBag, true, 0, 2, 0, 0)]
    [InlineData(StorageAccess.Unknown, true, 0, 0, 2, 0)]
    [InlineData(StorageAccess.Allowed, false, 0, 0, 0, 2)]
    public void Storage_stacks_are_taken_only_at_home_with_no_window_in_the_way(StorageAccess access, bool isHome,
        int taken, int behindPanel, int unchecked_, int away)
    {
        // The storage stack of 2 fits in the 4 spots left after the bag's unit. Each row expects
        // all 2 units in exactly one of the four storage counters, chosen by the access mode and
        // the home flag.
        var tally = Tally(new FakeGame(Stock(5, [new(1, 7, 1)], storages: [new(5, 7, 2)], access: access, isHome: isHome)));

        Assert.Equal((taken, behindPanel, unchecked_, away),
            (tally.FromStorage, tally.StorageBehindPanel, tally.StorageUnchecked, tally.StorageAway));
    }

    [Fact]
    public void A_done_line_names_each_count_in_english_and_chinese()
    {
        // In the expected lines the game's reason loses its color markup and its final "!".
        var done = new UnpackOutcome.Done(new UnpackTally(1, 1, 0, 2, 0, 0, 1, Phrase.FromGame("<color=red>Too heavy!</color>")));

        Assert.Equal("Unpacking 1 package. Picked up 1 from the floor. 2 left: no free package spot at home. 1 can't be unpacked right now: Too heavy.",
            OutcomeMessage.Describe(done));
        Assert.Equal("正在拆封 1 个包裹。从地上捡起 1 个。2 个未拆：家里没有空余的包裹位。1 个现在无法拆封：Too heavy。",
            OutcomeMessage.Describe(done, isChinese: true));
    }

    [Fact]
    public void Each_outcome_has_its_own_line()
    {
        // NoGame produces no line at all.
        Assert.Null(OutcomeMessage.Describe(new UnpackOutcome.NoGame()));
        Assert.Equal("Can't unpack right now: your home is not loaded.", OutcomeMessage.Describe(new UnpackOutcome.NotReady(Texts.NoHome)));
        Assert.Equal("Already unpacking 1 package. Press again once it is done.", OutcomeMessage.Describe(new UnpackOutcome.AlreadyUnpacking(1)));
        Assert.Equal("Finish or cancel your queued actions first.", OutcomeMessage.Describe(new UnpackOutcome.QueueBusy()));
        // The waiting count in the expected line is the 2 picked up plus the 1 taken, not the
        // first argument 4.
        Assert.Equal("Could not start unpacking, see BepInEx/unpack-all.log. Picked up 2 from the floor and took 1 from storages, 3 waiting in your bag.",
            OutcomeMessage.Describe(new UnpackOutcome.StartFailed(4, 2, 1)));
    }

    [Fact]
    public void A_finished_watch_tells_only_of_unpacks_that_missed()
    {
        // When every unpack opened its package there is no line. Finished(3, 1) is expected to
        // report 2 of 3 as missed.
        Assert.Null(OutcomeMessage.Describe(new WatchStep.Finished(2, 2)));
        Assert.Equal("2 of 3 unpacks ended without opening their packages, see BepInEx/unpack-all.log.",
            OutcomeMessage.Describe(new WatchStep.Finished(3, 1)));
        Assert.Equal("1 次拆封结束时没有打开包裹，详见 BepInEx/unpack-all.log。",
            OutcomeMessage.Describe(new WatchStep.Finished(1, 0), isChinese: true));
    }

    [Fact]
    public void Stack_fit_takes_the_fewest_stacks_larger_first_and_steps_down_to_a_reachable_tally()
    {
        // Pick returns indexes. A single stack of 5 meets 5 exactly. With [3, 3] and 4 it steps
        // down to 3. With [5, 3] and 7 it takes the larger stack. A negative tally gives nothing.
        Assert.Equal([2], StackFit.Pick([2, 3, 5], 5));
        Assert.Equal([0], StackFit.Pick([3, 3], 4));
        Assert.Equal([0], StackFit.Pick([5, 3], 7));
        Assert.Equal([0], StackFit.Pick([999, 999], 5000));
        Assert.Empty(StackFit.Pick([2], -1));
    }

    [Fact]
    public void The_watch_finishes_only_once_the_queue_has_stayed_empty()
    {
        // The queue empties at 0.5 but refills at 1.0, so the watch keeps going.
        var watch = new UnpackWatch(2, 10);

        Assert.IsType<WatchStep.Quiet>(watch.Observe(2, 10, 0));
        Assert.Equal(new WatchStep.Changed(0, 2), watch.Observe(0, 8, 0.5));
        Assert.Equal(new WatchStep.Changed(1, 2), watch.Observe(1, 8, 1.0));
        Assert.Equal(new WatchStep.Changed(0, 2), watch.Observe(0, 8, 2.0));
        // The queue has stayed empty since 2.0, but at 3.9 this is still expected to be Quiet.
        Assert.IsType<WatchStep.Quiet>(watch.Observe(0, 8, 3.9));
        // At 4.0 the watch is expected to finish.
        Assert.Equal(new WatchStep.Finished(2, 2), watch.Observe(0, 5, 4.0));
        // After finishing, further observations stay Quiet.
        Assert.IsType<WatchStep.Quiet>(watch.Observe(0, 0, 9));
    }

    [Fact]
    public void A_package_needs_its_category_a_target_and_the_unpack_effect()
    {
        // Category 14, a nonzero target and the effect name in its exact case are each required,
        // as the three false cases show.
        Assert.True(PackageRules.IsPackage(14, 5, PackageRules.UnpackEffect));
        Assert.False(PackageRules.IsPackage(13, 5, PackageRules.UnpackEffect));
        Assert.False(PackageRules.IsPackage(14, 0, PackageRules.UnpackEffect));
        Assert.False(PackageRules.IsPackage(14, 5, PackageRules.UnpackEffect.ToLowerInvariant()));
        // FreeSpots is expected to give 0 for the first two cases, including one with a negative
        // third argument, and 4 for the last.
        Assert.Equal((0, 0, 4), (PackageRules.FreeSpots(5, 5, 3), PackageRules.FreeSpots(3, 5, -2), PackageRules.FreeSpots(1, 5, 4)));
    }

    [Fact]
    public void The_warm_up_runs_a_whole_pass()
    {
        // WarmUp.Run builds its own stock and is expected to reach Done with 3 queued, 1 picked
        // up, 1 from storage and 1 unusable.
        var tally = Assert.IsType<UnpackOutcome.Done>(WarmUp.Run()).Tally;

        Assert.Equal((3, 1, 1, 1), (tally.Queued, tally.PickedUp, tally.FromStorage, tally.Unusable));
    }

    /* Moves packages between lists; the bag takes RoomInBag units from the floor and storages. */
    private sealed class FakeGame(PackageStock stock) : IPackageGame
    {
        /// <summary>
        /// A copy of the stock's bag, so Bring can add to it without changing stock.Bag.
        /// </summary>
        private readonly List<Package> _bag = [.. stock.Bag];

        public List<Package> Queued { get; } = [];
        public List<long> Taken { get; } = [];
        /// <summary>
        /// int.MaxValue means the bag takes everything unless a test lowers it. Bring uses it up as
        /// units arrive.
        /// </summary>
        public int RoomInBag { get; set; } = int.MaxValue;
        public bool Starts { get; init; } = true;
        /// <summary>
        /// When null, UsesInQueue reports every queued package as present.
        /// </summary>
        public int? InQueue { get; init; }
        public Func<Package, Phrase?> Why { get; init; } = _ => null;

        public PackageRead Read() => new PackageRead.Ready(stock);

        public int PickUp(Package floorPackage) => Bring(floorPackage);

        public int TakeFromStorage(Package storagePackage)
        {
            Taken.Add(storagePackage.ItemId);
            return Bring(storagePackage);
        }

        /// <summary>
        /// Returns a snapshot, so later Bring calls do not change a list already handed out.
        /// </summary>
        public IReadOnlyList<Package> BagPackages() => [.. _bag];

        public Phrase? WhyUnusable(Package package) => Why(package);

        /// <summary>
        /// Queuing always succeeds here, so the tests vary only the start and the reported queue
        /// count.
        /// </summary>
        public bool TryQueue(Package package)
        {
            Queued.Add(package);
            return true;
        }

        public bool TryStart() => Starts;

        /// <summary>
        /// A set InQueue overrides the real count, which lets a test simulate uses missing from the
        /// queue.
        /// </summary>
        public int? UsesInQueue(IReadOnlyList<Package> packages) => InQueue ?? Queued.Count;

        private int Bring(Package package)
        {
            // A stack of 3 with RoomInBag 1 brings 1, adds a bag entry with Count 1, and leaves
            // RoomInBag at 0.
            var brought = Math.Min(package.Count, RoomInBag);
            RoomInBag -= brought;
            _bag.Add(package with { Count = brought });
            return brought;
        }
    }
}
